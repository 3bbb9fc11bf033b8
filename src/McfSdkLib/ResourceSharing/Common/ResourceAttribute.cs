/*
 * Identifies one shared attribute by a packed id and converts typed values to and from a JSON
 * envelope that holds a type code and the value. GetResourceValue writes the type code derived
 * from T together with the serialized value. GetValue reads the code back, extracts the value
 * according to it and converts that to T. Both methods catch every exception, log it and fall back
 * to null or default, so failures never reach callers.
 */
using McfSdkLib.Logging;

namespace McfSdkLib.ResourceSharing.Common
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    internal sealed class ResourceAttribute<T>
    {
        /// <summary>
        /// Attribute set 0 is used whenever a caller names no set.
        /// </summary>
        private const byte CommonAttributeSet = 0;
        private const string JsonTypeKey = "TYPE";
        private const string JsonValueKey = "VALUE";

        internal int Id
        {
            get;
        }

        internal ResourceAttribute(int clusterId, byte internalId) : this(clusterId, CommonAttributeSet, internalId)
        {
        }

        internal ResourceAttribute(int clusterId, byte attributeSet, byte internalId)
        {
            // The cluster id fills the bits from 16 up, the set fills bits 8 to 15 and the
            // attribute fills bits 0 to 7; for example, cluster 0x302, set 0 and attribute 1 give
            // 0x03020001.
            Id = (clusterId << 16) | (attributeSet << 8) | internalId;
        }

        internal string GetResourceValue(T value)
        {
            try
            {
                // The type code is parsed from its decimal text to get a numeric JSON node, giving
                // an envelope such as {"TYPE":code,"VALUE":"abc"} for a string.
                JsonObject jsonObject = new JsonObject
                {
                    { JsonTypeKey, JsonNode.Parse($"{(int)GetResourceType()}") },
                    { JsonValueKey, JsonSerializer.SerializeToNode(value) }
                };
                return jsonObject.ToJsonString();
            }
            catch (Exception)
            {
                Logger.LogError($"Could not get resource for {value}");
            }

            return null;
        }

        internal T GetValue(string resourceValue)
        {
            try
            {
                JsonNode jsonNode = JsonNode.Parse(resourceValue);

                // Parsing the literal null yields a null node, which maps to default(T).
                if (jsonNode is null)
                {
                    return default(T);
                }

                // A missing TYPE key makes the indexer return null so GetValue throws into the
                // catch. Numbers arrive as double and ChangeType narrows them, for example 5.0 to
                // 5L, while JSON nodes pass through only when their exact type is T.
                ResourceType resourceType = (ResourceType)jsonNode[JsonTypeKey].GetValue<int>();
                return (T)Convert.ChangeType(
                    GetValueByResourceType(jsonNode[JsonValueKey], resourceType), typeof(T));
            }
            catch (Exception)
            {
                Logger.LogError("Could not get value for resource " + resourceValue);
            }

            return default(T);
        }

        private static ResourceType GetResourceType()
        {
            // The table is rebuilt on every call, and types outside it, such as short, map to
            // Undefined.
            Dictionary<Type, ResourceType> resourceDictionary = new Dictionary<Type, ResourceType>
            {
                { typeof(bool), ResourceType.Boolean },
                { typeof(byte), ResourceType.Byte },
                { typeof(int), ResourceType.Int },
                { typeof(long), ResourceType.Long },
                { typeof(double), ResourceType.Double },
                { typeof(string), ResourceType.String },
                { typeof(JsonObject), ResourceType.JsonObject },
                { typeof(JsonArray), ResourceType.JsonArray }
            };

            if (resourceDictionary.ContainsKey(typeof(T)))
            {
                return resourceDictionary[typeof(T)];
            }
            else
            {
                return ResourceType.Undefined;
            }
        }

        private static object GetValueByResourceType(JsonNode jsonNode, ResourceType resourceType)
        {
            switch (resourceType)
            {
                case ResourceType.Boolean:
                    return jsonNode.GetValue<bool>();
                case ResourceType.Byte:
                // All four numeric codes are read as double, which leaves the narrowing to
                // ChangeType in GetValue.
                case ResourceType.Int:
                case ResourceType.Long:
                case ResourceType.Double:
                    return jsonNode.GetValue<double>();
                case ResourceType.String:
                    return jsonNode.GetValue<string>();
                case ResourceType.JsonObject:
                    return jsonNode;
                case ResourceType.JsonArray:
                    return jsonNode;
                // Values with no known type are decoded by their JSON kind instead.
                case ResourceType.Undefined:
                    return GetValueByJsonType(jsonNode);
                // Invalid and unknown codes yield null, which GetValue then passes to ChangeType.
                case ResourceType.Invalid:
                default:
                    return null;
            }
        }

        private static object GetValueByJsonType(JsonNode jsonNode)
        {
            // Booleans and JSON nulls fall through to the default case and return null.
            switch (jsonNode.GetValueKind())
            {
                case JsonValueKind.Number:
                    return jsonNode.GetValue<double>();
                case JsonValueKind.String:
                    return jsonNode.GetValue<string>();
                case JsonValueKind.Object:
                    return jsonNode;
                case JsonValueKind.Array:
                    return jsonNode;
                default:
                    return null;
            }
        }
    }
}
