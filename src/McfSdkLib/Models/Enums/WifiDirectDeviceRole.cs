/*
 * A device's role in a Wi-Fi Direct group: owner or client.
 */
namespace McfSdkLib.Models.Enums
{
    public enum WifiDirectDeviceRole
    {
        GroupOwner,
        GroupClient
    }
}
