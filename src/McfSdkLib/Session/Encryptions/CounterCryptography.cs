/*
 * Encrypts and decrypts with AES in counter mode through BouncyCastle, without padding, so the
 * ciphertext is the same length as the input. Encryption draws a fresh random IV on each call and
 * prepends it to the output. Decryption reads the IV back from the first 16 bytes, so both
 * directions share the IV-then-ciphertext layout.
 */
using System;
using McfSdkLib.Session.Helpers;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace McfSdkLib.Session.Encryptions
{
    internal class CounterCryptography : ICryptography
    {
        private const Int32 IV_SIZE = 16;
        private const String ALGORITHM = "AES/CTR/NoPadding";
        private const String ALGORITHM_NAME = "AES";

        public Byte[] Encrypt(Byte[] plainBytes, Byte[] sessionKey)
        {
            return Encrypt(plainBytes, plainBytes.Length, sessionKey);
        }

        /// <summary>
        /// Only the first validLength bytes are encrypted, and the result is the IV followed by the
        /// ciphertext; for example, 20 valid bytes give 16 + 20 = 36 bytes.
        /// </summary>
        public Byte[] Encrypt(Byte[] plainBytes, Int32 validLength, Byte[] sessionKey)
        {
            Byte[] ivBytes = CryptographyHelper.CreateIvBytes();

            IBufferedCipher cipher = CipherUtilities.GetCipher(ALGORITHM);
            ParametersWithIV parameters = GetParametersWithIV(sessionKey, ivBytes);
            cipher.Init(true, parameters);
            ivBytes = parameters.GetIV();
            Byte[] encryptedBytes = cipher.DoFinal(plainBytes, 0, validLength);

            return Cryptography.Join(ivBytes, encryptedBytes);
        }

        public Byte[] Decrypt(Byte[] encryptedBytes, Byte[] sessionKey)
        {
            return Decrypt(encryptedBytes, encryptedBytes.Length, sessionKey);
        }

        /// <summary>
        /// validLength includes the IV prefix: for a 36-byte message, the 20 bytes starting at
        /// offset 16 are decrypted. Input shorter than 16 bytes makes the IV copy throw.
        /// </summary>
        public Byte[] Decrypt(Byte[] encryptedBytes, Int32 validLength, Byte[] sessionKey)
        {
            Byte[] ivBytes = new Byte[IV_SIZE];
            Array.Copy(encryptedBytes, ivBytes, ivBytes.Length);

            IBufferedCipher cipher = CipherUtilities.GetCipher(ALGORITHM);
            ParametersWithIV parameters = GetParametersWithIV(sessionKey, ivBytes);
            cipher.Init(false, parameters);
            return cipher.DoFinal(encryptedBytes, ivBytes.Length, validLength - IV_SIZE);
        }

        /// <summary>
        /// Wraps the raw key as an AES key parameter and pairs it with the IV for cipher.Init.
        /// </summary>
        private static ParametersWithIV GetParametersWithIV(Byte[] sessionKey, Byte[] iv)
        {
            return new ParametersWithIV(ParameterUtilities.CreateKeyParameter(ALGORITHM_NAME, sessionKey), iv);
        }
    }
}
