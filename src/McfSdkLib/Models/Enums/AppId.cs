/*
 * Application identifiers with fixed numbers; values such as 5, 8 and 9 have no member.
 */
namespace McfSdkLib.Models.Enums
{
    public enum AppId
    {
        InputSharing = 1,
        AppCollaboration,
        QuickShare,
        AutoHotspot,
        HardwareSharing = 6,
        Bixby,
        StorageSharing = 10,
        MyDevice,
        Test = 31,
        WifiAutoShare = 33,
        SecondScreen = 34,
        CommonIdTest = 100
    }
}
