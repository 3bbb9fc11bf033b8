/*
 * Carries a single boolean result in a one-key JSON object, written through JsonPacket with the
 * session values and read back with the data-only TryParse overload.
 */
using System.Text.Json.Nodes;
using McfSdkLib.Extensions;
using McfSdkLib.Session.Encryptions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class UpdateResponsePacket
    {
        private const string RETURN_VALUE_KEY = "RT";
        
        public bool ReturnValue { get; set; }

        internal static UpdateResponsePacket FromBytes(byte[] data)
        {
            var responsePacket = new UpdateResponsePacket();

            // A failed parse leaves ReturnValue at false, the same as a negative answer.
            if (JsonPacket.TryParse(data, out var parsedPacket))
            {
                // A missing key yields null and the call throws; a non-boolean value also makes
                // GetValue<bool> throw.
                responsePacket.ReturnValue = parsedPacket[RETURN_VALUE_KEY].GetValue<bool>();
            }

            return responsePacket;
        }

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
        {
            var root = new JsonObject
            {
                [RETURN_VALUE_KEY] = JsonValue.Create(ReturnValue)
            };
        
            return JsonPacket.ToBytes(
                root,
                sessionKey,
                nonce,
                encryptionType);
        }
    }
}
