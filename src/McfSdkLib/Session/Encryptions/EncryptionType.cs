/*
 * Encryption modes, given the fixed values 0 and 1.
 */
namespace McfSdkLib.Session.Encryptions
{
    internal enum EncryptionType
    {
        CBCSameIV = 0,
        CTRDiffIV = 1
    }
}
