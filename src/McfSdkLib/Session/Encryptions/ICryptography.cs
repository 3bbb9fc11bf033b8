/*
 * Encrypts and decrypts byte arrays with a session key. Each operation also has an overload that
 * takes an extra validLength count.
 */
using System;

namespace McfSdkLib.Session.Encryptions
{
    internal interface ICryptography
    {
        Byte[] Encrypt(Byte[] plainBytes, Byte[] sessionKey);
        Byte[] Encrypt(Byte[] plainBytes, Int32 validLength, Byte[] sessionKey);
        Byte[] Decrypt(Byte[] encryptedBytes, Byte[] sessionKey);
        Byte[] Decrypt(Byte[] encryptedBytes, Int32 validLength, Byte[] sessionKey);
    }
}
