using System.Collections.Generic;

namespace DRAVETIA.Core
{
    /// <summary>
    /// A named bag of values; AsDictionary is the live dictionary, not a copy.
    /// </summary>
    public class Params
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        /// <summary>
        /// Sets the value, replacing one already held under the key.
        /// </summary>
        public void AddParam(string key, object value)
        {
            parameters[key] = value;
        }

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        public object GetParam(string key)
        {
            object value;
            parameters.TryGetValue(key, out value);
            return value;
        }

        public Dictionary<string, object> AsDictionary()
        {
            return parameters;
        }
    }
}
