/*
 * Collects one leaderboard query result: the leaderboard, the caller's own entry, a "user_list" of
 * entries and a "top" list. FromDictionary parses each part with its own model type. A part whose
 * lookup returns null is skipped, and its property stays null. ToDictionary writes the parts back,
 * nesting each model's own dictionary. Both lists keep entries in the order the server sent them,
 * with no sorting or renumbering. The top list in the example ends with position 4.
 */
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Example:
    ///{
    ///    "leaderboard":{
    ///       "config_id":1000,
    ///       "id":1,
    ///       "name":"",
    ///       "score_type":"float",
    ///       "close_date":"2020-09-24",
    ///       "open_date":"2020-09-01",
    ///       "time_left_to_close":11974177,
    ///       "time_left_to_finish":12536110,
    ///       "status":"open",
    ///       "data":{
    ///          "additional_info":[
    ///             {
    ///                "type":"title",
    ///                "text":"title"
    ///             },
    ///             {
    ///                "type":"description",
    ///                "text":"This is the leaderboard test"
    ///             },
    ///             {
    ///                "type":"label",
    ///                "text":"TICKETS"
    ///             }
    ///          ],
    ///          "rewardsClaim":"undefined",
    ///          "rewards":[
    ///             {
    ///                "type":"item",
    ///                "id":1
    ///             }
    ///          ],
    ///          "rewardsShare":0.7,
    ///          "campaigns":[
    ///             "FR_CAMPAIGN_06UWKO"
    ///          ]
    ///       },
    ///       "properties":{
    ///          "start_now":true,
    ///          "mechanism":"last_show",
    ///          "keep_closed_during":"1d",
    ///          "type":"lowest",
    ///          "time_partition":"daily",
    ///          "top_ranking_count":3,
    ///          "user_ranking_next_count":6,
    ///          "user_ranking_previous_count":2
    ///       }
    ///    },
    ///    "user":{
    ///       "total_score":180,
    ///       "position":3,
    ///       "user":{
    ///          "fr_user_id":"",
    ///          "nickname":"",
    ///          "level":6,
    ///          "data":{
    ///             "last_show_score":180
    ///          }
    ///       },
    ///       "leaderboard_id":1
    ///    },
    ///    "user_list":[
    ///       {
    ///          "total_score":100,
    ///          "position":1,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":2,
    ///             "data":{
    ///                "last_show_score":100
    ///             }
    ///          },
    ///          "leaderboard_id":1
    ///       },
    ///       {
    ///          "total_score":148,
    ///          "position":2,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":1,
    ///             "data":{
    ///                "last_show_score":148
    ///             }
    ///          },
    ///          "leaderboard_id":1
    ///       },
    ///       {
    ///          "total_score":180,
    ///          "position":3,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":6,
    ///             "data":{
    ///                "last_show_score":180
    ///             }
    ///          },
    ///          "leaderboard_id":1
    ///       }
    ///    ],
    ///    "top":[
    ///       {
    ///          "total_score":100,
    ///          "position":1,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":2,
    ///             "data":{
    ///                "last_show_score":100
    ///             }
    ///          },
    ///          "leaderboard_id":1
    ///       },
    ///       {
    ///          "total_score":148,
    ///          "position":2,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":1,
    ///             "data":{
    ///                "last_show_score":148
    ///             }
    ///          },
    ///          "leaderboard_id":1
    ///       },
    ///       {
    ///          "total_score":177,
    ///          "position":4,
    ///          "user":{
    ///             "fr_user_id":"",
    ///             "nickname":"",
    ///             "level":0,
    ///             "data":{}
    ///          },
    ///          "leaderboard_id":1
    ///       }
    ///    ]
    /// }
    /// </summary>
    public class LeaderboardScoreResult : LeaderboardAbstract<LeaderboardScoreResult>
    {
        /// <summary>
        /// Typed as Leaderboard, so it also holds the time-left values, and the ToDictionary call
        /// below reaches the Leaderboard version.
        /// </summary>
        public Leaderboard CurrentLeaderboard { get; private set; }
        public LeaderboardScore CurrentUser { get; private set; }
        /// <summary>
        /// Null until a "user_list" array has been parsed.
        /// </summary>
        public List<LeaderboardScore> UserList { get; private set; }
        /// <summary>
        /// Follows the same rule for the "top" array.
        /// </summary>
        public List<LeaderboardScore> UserTop { get; private set; }

        public override LeaderboardScoreResult FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                var leaderboardDict = DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "leaderboard");
                // The null check keeps CurrentLeaderboard null when the key is absent.
                // LeaderboardScore, by contrast, always creates its nested user.
                if (leaderboardDict != null)
                {
                    // Called on a Leaderboard reference, so the hiding FromDictionary runs and the
                    // time-left keys are read as well.
                    CurrentLeaderboard = new Leaderboard().FromDictionary(leaderboardDict);
                }

                var userDict = DictionaryExtensions.GetValueOrDefault<Dictionary<string, object>>(dictionary, "user");
                if (userDict != null)
                {
                    CurrentUser = new LeaderboardScore().FromDictionary(userDict);
                }

                var userList = DictionaryExtensions.GetValueOrDefault<List<object>>(dictionary, "user_list");
                if (userList != null)
                {
                    // A fresh list replaces any earlier one, so parsing twice into the same object
                    // does not append duplicates.
                    UserList = new List<LeaderboardScore>();
                    foreach (var json in userList)
                    {
                        // An element that is not a dictionary becomes null through as.
                        // FromDictionary then returns an entry with zero score and position and a
                        // null CurrentUser. That entry is still added, so the list length always
                        // matches the array length.
                        UserList.Add(new LeaderboardScore().FromDictionary(json as Dictionary<string, object>));
                    }
                }

                var topList = DictionaryExtensions.GetValueOrDefault<List<object>>(dictionary, "top");
                if (topList != null)
                {
                    UserTop = new List<LeaderboardScore>();
                    foreach (var json in topList)
                    {
                        // Parsed exactly like UserList. With the example above, this gives three
                        // entries with positions 1, 2 and 4.
                        UserTop.Add(new LeaderboardScore().FromDictionary(json as Dictionary<string, object>));
                    }
                }
            }

            return this;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            var data = base.ToDictionary();
            // A null part is written as a null value under its key instead of being left out.
            data.Add("leaderboard", CurrentLeaderboard?.ToDictionary());
            data.Add("user", CurrentUser?.ToDictionary());

            // A null UserList or UserTop is written as an empty list, so "user_list" and "top"
            // are always present in the output.
            var userList = new List<IDictionary<string,object>>();
            if (UserList != null)
            {
                foreach (var leaderboardScore in UserList)
                {
                    // Each entry is converted separately, so the output holds plain dictionaries
                    // and no model objects.
                    userList.Add(leaderboardScore.ToDictionary());
                }
            }
            data.Add("user_list", userList);

            var topList = new List<IDictionary<string, object>>();
            if (UserTop != null)
            {
                foreach (var leaderboardScore in UserTop)
                {
                    topList.Add(leaderboardScore.ToDictionary());
                }
            }
            data.Add("top", topList);

            return data;
        }
    }
}
