/*
 * Turns a JSON array of leaderboard configurations into a list. FromJson deserializes the text,
 * and the private constructor parses each element with LeaderboardConfig.FromDictionary, in array
 * order.
 */
using System.Collections.Generic;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;

namespace DRAVETIA.Leaderboard
{
    public sealed class LeaderboardConfigList : List<LeaderboardConfig>
    {
        private LeaderboardConfigList(List<object> list)
        {
            foreach (var jsonObject in list)
            {
                // An element that is not a dictionary becomes null through as. It is still added,
                // with its fields unset.
                Add(new LeaderboardConfig().FromDictionary(jsonObject as Dictionary<string, object>));
            }
        }

        public static LeaderboardConfigList FromJson(string jsonString)
        {
            return new LeaderboardConfigList(jsonString.JsonDeserialize<List<object>>());
        }
    }
}
