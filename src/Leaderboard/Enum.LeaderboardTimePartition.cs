 namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Enum representing the different types of periods of time for leaderboards.
    /// </summary>
    public enum LeaderboardTimePartition
    {
        /// <summary>
        /// Values are explicit and should stay fixed if they are stored or sent to a server.
        /// </summary>
        UNKNOWN = 0,
        DAILY = 1,
        WEEKLY = 2,
        MONTHLY = 3,
        WEEKEND = 4,
        UNLIMITED = 5
    }
}
