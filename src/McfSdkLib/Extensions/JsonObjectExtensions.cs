/*
 * Extension helpers that read typed values from a JsonObject and fall back to empty or zero
 * defaults when a key is absent, logging each miss, plus a conversion of a string array into a
 * JsonArray.
 */
using System.Linq;
using System.Text.Json.Nodes;
using McfSdkLib.Logging;

namespace McfSdkLib.Extensions
{
    internal static class JsonObjectExtensions
    {
        /// <summary>
        /// A missing key yields false, but a present non-boolean value makes GetValue&lt;bool&gt;
        /// throw rather than return false.
        /// </summary>
        internal static bool GetBoolean(this JsonObject json, string key)
        {
            return json.TryGetValue<JsonValue>(key, out var result) && result.GetValue<bool>();
        }

        internal static string GetString(this JsonObject json, string key)
        {
            return json.TryGetValue<JsonValue>(key, out var result)
                ? result.ToString()
                : string.Empty;
        }

        /// <summary>
        /// A missing key yields 0, so a real zero and an absent field look the same to callers.
        /// </summary>
        internal static double GetNumber(this JsonObject json, string key)
        {
            return json.TryGetValue<JsonValue>(key, out var result)
                ? result.GetValue<double>()
                : 0;
        }

        internal static JsonArray GetArray(this JsonObject json, string key)
        {
            return json.TryGetValue<JsonArray>(key, out var result)
                ? result
                : new JsonArray();
        }

        /// <summary>
        /// Each element goes through JsonNode.ToString, and a missing key gives an empty array.
        /// </summary>
        internal static string[] GetStringArray(this JsonObject json, string key)
        {
            return json
                .GetArray(key)
                .Select(s => s.ToString())
                .ToArray();
        }

        internal static JsonArray ToJsonArray(this string[] data)
        {
            var jsonArray = new JsonArray();
            foreach (var item in data)
            {
                jsonArray.Add(item);
            }

            return jsonArray;
        }

        private static bool TryGetValue<T>(this JsonObject json, string key, out T jsonValue)
            where T : JsonNode
        {
            // The indexer returns null both for an absent key and for an explicit JSON null, and
            // the "as" cast also gives null when the node has another kind, such as an array where
            // a value was expected.
            jsonValue = json[key] as T;
            if (jsonValue == null)
            {
                Logger.LogError($"{key} not found on packet");
                return false;
            }

            return true;
        }
    }
}
