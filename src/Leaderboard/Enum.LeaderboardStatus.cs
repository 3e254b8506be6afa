 namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Enum representing the status of a player's leaderboard.
    /// </summary>
    public enum LeaderboardStatus
    {
        /// <summary>
        /// Explicit numbering keeps these values stable when stored or exchanged.
        /// </summary>
        UNKNOWN = 0,
        OPENED = 1,
        CLOSED = 2,
        FINISHED = 3
    }
}
