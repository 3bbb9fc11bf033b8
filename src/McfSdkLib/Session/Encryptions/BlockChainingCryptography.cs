/*
 * Encrypts and decrypts byte arrays with AES in CBC mode with PKCS7 padding. The key is passed on
 * each call, while the IV is fixed when the object is built. Every public method funnels into
 * Transform, and the only difference between them is whether an encryptor or a decryptor is
 * created. The validLength overloads first copy just the leading bytes into a new array.
 */
using System;
using McfSdkLib.Logging;
using System.Security.Cryptography;

namespace McfSdkLib.Session.Encryptions
{
    internal class BlockChainingCryptography : ICryptography
    {
        /// <summary>
        /// Serves as the AES IV for every call on this instance, so it must be 16 bytes long; if it
        /// is null, every call returns null.
        /// </summary>
        private Byte[] nonce;

        internal BlockChainingCryptography(Byte[] nonce)
        {
            this.nonce = nonce;
        }

        public Byte[] Encrypt(Byte[] plainBytes, Byte[] sessionKey)
        {
            return Transform(plainBytes, sessionKey, aes => aes.CreateEncryptor(aes.Key, aes.IV));
        }

        public Byte[] Encrypt(Byte[] plainBytes, Int32 validLength, Byte[] sessionKey)
        {
            Byte[] subBytes = new Byte[validLength];
            Array.Copy(plainBytes, subBytes, validLength);
            return Encrypt(subBytes, sessionKey);
        }

        public Byte[] Decrypt(Byte[] encryptedBytes, Byte[] sessionKey)
        {
            return Transform(encryptedBytes, sessionKey, aes => aes.CreateDecryptor(aes.Key, aes.IV));
        }

        public Byte[] Decrypt(Byte[] encryptedBytes, Int32 validLength, Byte[] sessionKey)
        {
            Byte[] subBytes = new Byte[validLength];
            Array.Copy(encryptedBytes, subBytes, validLength);
            return Transform(subBytes, sessionKey, aes => aes.CreateDecryptor(aes.Key, aes.IV));
        }

        /// <summary>
        /// Builds a fresh Aes object per call and runs the whole buffer through one
        /// TransformFinalBlock, so padding is added or stripped here: 20 plain bytes encrypt to 32,
        /// and exactly 16 also encrypt to 32.
        /// </summary>
        private Byte[] Transform(Byte[] inputBuffer, Byte[] sessionKey,
            Func<Aes, ICryptoTransform> createTransform)
        {
            if (nonce == null)
            {
                Logger.LogDebug("Invalid nonce");
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = sessionKey;
                aes.IV = nonce;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform cryptoTransform = createTransform(aes))
                {
                    return cryptoTransform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
                }
            }
        }
    }
}
