/*
 * Whether a peer shares the local Wi-Fi access point: 1 for same, 2 for different.
 */
namespace McfSdkLib.Models.Enums
{
    internal enum ApStatus
    {
        Same = 1,
        Different = 2
    }
}
