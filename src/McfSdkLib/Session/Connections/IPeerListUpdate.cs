/*
 * Declares the peer list exchange of the host and its guests. It covers handling update requests
 * and responses matched by sequence number, sending get and update responses, connecting to the
 * listed guest peers, and tracking device ids in the session key map and in the list of guests
 * still connecting.
 */
using System.Threading.Tasks;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Packet.PeerList;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// Peer list exchange of the star topology (host and guests).
    /// </summary>
    internal interface IPeerListUpdate
    {
        void ReceiveRequest(PeerInformation[] peerInformations, StartConnection[] startConnections, int sequence);
        Task ConnectGuestPeers(PeerInformation[] peerInformations, bool startConnection);
        void ReceiveResponse(bool response, int sequence);
        Task SendUpdateRequestAsync(bool shouldAddStartConnection = true);
        ErrorCode SendGetResponse(int sequenceNumber, string deviceId);
        ErrorCode SendUpdatePeerListResponse(int sequenceNumber, string deviceId);
        void AddDeviceForSessionKeyMap(string deviceId);
        void RemoveDeviceForSessionKeyMap(string deviceId);
        bool GuestPeerConnectingListCheck(string deviceId);
    }
}
