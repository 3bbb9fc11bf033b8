/*
 * Converts JSON objects to and from byte payloads for sessions. The encrypted TryParse overloads
 * decrypt first, with the session-key or the authentication scheme, and then hand the result to
 * the plain TryParse. The ToBytes overloads serialize the object as UTF-8 text and encrypt it with
 * the matching scheme.
 */
using McfSdkLib.Logging;
using McfSdkLib.Session.Encryptions;
using System.Text;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet {
    internal class JsonPacket {
        internal static bool TryParse(byte[] data, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, out JsonObject jsonObj)
            => TryParse(Cryptography.SessionKeyDecrypt(data, sessionKey, nonce, encryptionType), out jsonObj);
        internal static bool TryParse(byte[] data, byte[] sessionKey, out JsonObject jsonObj)
            => TryParse(Cryptography.AuthenticationDecrypt(data, sessionKey), out jsonObj);
        internal static byte[] ToBytes(JsonObject json, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
          => Cryptography.SessionKeyEncrypt(Encoding.UTF8.GetBytes(json.ToString()), sessionKey, nonce, encryptionType);
        internal static byte[] ToBytes(JsonObject json, byte[] sessionKey, byte[] nonce)
          => Cryptography.AuthenticationEncrypt(Encoding.UTF8.GetBytes(json.ToString()), sessionKey, nonce);
        internal static bool TryParse(byte[] decrypted, out JsonObject jsonObj) {
            // A null input gives false without logging, unlike a parse failure.
            if(decrypted == null) {
                jsonObj = null;
                return false;
            }
            var jsonString = Encoding.UTF8.GetString(decrypted);
            // A JSON literal null yields null here. Malformed text makes Parse throw, and a
            // non-object root makes AsObject throw, so neither returns false.
            jsonObj = JsonNode.Parse(jsonString)?.AsObject();
            if(jsonObj == null) {
                Logger.LogError("Error trying to parse JSON");
                Logger.LogInfo($"JSON which caused error: {jsonString}");
                return false;
            }
            return true;
        }
    }
}
