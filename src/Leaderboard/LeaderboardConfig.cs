/*
 * Models one leaderboard configuration from the server and converts it to and from a key-value
 * dictionary. FromDictionary reads the scalar fields, two dates in yyyy-MM-dd form, a status
 * string mapped to an enum, and a nested "properties" object parsed by
 * LeaderboardConfigProperties. ToDictionary reverses each step and writes the same keys.
 * Subclasses extend both methods through base calls.
 */
using System;
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Example:
    /// {
    ///     "name":"May 2020",
    ///     "score_type":"coin",
    ///     "id":"1",
    ///     "close_date":"2020-05-31",
    ///     "open_date":"2020-05-24",
    ///     "status":"open",
    ///     "config_id":"1000",
    ///     "data":{
    ///     },
    ///     "properties":{
    ///         "optimize_view":false,
    ///         "algorithm":"int",
    ///         "keep_closed_during":"",
    ///         "start_now":false,
    ///             "mechanism":"sum_by_score",
    ///             "top_ranking_count":100,
    ///             "user_ranking_next_count":3,
    ///             "user_ranking_previous_count":10
    ///     }
    /// }
    /// </summary>
    public class LeaderboardConfig : LeaderboardAbstract<LeaderboardConfig>
    {
        public DateTime ClosingDate { get; private set; }
        public long ConfigId { get; private set; }
        /// <summary>
        /// Kept as the raw nested dictionary from "data". Its contents are not interpreted here.
        /// </summary>
        public Dictionary<string, object> Data { get; private set; }
        public long Id { get; private set; }
        public string Name { get; private set; }
        public DateTime OpeningDate { get; private set; }
        public LeaderboardConfigProperties Properties { get; private set; }
        public string ScoreType { get; private set; }
        public LeaderboardStatus Status { get; private set; }

        public override LeaderboardConfig FromDictionary(IDictionary<string, object> dictionary)
        {
            // A null dictionary leaves every property unchanged, and the method still returns
            // this.
            if (dictionary != null)
            {
                ConfigId = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "config_id");
                Data = DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "data");
                Id = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "id");
                Name = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "name");
                ScoreType = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "score_type");
                // ParseExact with the invariant culture accepts only the exact pattern.
                // "2020-05-31" gives midnight of that day, but "2020-05-31T10:00" fails with a
                // FormatException.
                ClosingDate = DateTime.ParseExact(DictionaryExtensions.GetValueOrDefault<string>(dictionary, "close_date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                OpeningDate = DateTime.ParseExact(DictionaryExtensions.GetValueOrDefault<string>(dictionary, "open_date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                Properties = new LeaderboardConfigProperties().FromDictionary(DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "properties"));
                // The wire status is uppercased before the enum lookup, so "open" is looked up as
                // "OPEN".
                Status = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "status").ToUpperInvariant().GetEnumFromString<LeaderboardStatus>();
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            // Written in the same yyyy-MM-dd pattern used for reading, so a date read from
            // "2020-05-31" comes back out unchanged.
            data.Add("close_date", ClosingDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            data.Add("config_id", ConfigId);
            data.Add("data", Data);
            data.Add("id", Id);
            data.Add("name", Name);
            data.Add("open_date", OpeningDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            data.Add("properties", Properties.ToDictionary());
            // Lowercased on output even though it is read as-is, so "Coin" comes out as "coin". A
            // null score type stays null.
            data.Add("score_type", ScoreType?.ToLowerInvariant());
            // The enum name is lowercased, which reverses the uppercasing done on read. OPEN
            // becomes "open".
            data.Add("status", Status.ToString().ToLowerInvariant());
            return data;
        }
    }
}
