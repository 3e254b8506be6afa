using System;
using System.Collections.Generic;
using System.Globalization;
using DRAVETIA.MiniJSON;

namespace DRAVETIA.Core.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A null dictionary, a missing key or a null value gives defaultValue. A value of another
        /// type is converted, long to int or "1000" to long, and one that can't be gives
        /// defaultValue.
        /// </summary>
        public static T GetValueOrDefault<T>(this IDictionary<string, object> dictionary, string key, T defaultValue = default(T))
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }
            if (value is T result)
            {
                return result;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string ToJson(this IDictionary<string, object> dictionary)
        {
            return Json.Serialize(dictionary);
        }

        /// <summary>
        /// A new dictionary with left's entries, right's values replacing them or added to them;
        /// dictionaries found under the same key on both sides are merged the same way.
        /// </summary>
        public static Dictionary<string, object> MergeLeftRecursive(this Dictionary<string, object> left, Dictionary<string, object> right)
        {
            Dictionary<string, object> merged = new Dictionary<string, object>(left);
            foreach (KeyValuePair<string, object> pair in right)
            {
                object leftValue;
                if (merged.TryGetValue(pair.Key, out leftValue) && leftValue is Dictionary<string, object> leftChild && pair.Value is Dictionary<string, object> rightChild)
                {
                    merged[pair.Key] = leftChild.MergeLeftRecursive(rightChild);
                }
                else
                {
                    merged[pair.Key] = pair.Value;
                }
            }
            return merged;
        }
    }
}
