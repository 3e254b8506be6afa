/*
 * Declares a key/value preference store for int and string values whose getters take a
 * caller-supplied default, 0 or an empty string if omitted.
 */
using DRAVETIA.Core;

namespace DRAVETIA.LocalPrefs
{
    /// <summary>
    /// Interface for a local key/value preferences storage.
    /// </summary>
    interface ILocalPrefs
    {
        void DeleteAll();
        void DeleteKey(string key);
        int GetInt(string key, int defaultValue = 0);
        string GetString(string key, string defaultValue = "");
        bool HasKey(string key);
        /// <summary>
        /// Save takes an optional force flag, false unless passed.
        /// </summary>
        void Save(bool force = false);
        void SetInt(string key, int value);
        void SetString(string key, string value);
    }
}
