/*
 * Wi-Fi network states numbered 110 (connected) and 111 (disconnected).
 */
namespace McfSdkLib.Models.Enums
{
    public enum ContinuityWifiInfoStatus
    {
        WIFI_NETWORK_CONNECTED = 110,
        WIFI_NETWORK_DISCONNECTED
    }
}
