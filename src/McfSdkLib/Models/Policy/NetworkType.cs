/*
 * The two network kinds, Wifi and Bluetooth, as 0 and 1.
 */
namespace McfSdkLib.Models.Policy
{
    public enum NetworkType
    {
        Wifi,
        Bluetooth
    }
}
