/*
 * Message encryption choice; EncryptEnabled is 0, which is both the enum's default and the default
 * for IConnection.SendMessage.
 */
namespace McfSdkLib.Models.Enums
{
    public enum EncryptOption
    {
        EncryptEnabled = 0,
        EncryptDisabled = 1
    }
}
