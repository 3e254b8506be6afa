/*
 * Describes a score submission for one leaderboard: the leaderboard id, the score, the submitting
 * user and a timestamp. ToDictionary writes the time under "ts" in Settings.TIMESTAMP_FORMAT.
 * FromDictionary reads the same keys back and parses "ts" with that same format.
 */
using System;
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    public class LeaderboardScoreUpdate : LeaderboardAbstract<LeaderboardScoreUpdate>
    {
        public long LeaderboardId;
        public long Score;
        public LeaderboardUser CurrentUser;
        public DateTime TimeStamp;

        public LeaderboardScoreUpdate()
        {
            // Stamped with the current UTC time at construction, so a new update needs no explicit
            // timestamp. FromDictionary overwrites it from "ts".
            TimeStamp = DateTime.UtcNow;
        }

        public override LeaderboardScoreUpdate FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                LeaderboardId = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "leaderboard_id");
                Score = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "score");
                TimeStamp = DateTime.ParseExact(DictionaryExtensions.GetValueOrDefault<string>(dictionary, "ts"), Settings.TIMESTAMP_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                CurrentUser = new LeaderboardUser().FromDictionary(DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "user"));
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            data.Add("leaderboard_id", LeaderboardId);
            data.Add("score", Score);
            // Requires CurrentUser to be set, either by assignment or by FromDictionary with a
            // non-null dictionary.
            data.Add("user", CurrentUser.ToDictionary());
            // The invariant culture keeps the text the same on any device locale, matching the
            // ParseExact call in FromDictionary.
            data.Add("ts", TimeStamp.ToString(Settings.TIMESTAMP_FORMAT, System.Globalization.CultureInfo.InvariantCulture));
            return data;
        }
    }
}
