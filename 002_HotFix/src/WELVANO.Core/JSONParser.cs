/*
 * Wraps System.Text.Json so callers can index, test and convert parsed values without holding a
 * JsonDocument. SimpleParse parses the text and returns a cloned root. Every JSONValue accessor
 * hands back another JSONValue or a plain .NET value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WELVANO.Core
{
    public static class JSONParser
    {
        /// <summary>Parses JSON text; invalid text throws.</summary>
        public static JSONValue SimpleParse(string text)
        {
            // Clone is what keeps the returned element usable after the using block disposes the
            // document.
            using (var doc = JsonDocument.Parse(text))
                return new JSONValue(doc.RootElement.Clone());
        }
    }

    /// <summary>One value of a parsed JSON text.</summary>
    public class JSONValue
    {
        readonly JsonElement _element;

        public JSONValue(JsonElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Throws when the object has no such key or the value is not an object, so use ContainsKey
        /// first when a key may be absent.
        /// </summary>
        public JSONValue this[string key] => new JSONValue(_element.GetProperty(key));

        public bool IsNull() => _element.ValueKind == JsonValueKind.Null || _element.ValueKind == JsonValueKind.Undefined;

        public bool ContainsKey(string key)
        {
            JsonElement value;
            // On an array, string or number this gives false instead of throwing.
            return _element.ValueKind == JsonValueKind.Object && _element.TryGetProperty(key, out value);
        }

        /// <summary>
        /// Throws unless the value is a JSON array.
        /// </summary>
        public List<JSONValue> AsList() => _element.EnumerateArray().Select(e => new JSONValue(e)).ToList();

        /// <summary>
        /// These throw when the value is of another kind. AsInt also throws for numbers that are
        /// not whole or do not fit in an Int32.
        /// </summary>
        public string AsString() => _element.GetString();

        public int AsInt() => _element.GetInt32();

        public bool AsBool() => _element.GetBoolean();
    }
}
