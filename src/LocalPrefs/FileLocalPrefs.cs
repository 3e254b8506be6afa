using System.Collections.Generic;
using System.IO;
using DRAVETIA.Core.Extensions;
using DRAVETIA.MiniJSON;

namespace DRAVETIA.LocalPrefs
{
    /// <summary>
    /// Keys and values held in memory, read from a file holding a JSON object when constructed and
    /// written to it by Save.
    /// </summary>
    internal class FileLocalPrefs : ILocalPrefs
    {
        private readonly string path;
        private readonly Dictionary<string, object> values;

        internal FileLocalPrefs(string path)
        {
            this.path = path;
            values = (File.Exists(path) ? Json.Deserialize(File.ReadAllText(path)) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
        }

        public void DeleteAll()
        {
            values.Clear();
        }

        public void DeleteKey(string key)
        {
            values.Remove(key);
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            return values.GetValueOrDefault(key, defaultValue);
        }

        public string GetString(string key, string defaultValue = "")
        {
            return values.GetValueOrDefault(key, defaultValue);
        }

        public bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public void Save(bool force = false)
        {
            File.WriteAllText(path, Json.Serialize(values));
        }

        public void SetInt(string key, int value)
        {
            values[key] = value;
        }

        public void SetString(string key, string value)
        {
            values[key] = value;
        }
    }
}
