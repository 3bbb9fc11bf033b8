/*
 * Builds and reads the acknowledgement step of the authentication exchange. An ack created from a
 * received AuthInitPacket keeps the peer's nonce. ToBytes then sends a fresh local nonce, a hash
 * of the peer's nonce and the local AuthenticationData, all encoded by JsonPacket with the session
 * key. FromBytes reads the same parts back into a packet.
 */
using McfSdkLib.Extensions;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.Packet;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Connections.Authentication.Packet
{
    /// <summary>
    /// Packet for authentication acknowledgement.
    /// It carries the information about the data sent by the receiver.
    /// </summary>
    internal class AuthAckPacket
    {
        private const string NONCE_KEY = "NE";
        private const string HASH_NONCE_KEY = "HNE";

        internal AuthAckPacket()
        {
            AuthData = new AuthenticationData();
        }

        internal AuthAckPacket(AuthInitPacket initPacket) : this()
        {
            // RcvNonce is the hex nonce that the init packet read from the peer; it is hashed
            // later in ToBytes.
            RcvNonce = initPacket.RcvNonce;
            GenNonce = initPacket.GenNonce;
        }       

        internal string RcvNonce { get; set; }
        internal string? HashNonce { get; set; }
        internal byte[] GenNonce { get; set; }
        internal byte[] GenHashNonce { get; set; }
        internal AuthenticationData AuthData { get; set; }

        internal static AuthAckPacket FromBytes(byte[] data, byte[] sessionKey)
        {
            AuthAckPacket packet = new();

            // If parsing fails, the packet comes back with its defaults: null nonces and an
            // AuthenticationData from its parameterless constructor.
            if (JsonPacket.TryParse(data, sessionKey, out JsonObject json))
            {
                packet.RcvNonce = json.GetString(NONCE_KEY);
                packet.HashNonce = json.GetString(HASH_NONCE_KEY);

                packet.AuthData = AuthenticationData.FromJson(json);
            }

            return packet;
        }

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce)
        {
            GenNonce = nonce;

            // RcvNonce must already hold a hex string at this point; it is decoded to bytes before
            // hashing.
            GenHashNonce = CryptographyHelper.CreateHash(ByteArrayHelper.FromHexString(RcvNonce));

            JsonObject json = new()
            {
                { NONCE_KEY, ByteArrayHelper.ToHexString(GenNonce) },
                { HASH_NONCE_KEY, ByteArrayHelper.ToHexString(GenHashNonce) }
            };

            // The authentication fields are added to the same JSON object, after the two nonce
            // keys.
            AuthData.ToJson(ref json);

            return JsonPacket.ToBytes(json, sessionKey, GenNonce);
        }
    }
}
