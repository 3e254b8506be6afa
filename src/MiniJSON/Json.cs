using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DRAVETIA.MiniJSON
{
    /// <summary>
    /// JSON text to and from plain values: Dictionary&lt;string, object&gt;, List&lt;object&gt;,
    /// string, long for whole numbers, double, bool and null. System.Text.Json does the parsing and
    /// the writing.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Null for null or invalid text; it never throws.
        /// </summary>
        public static object Deserialize(string json)
        {
            if (json == null)
            {
                return null;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    return ToValue(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string Serialize(object obj)
        {
            return Serialize(obj, false);
        }

        /// <summary>
        /// A value that is not a dictionary, list, string, number, bool or null is written as its
        /// ToString() string.
        /// </summary>
        public static string Serialize(object obj, bool pretty)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    Write(writer, obj);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        dictionary[property.Name] = ToValue(property.Value);
                    }
                    return dictionary;
                case JsonValueKind.Array:
                    List<object> list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(ToValue(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long number;
                    return element.TryGetInt64(out number) ? number : (object)element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        private static void Write(Utf8JsonWriter writer, object value)
        {
            // An enum's type code is its underlying number's; it is written by name like any other value.
            switch (value is Enum ? TypeCode.Object : Convert.GetTypeCode(value))
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    writer.WriteNullValue();
                    break;
                case TypeCode.Boolean:
                    writer.WriteBooleanValue((bool)value);
                    break;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    writer.WriteNumberValue(Convert.ToInt64(value));
                    break;
                case TypeCode.UInt64:
                    writer.WriteNumberValue((ulong)value);
                    break;
                case TypeCode.Single:
                    writer.WriteNumberValue((float)value);
                    break;
                case TypeCode.Double:
                    writer.WriteNumberValue((double)value);
                    break;
                case TypeCode.Decimal:
                    writer.WriteNumberValue((decimal)value);
                    break;
                case TypeCode.Object:
                    if (value is IDictionary dictionary)
                    {
                        writer.WriteStartObject();
                        foreach (DictionaryEntry entry in dictionary)
                        {
                            writer.WritePropertyName(entry.Key.ToString());
                            Write(writer, entry.Value);
                        }
                        writer.WriteEndObject();
                    }
                    else if (value is IEnumerable list)
                    {
                        writer.WriteStartArray();
                        foreach (object item in list)
                        {
                            Write(writer, item);
                        }
                        writer.WriteEndArray();
                    }
                    else
                    {
                        writer.WriteStringValue(value.ToString());
                    }
                    break;
                default:
                    writer.WriteStringValue(value.ToString());
                    break;
            }
        }
    }
}
