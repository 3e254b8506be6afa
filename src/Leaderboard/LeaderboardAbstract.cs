/*
 * Gives leaderboard models a shared JSON round trip, where T is the concrete model type. FromJson
 * deserializes text into a dictionary and hands it to the virtual FromDictionary. ToJson
 * serializes whatever ToDictionary returns, so a subclass overrides only those two methods.
 */
using System.Collections.Generic;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;

namespace DRAVETIA.Leaderboard
{
    /// <summary>
    /// Abstract used to define basic behaviour in Leaderboard implementations
    /// </summary>
    public abstract class LeaderboardAbstract<T> : IJsonSerializable<T> where T : LeaderboardAbstract<T>
    {
        protected LeaderboardAbstract() { }
        public virtual T FromJson(string jsonString) { return FromDictionary(jsonString.JsonDeserialize<IDictionary<string, object>>()); }
        /// <summary>
        /// Parses nothing and returns default(T), which is null because T is a class type.
        /// </summary>
        public virtual T FromDictionary(IDictionary<string, object> dictionary) { return default(T); }
        public virtual IDictionary<string, object> ToDictionary() { return new Dictionary<string, object>(); }
        public virtual string ToJson() { return ToDictionary().ToJson(); }
    }
}
