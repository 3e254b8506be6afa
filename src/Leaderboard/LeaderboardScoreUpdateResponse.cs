/*
 * Holds the server's answer to a score submission: the leaderboard id, the position and score
 * before and after, and the user. FromDictionary copies each number from its key and parses "user"
 * with LeaderboardUser. ToDictionary writes the same keys back.
 */
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Example:
    /// {
    ///     "leaderboard_id":1,
    ///     "previous_position":4,
    ///     "new_position":3,
    ///     "previous_score":200,
    ///     "new_score":350
    ///     "user":{
    ///         "nickname":"",
    ///         "level":6,
    ///         "data":{
    ///             "position":1
    ///         },
    ///         "fr_user_id":""
    ///     }
    /// }
    /// </summary>
    public class LeaderboardScoreUpdateResponse : LeaderboardAbstract<LeaderboardScoreUpdateResponse>
    {
        public long LeaderboardId { get; private set; }
        /// <summary>
        /// In the example, the position goes from 4 to 3 and the score from 200 to 350. The class
        /// stores both values and computes no difference between them.
        /// </summary>
        public long PositionNew { get; private set; }
        public long PositionPrev { get; private set; }
        public long ScoreNew { get; private set; }
        public long ScorePrev { get; private set; }
        public LeaderboardUser CurrentUser { get; private set; }

        public override LeaderboardScoreUpdateResponse FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                LeaderboardId = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "leaderboard_id");
                PositionNew = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "new_position");
                PositionPrev = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "previous_position");
                ScoreNew = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "new_score");
                ScorePrev = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "previous_score");
                // CurrentUser is always set to a new object, even when "user" is missing, because
                // LeaderboardUser.FromDictionary returns its instance for a null dictionary. That
                // empty user has a null id and a null nickname.
                CurrentUser = new LeaderboardUser().FromDictionary(DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "user"));
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            data.Add("leaderboard_id", LeaderboardId);
            data.Add("new_position", PositionNew);
            data.Add("previous_position", PositionPrev);
            data.Add("new_score", ScoreNew);
            data.Add("previous_score", ScorePrev);
            // Needs CurrentUser to be set, which FromDictionary with a non-null dictionary always
            // does.
            data.Add("user", CurrentUser.ToDictionary());
            return data;
        }
    }
}
