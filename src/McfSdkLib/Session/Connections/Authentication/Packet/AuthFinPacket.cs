/*
 * Builds and reads the final authentication message. The message carries only a hash string and
 * the local AuthenticationData, and the caller must set HashNonce before calling ToBytes.
 */
using McfSdkLib.Extensions;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.Packet;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Connections.Authentication.Packet
{
    internal class AuthFinPacket
    {
        private const string HASH_NONCE_KEY = "HNE";

        internal AuthFinPacket()
        {
            AuthData = new AuthenticationData();
        }

        internal string? HashNonce { get; set; }
        internal byte[] GenNonce { get; set; }
        internal AuthenticationData AuthData { get; set; }

        internal static AuthFinPacket FromBytes(byte[] data, byte[] sessionKey)
        {
            AuthFinPacket packet = new();

            // If parsing fails, HashNonce stays null and AuthData keeps its default values.
            if (JsonPacket.TryParse(data, sessionKey, out JsonObject json))
            {
                packet.HashNonce = json.GetString(HASH_NONCE_KEY);

                packet.AuthData = AuthenticationData.FromJson(json);
            }

            return packet;
        }

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce)
        {
            // The nonce is stored and handed to JsonPacket, but unlike in the other packets it is
            // not written into the JSON.
            GenNonce = nonce;

            JsonObject json = new()
            {
                { HASH_NONCE_KEY, HashNonce }
            };

            AuthData.ToJson(ref json);

            return JsonPacket.ToBytes(json, sessionKey, GenNonce);
        }
    }
}
