/*
 * Extends a leaderboard configuration with the two countdown values the server sends for a live
 * leaderboard. FromDictionary fills the inherited fields through the base parser and then reads
 * the two time-left keys. ToDictionary starts from the base output and appends those keys, and
 * ToJson serializes the result.
 */
using System.Collections.Generic;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Example:
    /// {
    ///     "name":"",
    ///     "score_type":"float",
    ///     "id":1000,
    ///     "close_date":"2020-09-28",
    ///     "open_date":"2020-08-31",
    ///     "time_left_to_finish":12536114,
    ///     "time_left_to_close":86441912,
    ///     "status":"closed",
    ///     "config_id":1000,
    ///     "data":{
    ///         "rewards":[
    ///             {
    ///                 "type":"item",
    ///                 "id":1
    ///             },
    ///             {
    ///                 "type":"item",
    ///                 "id":2
    ///             }
    ///         ],
    ///         "rewardsShare":0.5,
    ///         "campaigns":[]
    ///     },
    ///     "properties":{
    ///         "start_now":true,
    ///         "mechanism":"average",
    ///         "keep_closed_during":"2w",
    ///         "type":"highest",
    ///         "time_partition":"daily",
    ///         "top_ranking_count":1,
    ///         "user_ranking_next_count":1,
    ///         "user_ranking_previous_count":1
    ///     }
    /// }
    /// </summary>
    public class Leaderboard : LeaderboardConfig, IJsonSerializable<Leaderboard>
    {
        /// <summary>
        /// Copied as-is from "time_left_to_close", with no unit conversion.
        /// </summary>
        public long TimeLeftClose { get; private set; }
        public long TimeLeftFinish { get; private set; }

        /// <summary>
        /// Declared with new, not override, so it runs only on a Leaderboard-typed reference. A
        /// call through a LeaderboardConfig or LeaderboardAbstract reference reaches the base
        /// parser and skips both time-left keys. It fills and returns this instance.
        /// </summary>
        public new Leaderboard FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                base.FromDictionary(dictionary);
                TimeLeftClose = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "time_left_to_close");
                TimeLeftFinish = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "time_left_to_finish");
            }

            return this;
        }

        /// <summary>
        /// Also hides the base method instead of overriding it. The base dictionary is built first,
        /// and the two keys are added to it. Adding a key the base already wrote would make Add
        /// throw.
        /// </summary>
        public new IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            data.Add("time_left_to_close", TimeLeftClose);
            data.Add("time_left_to_finish", TimeLeftFinish);
            return data;
        }

        public new string ToJson()
        {
            return ToDictionary().ToJson();
        }
    }
}
