/*
 * Builds and reads the first authentication message, which holds only a nonce in hex under the NE
 * key. ToBytes records the nonce it is given as GenNonce. FromBytes stores the received hex as
 * RcvNonce, which AuthAckPacket later copies.
 */
using McfSdkLib.Extensions;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.Packet;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Connections.Authentication.Packet
{
    internal class AuthInitPacket
    {
        private const string NONCE_KEY = "NE";

        internal string RcvNonce { get; set; }
        internal byte[] GenNonce { get; set; }

        internal static AuthInitPacket FromBytes(byte[] data, byte[] sessionKey)
        {
            AuthInitPacket packet = new();

            // If parsing fails, RcvNonce stays null.
            if (JsonPacket.TryParse(data, sessionKey, out JsonObject json))
            {
                packet.RcvNonce = json.GetString(NONCE_KEY);
            }

            return packet;
        }

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce)
        {
            GenNonce = nonce;

            JsonObject json = new()
            {
                { NONCE_KEY, ByteArrayHelper.ToHexString(GenNonce) }
            };

            return JsonPacket.ToBytes(json, sessionKey, GenNonce);
        }
    }
}
