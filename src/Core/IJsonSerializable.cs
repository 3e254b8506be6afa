using System.Collections.Generic;

namespace DRAVETIA.Core
{
    /// <summary>
    /// Interface for objects that can be loaded from a dictionary and saved as json.
    /// </summary>
    public interface IJsonSerializable <T>
    {
        /// <summary>
        /// Loads itself from a dictionary object
        /// </summary>
        /// <param name="dictionary"></param>
        T FromDictionary(IDictionary<string, object> dictionary);

        /// <summary>
        /// Saves the data and returns a json string
        /// </summary>
        /// <returns></returns>
        string ToJson();
    }
}
