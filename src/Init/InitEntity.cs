/*
 * Holds the init payload's two flags and three timestamps and converts them to and from JSON.
 * FromJson deserializes the text and passes the dictionary to FromDictionary, which builds a new
 * value instead of filling the receiver. ToDictionary writes the same five keys back, and ToJson
 * serializes that dictionary.
 */
using System;
using System.Collections.Generic;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using DRAVETIA.MiniJSON;

namespace DRAVETIA.Init
{
    public struct InitEntity : IJsonSerializable<InitEntity>
    {
        public bool Enforcement;
        public bool HasErrors;
        public DateTime LastUpdate;
        public DateTime UpdatedPolicy;
        public DateTime UpdatedTerms;

        public InitEntity FromDictionary(IDictionary<string, object> dictionary)
        {
            // Returns a fresh struct and leaves the instance it is called on untouched. Callers
            // must use the return value, as in new InitEntity().FromJson(...).
            return new InitEntity
            {
                Enforcement = dictionary.GetValueOrDefault("enforcement", false),
                HasErrors = dictionary.GetValueOrDefault("hasErrors", false),
                LastUpdate = DateTime.Parse(dictionary.GetValueOrDefault("lastUpdate", "")),
                UpdatedPolicy = DateTime.Parse(dictionary.GetValueOrDefault("updatedPolicy", "")),
                UpdatedTerms = DateTime.Parse(dictionary.GetValueOrDefault("updatedTerms", "")),
            };
        }

        public InitEntity FromJson(string jsonString)
        {
            return FromDictionary(Json.Deserialize(jsonString) as IDictionary<string, object>);
        }

        public IDictionary<string, object> ToDictionary()
        {
            var data = new Dictionary<string, object>();
            data.Add("enforcement", Enforcement);
            data.Add("hasErrors", HasErrors);
            // The three DateTime values are added as DateTime objects, not strings. Their text
            // form in the JSON depends on the serializer behind ToJson.
            data.Add("lastUpdate", LastUpdate);
            data.Add("updatedPolicy", UpdatedPolicy);
            data.Add("updatedTerms", UpdatedTerms);
            return data;
        }

        public string ToJson()
        {
            return ToDictionary().ToJson();
        }
    }
}
