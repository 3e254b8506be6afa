/*
 * Holds a leaderboard's ranking rules, read from its "properties" object. FromDictionary copies
 * the three counts, a start flag and a closed-period string directly, and maps three strings to
 * enums. ToDictionary writes the enum names back in lowercase under the same keys. A value that
 * matched an enum name therefore round-trips unchanged, for example "daily" read in and written
 * out again as "daily".
 */
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    public class LeaderboardConfigProperties : LeaderboardAbstract<LeaderboardConfigProperties>
    {
        public bool AutoStart { get; private set; }
        /// <summary>
        /// Read from the "mechanism" key. SortType comes from "type", and TimerPartition comes from
        /// "time_partition".
        /// </summary>
        public LeaderboardCalculationType CalculationType { get; private set; }
        /// <summary>
        /// Kept as the raw string from "keep_closed_during", such as "2w" or "1d". It is not parsed
        /// into a duration here.
        /// </summary>
        public string ClosedDuring { get; private set; }
        public LeaderboardSortType SortType { get; private set; }
        public LeaderboardTimePartition TimerPartition { get; private set; }
        public long TopRankingCount { get; private set; }
        public long UserRankingNextCount { get; private set; }
        public long UserRankingPrevCount { get; private set; }

        /// <summary>
        /// A null dictionary leaves all fields unchanged. Every key is optional; a missing enum key
        /// gives UNKNOWN.
        /// </summary>
        public override LeaderboardConfigProperties FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                // Common
                AutoStart = DictionaryExtensions.GetValueOrDefault<bool>(dictionary, "start_now");
                // The three counts and this string are copied without range checks, so zero or an
                // empty string passes through as-is.
                ClosedDuring = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "keep_closed_during");
                TopRankingCount = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "top_ranking_count");
                UserRankingNextCount = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "user_ranking_next_count");
                UserRankingPrevCount = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "user_ranking_previous_count");
                
                // Each wire string is uppercased before the enum lookup, for example "last_show"
                // becomes "LAST_SHOW"; a missing one stays null.
                CalculationType = (DictionaryExtensions.GetValueOrDefault<string>(dictionary, "mechanism")?.ToUpperInvariant()).GetEnumFromString<LeaderboardCalculationType>();
                SortType = (DictionaryExtensions.GetValueOrDefault<string>(dictionary, "type")?.ToUpperInvariant()).GetEnumFromString<LeaderboardSortType>();
                TimerPartition = (DictionaryExtensions.GetValueOrDefault<string>(dictionary, "time_partition")?.ToUpperInvariant()).GetEnumFromString<LeaderboardTimePartition>();
            }

            return this;
        }
        
        public override IDictionary<string, object> ToDictionary()
        {
            // Starts from the empty base dictionary. Each Add uses a distinct key, so none of them
            // collide.
            var data = base.ToDictionary();
            data.Add("start_now", AutoStart);
            // Whatever enum value was read is written back as its lowercased name, including the
            // value a missing key produced. This key is therefore never left out of the output.
            data.Add("mechanism", CalculationType.ToString().ToLowerInvariant());
            data.Add("keep_closed_during", ClosedDuring);
            data.Add("type", SortType.ToString().ToLowerInvariant());
            data.Add("time_partition", TimerPartition.ToString().ToLowerInvariant());
            data.Add("top_ranking_count", TopRankingCount);
            data.Add("user_ranking_next_count", UserRankingNextCount);
            data.Add("user_ranking_previous_count", UserRankingPrevCount);
            return data;
        }
    }
}
