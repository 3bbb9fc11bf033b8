/*
 * Supplies the hashed and random byte values the session code needs: a SHA-256 digest, a fresh AES
 * IV and a random session key.
 */
using System;
using System.Security.Cryptography;

namespace McfSdkLib.Session.Helpers
{
    internal class CryptographyHelper
    {
        private const int SESSION_KEY_SIZE = 32;

        internal static Byte[] CreateHash(Byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// Takes a random IV from AesManaged at its default block size, giving the 16 bytes that
        /// CounterCryptography expects.
        /// </summary>
        internal static Byte[] CreateIvBytes()
        {
            using (AesManaged aesManaged = new AesManaged())
            {
                aesManaged.GenerateIV();
                return aesManaged.IV;
            }
        }

        /// <summary>
        /// Fills 32 bytes from the system cryptographic random generator, matching the AES-256 key
        /// size.
        /// </summary>
        internal static Byte[] CreateSessionKey()
        {
            Byte[] keyBytes;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                keyBytes = new Byte[SESSION_KEY_SIZE];
                rng.GetBytes(keyBytes);
            }
            return keyBytes;
        }
    }
}
