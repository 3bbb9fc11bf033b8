/*
 * Wi-Fi Direct link state; Disconnected is the zero default.
 */
namespace McfSdkLib.Models.Enums
{
    public enum WifiDirectConnectionStatus
    {
        Disconnected,
        Connected
    }
}
