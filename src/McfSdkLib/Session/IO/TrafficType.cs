/*
 * Traffic classes with the fixed values 1100 and 1101, used for QoS policies.
 */
namespace McfSdkLib.Session.IO
{
    public enum TrafficType
    {
        LowDelay = 1100,
        MaxThroughput = 1101
    }
}
