/*
 * Kinds of value. Invalid is -1 and Undefined is 0; Boolean through JsonArray count up from 1.
 */
namespace McfSdkLib.ResourceSharing.Common
{
    internal enum ResourceType
    {
        Invalid = -1,
        Undefined = 0,
        Boolean,
        Byte,
        Int,
        Long,
        Double,
        String,
        JsonObject,
        JsonArray
    }
}
