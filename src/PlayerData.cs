using DRAVETIA.LocalPrefs;
using UnityEngine;

namespace DRAVETIA
{
    /// <summary>
    /// The SDK's own persisted store: one file in Application.persistentDataPath, opened on first
    /// use. It is not Unity's PlayerPrefs.
    /// </summary>
    internal static class PlayerData
    {
        private static ILocalPrefs prefs;

        private static ILocalPrefs Prefs
        {
            get
            {
                if (prefs == null)
                {
                    prefs = new FileLocalPrefs(Application.persistentDataPath + "/dravetia.playerdata");
                }
                return prefs;
            }
        }

        internal static string GetString(string key, string defaultValue = "")
        {
            return Prefs.GetString(key, defaultValue);
        }

        internal static void SetString(string key, string value)
        {
            Prefs.SetString(key, value);
        }

        internal static int GetInt(string key, int defaultValue = 0)
        {
            return Prefs.GetInt(key, defaultValue);
        }

        internal static void SetInt(string key, int value)
        {
            Prefs.SetInt(key, value);
        }

        internal static bool HasKey(string key)
        {
            return Prefs.HasKey(key);
        }

        internal static void Save()
        {
            Prefs.Save(true);
        }

        internal static void DeleteAll()
        {
            Prefs.DeleteAll();
        }
    }
}
