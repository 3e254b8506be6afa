/*
 * Represents one ranked entry of a leaderboard: a total score, a position, the leaderboard id and
 * the player. FromDictionary fills these fields and parses the nested "user" object with
 * LeaderboardUser. ToDictionary writes them back, with the user nested again.
 */
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// {
    ///     "total_score": 250,
    ///     "position": 1,
    ///     "user": {
    ///         "fr_user_id": "",
    ///         "nickname": "",
    ///         "level": 5,
    ///         "data": {
    ///             "hp": 12,
    ///             "shield": 55,
    ///             "speed": 121
    ///         }
    ///     },
    ///     "leaderboard_id": 1
    /// }
    /// </summary>
    public class LeaderboardScore : LeaderboardAbstract<LeaderboardScore>
    {
        public long TotalScore { get; private set; }
        public long Position { get; private set; }
        public LeaderboardUser CurrentUser { get; private set; }
        public long LeaderboardId { get; private set; }

        public override LeaderboardScore FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                // Read as a double and cast to long, which truncates toward zero. For example,
                // 180.9 becomes 180 and -2.5 becomes -2.
                TotalScore = (long)DictionaryExtensions.GetValueOrDefault<double>(dictionary, "total_score");
                Position = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "position");
                LeaderboardId = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "leaderboard_id");
                // CurrentUser is always a new object, even when "user" is absent, because
                // LeaderboardUser.FromDictionary returns its own instance for a null dictionary.
                CurrentUser = new LeaderboardUser().FromDictionary(DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "user"));
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            data.Add("total_score", TotalScore);
            data.Add("position", Position);
            // A null CurrentUser is written as a null "user" value instead of throwing.
            data.Add("user", CurrentUser?.ToDictionary());
            data.Add("leaderboard_id", LeaderboardId);
            return data;
        }
    }
}
