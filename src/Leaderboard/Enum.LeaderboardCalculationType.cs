 namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Enum representing how leaderboards are calculated.
    /// </summary>
    public enum LeaderboardCalculationType
    {
        /// <summary>
        /// Unknown calculation type, default
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// The Leaderboards's Last score
        /// </summary>
        LAST_SCORE = 1,

        /// <summary>
        /// The Leaderboards's HighScore
        /// </summary>
        HIGH_SCORE = 2,

        /// <summary>
        /// The sum of all scores that have been reported for a Leaderboard
        /// </summary>
        INCREMENTAL = 3
    }
}
