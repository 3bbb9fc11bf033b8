/*
 * Builds and reads the reply that carries the current peer list. ToBytes puts the peers in a JSON
 * object under the peer-list key and passes it with the session key, nonce and encryption type to
 * JsonPacket; FromBytes reverses this with the same three values.
 */
using System.Linq;
using System.Text.Json.Nodes;
using McfSdkLib.Logging;
using McfSdkLib.Session.Encryptions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class GetResponsePacket
    {
        internal PeerInformation[] PeerInformations { get; set; } = null!;

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
        {
            var root = new JsonObject
            {
                [PeerInformationList.Key] = PeerInformationList.ToJson(PeerInformations)
            };

            // Logs only device names; PeerInformations must be set first or Select throws.
            Logger.LogInfo("Peers: " + string.Join(", ", PeerInformations.Select(peer => peer.DeviceName).ToArray()));
            return JsonPacket.ToBytes(
                root,
                sessionKey,
                nonce,
                encryptionType);
        }

        internal static GetResponsePacket FromBytes(byte[] data, byte[] sessionKey,
            byte[] nonce, EncryptionType encryptionType)
        {
            var responsePacket = new GetResponsePacket();

            // If TryParse fails, PeerInformations stays null, so callers must check it before use.
            if (JsonPacket.TryParse(data, sessionKey, nonce, encryptionType, out var parsedPacket))
            {
                responsePacket.PeerInformations = PeerInformationList.FromJson(parsedPacket);
            }

            return responsePacket;
        }
    }
}
