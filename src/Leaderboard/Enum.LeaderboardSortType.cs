 namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Enum representing the sort type for a Leaderboard. All times are represented in Milliseconds.
    /// </summary>
    /// <example>10 minutes = 600000 milliseconds</example>
    public enum LeaderboardSortType
    {
        /// <summary>
        /// Time-based scores are compared as milliseconds, so both directions apply to durations
        /// too.
        /// </summary>
        UNKNOWN = 0,
        HIGHEST_IS_BETTER,
        LOWEST_IS_BETTER
    }
}
