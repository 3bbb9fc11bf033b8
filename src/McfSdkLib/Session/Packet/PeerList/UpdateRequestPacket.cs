/*
 * Carries an updated peer list together with start-connection entries in one JSON object, each
 * under its own list key. ToBytes passes that object to JsonPacket with the session key, nonce and
 * encryption type, while FromBytes calls the TryParse overload that takes only the data.
 */
using System.Linq;
using System.Text.Json.Nodes;
using McfSdkLib.Logging;
using McfSdkLib.Session.Encryptions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class UpdateRequestPacket
    {
        public PeerInformation[] PeerInformations { get; set; } = null!;
        public StartConnection[] StartConnections { get; set; } = null!;

        internal static UpdateRequestPacket FromBytes(byte[] data)
        {
            var requestPacket = new UpdateRequestPacket();

            // On a failed parse both arrays stay null.
            if (JsonPacket.TryParse(data, out var parsedPacket))
            {
                requestPacket.PeerInformations = PeerInformationList.FromJson(parsedPacket);
                requestPacket.StartConnections = StartConnectionList.FromJson(parsedPacket);
            }

            return requestPacket;
        }

        internal byte[] ToBytes(byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
        {
            var root = new JsonObject();
            // Both arrays must be set before ToBytes, since a null one throws inside the list
            // ToJson.
            root[PeerInformationList.Key] = PeerInformationList.ToJson(PeerInformations);
            root[StartConnectionList.Key] = StartConnectionList.ToJson(StartConnections);

            Logger.LogInfo("Peers: " + string.Join(", ", PeerInformations.Select(peer => peer.DeviceName).ToArray()));
            // Logs only whether any start-connection entry exists, not the addresses themselves.
            Logger.LogInfo($"StartConnection: {StartConnections.Any()}");
            
            return JsonPacket.ToBytes(
                root,
                sessionKey,
                nonce,
                encryptionType);
        }
    }
}
