/*
 * Static entry point for session and authentication encryption that validates arguments, picks a
 * cipher and turns any thrown exception into a logged null result. Session calls choose either CBC
 * with a caller-supplied nonce or counter mode, depending on the EncryptionType. Authentication
 * calls always use CBC and carry the IV as a 16-byte prefix, which AuthenticationEncrypt writes
 * through Join and AuthenticationDecrypt splits off again. Callers must treat null as failure,
 * whether the cause was invalid input or an error.
 */
using System;
using McfSdkLib.Logging;

namespace McfSdkLib.Session.Encryptions
{
    internal class Cryptography
    {
        private const Int32 IV_SIZE = 16;

        /// <summary>
        /// Returns null for null input, a null or empty key, or an undefined EncryptionType. In CBC
        /// mode the output carries no IV, so the decrypting side must be given the same nonce.
        /// </summary>
        internal static Byte[] SessionKeyEncrypt(Byte[] plainBytes, Byte[] sessionKey, Byte[] nonce, EncryptionType encryptionType)
        {
            if (!IsValid(plainBytes, sessionKey, encryptionType))
            {
                return null;
            }
            try
            {
                ICryptography cryptography = CreateCryptography(encryptionType, nonce);
                return cryptography.Encrypt(plainBytes, sessionKey);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            return null;
        }

        /// <summary>
        /// Validation here covers only the buffer and the key; the type is resolved by
        /// CreateCryptography, where any value other than CBCSameIV selects counter mode.
        /// </summary>
        internal static Byte[] SessionKeyDecrypt(Byte[] encryptedBytes, Byte[] sessionKey, Byte[] nonce, EncryptionType encryptionType)
        {
            if (!IsValid(encryptedBytes, sessionKey))
            {
                return null;
            }
            try
            {
                ICryptography cryptography = CreateCryptography(encryptionType, nonce);
                return cryptography.Decrypt(encryptedBytes, sessionKey);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            return null;
        }

        /// <summary>
        /// The given IV is both the CBC IV and the 16-byte prefix of the result, so 20 plain bytes
        /// yield 16 + 32 = 48 bytes. A null IV makes the cipher return null, which is passed on.
        /// </summary>
        internal static Byte[] AuthenticationEncrypt(Byte[] plainBytes, Byte[] sessionKey, Byte[] iv)
        {
            if (!IsValid(plainBytes, sessionKey))
            {
                return null;
            }
            try
            {
                ICryptography cryptography = new BlockChainingCryptography(iv);
                Byte[] encryptedBytes = cryptography.Encrypt(plainBytes, sessionKey);
                if (encryptedBytes == null)
                {
                    return null;
                }
                return Join(iv, encryptedBytes);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            return null;
        }

        /// <summary>
        /// Copies both arrays, in order, into a new array of their combined length; neither input
        /// may be null.
        /// </summary>
        internal static Byte[] Join(Byte[] iv, Byte[] encryptedTextBytes)
        {
            Byte[] completeMessage = new Byte[iv.Length + encryptedTextBytes.Length];
            Buffer.BlockCopy(iv, 0, completeMessage, 0, iv.Length);
            Buffer.BlockCopy(encryptedTextBytes, 0, completeMessage, iv.Length, encryptedTextBytes.Length);
            return completeMessage;
        }

        /// <summary>
        /// Reverses AuthenticationEncrypt: the first 16 bytes become the IV and the rest is
        /// CBC-decrypted, so a 48-byte message leaves 32 bytes of ciphertext to unpad. Input
        /// shorter than 16 bytes throws in the copy and ends as null.
        /// </summary>
        internal static Byte[] AuthenticationDecrypt(Byte[] encryptedBytes, Byte[] sessionKey)
        {
            if (!IsValid(encryptedBytes, sessionKey))
            {
                return null;
            }
            try
            {
                Byte[] ivBytes = new Byte[IV_SIZE];
                Array.Copy(encryptedBytes, ivBytes, ivBytes.Length);

                Byte[] encryptedTextBytes = new Byte[encryptedBytes.Length - ivBytes.Length];
                Buffer.BlockCopy(encryptedBytes, ivBytes.Length, encryptedTextBytes, 0, encryptedTextBytes.Length);

                ICryptography cryptography = new BlockChainingCryptography(ivBytes);
                return cryptography.Decrypt(encryptedTextBytes, sessionKey);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            return null;
        }

        /// <summary>
        /// Checks the data buffer for null, then hands the key and type checks to the other
        /// overload; the CBCSameIV default means callers without a type always pass the enum check.
        /// </summary>
        private static Boolean IsValid(Byte[] plainBytes, Byte[] sessionKey, EncryptionType encryptionType = EncryptionType.CBCSameIV)
        {
            if (plainBytes == null)
            {
                Logger.LogDebug("Invalid plainBytes");
                return false;
            }
            if (!IsValid(sessionKey, encryptionType))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// CBCSameIV yields a BlockChainingCryptography bound to the nonce; every other value
        /// yields a CounterCryptography, which ignores the nonce and creates its own IV.
        /// </summary>
        internal static ICryptography CreateCryptography(EncryptionType encryptionType, Byte[] nonce)
        {
            Logger.LogDebug($"Create {encryptionType} cryptography.");
            return encryptionType.Equals(EncryptionType.CBCSameIV) ? (ICryptography)new BlockChainingCryptography(nonce) : new CounterCryptography();
        }

        /// <summary>
        /// Any non-empty key passes here whatever its length, and a key of a size AES does not
        /// accept only fails later, when the cipher throws. Enum.IsDefined rejects integers cast to
        /// EncryptionType that name no member.
        /// </summary>
        internal static Boolean IsValid(Byte[] sessionKey, EncryptionType encryptionType)
        {
            if (sessionKey == null || sessionKey.Length == 0)
            {
                Logger.LogDebug("Invalid sessionKey");
                return false;
            }
            if (!Enum.IsDefined(typeof(EncryptionType), encryptionType))
            {
                Logger.LogDebug("Invalid encryptionType");
                return false;
            }
            return true;
        }
    }
}
