/*
 * Represents a player as shown on a leaderboard: an id, a level, a nickname and a free-form data
 * object. FromDictionary copies these from their keys. ToDictionary writes them back and passes
 * the data object through unchanged.
 */
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// {
    ///     "fr_user_id": "",
    ///     "level": 5,
    ///     "nickname": "",
    ///     "data": {
    ///         "armor": 234,
    ///         "country": "NL",
    ///         "weapons": [
    ///         1,
    ///         2,
    ///         4
    ///       ]
    ///     }
    /// }
    /// </summary>
    public class LeaderboardUser : LeaderboardAbstract<LeaderboardUser>
    {
        /// <summary>
        /// Read from and written to the "fr_user_id" key.
        /// </summary>
        public string CytaToUserId;
        public long Level;
        public string Nickname;
        /// <summary>
        /// Holds free-form per-user values, such as "hp" or "last_show_score" in the examples. They
        /// are not interpreted here.
        /// </summary>
        public Dictionary<string, object> Data;

        public override LeaderboardUser FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                CytaToUserId = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "fr_user_id");
                Level = DictionaryExtensions.GetValueOrDefault<long>(dictionary, "level");
                Nickname = DictionaryExtensions.GetValueOrDefault<string>(dictionary, "nickname");
                var data = DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "data");
                // A missing "data" keeps the previous Data instead of clearing it. A fresh user
                // therefore keeps null, and ToDictionary writes "data" as null.
                if (data != null)
                {
                    Data = data;
                }
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            data.Add("fr_user_id", CytaToUserId);
            data.Add("level", Level);
            data.Add("nickname", Nickname);
            data.Add("data", Data);
            return data;
        }
    }
}
