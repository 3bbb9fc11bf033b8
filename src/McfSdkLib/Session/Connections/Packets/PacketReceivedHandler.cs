/*
 * Dispatches ContinuityPackets received on a session connection by their PacketType. Peer-list
 * commands go to the session's IPeerListUpdate, and messages and file transfer requests go to
 * MessageManager. Streaming packets are parsed into typed StreamingPacket objects and published
 * through the StreamingPacketReceived event. Payloads are decrypted with the connection's session
 * key, the given receive nonce and the encryption type, and only for the packet types that carry
 * encrypted data. Unknown packet or RTP command types are logged and dropped.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.Packet;
using McfSdkLib.Session.Packet.PeerList;
using McfSdkLib.Session.Packet.Streaming;

namespace McfSdkLib.Session.Connections.Packets
{
    internal class PacketReceivedHandler
    {
        private readonly ConnectionContext context;
        private readonly MessageManager messageManager;

        /// <summary>
        /// Resolved through the session context on every access rather than cached, so it always
        /// reflects the PeerListUpdate the session holds at call time.
        /// </summary>
        private IPeerListUpdate peerListUpdate => context.SessionContext.PeerListUpdate;

        internal ConnectionLogger Logger => context.Logger;

        internal event EventHandler<StreamingPacketEventArgs> StreamingPacketReceived;

        internal PacketReceivedHandler(ConnectionContext context, MessageManager messageManager)
        {
            this.context = context;
            this.messageManager = messageManager;
        }

        /// <summary>
        /// The payload is copied once, and the local GetDecryptedData decrypts it only in the
        /// branches that call it. RawMessage is delivered as received, and
        /// CommandPeerListGetRequest uses nothing but the packet Id.
        /// </summary>
        internal void HandleReceivedPacket(TcpClient tcpClient, ContinuityPacket packet, byte[] rcvNonce,
            EncryptionType encryptionType)
        {
            byte[] payload = packet.Payload.ToArray();

            byte[] GetDecryptedData()
            {
                return Cryptography.SessionKeyDecrypt(payload, context.SessionKey, rcvNonce, encryptionType);
            }

            switch ((PacketType) packet.Type)
            {
                case PacketType.CommandPeerListUpdateRequest:
                    OnCommandListUpdateRequest(packet.Id, GetDecryptedData());
                    break;

                case PacketType.CommandPeerListUpdateResponse:
                    OnCommandListUpdateResponse(packet.Id, GetDecryptedData());
                    break;

                case PacketType.CommandPeerListGetRequest:
                    OnCommandPeerListGetRequest(packet.Id);
                    break;

                case PacketType.Message:
                    OnMessageReceived(GetDecryptedData());
                    break;

                // RawMessage skips decryption and feeds the bytes as received into the same
                // message path as Message.
                case PacketType.RawMessage:
                    OnMessageReceived(payload);
                    break;

                case PacketType.FileTransferRequest:
                    OnFileTransferRequestReceived(packet.Id, GetDecryptedData(), tcpClient, rcvNonce, encryptionType);
                    break;

                case PacketType.Streaming:
                    OnStreamingPacketReceived(GetDecryptedData());
                    break;

                default:
                    Logger.LogError($"Unexpected packet type {packet.Type} received");
                    break;
            }
        }

        /// <summary>
        /// The command type is read from the decrypted payload first and decides which packet class
        /// parses it; ServerInfoRequest and ClientInfoRequest are created empty without reading the
        /// payload. The event fires only when a packet was built, so an unknown command is logged
        /// and goes no further.
        /// </summary>
        private void OnStreamingPacketReceived(byte[] payload)
        {
            StreamingPacket streamingPacket = null;
            RtpCommandType command = StreamingPacket.GetCommandType(payload);

            Logger.LogWarn($"RTP Command Received; Type: {command}");

            switch (command)
            {
                case RtpCommandType.StreamInfo:
                    streamingPacket = StreamInfoPacket.FromBytes(payload);
                    break;

                case RtpCommandType.Decline:
                    streamingPacket = DeclinePacket.FromBytes(payload);
                    break;

                case RtpCommandType.ServerStatus:
                    streamingPacket = ServerStatusPacket.FromBytes(payload);
                    break;

                case RtpCommandType.ServerInfoRequest:
                    streamingPacket = new ServerInfoRequestPacket();
                    break;

                case RtpCommandType.ServerInfoResponse:
                    streamingPacket = ServerInfoResponsePacket.FromBytes(payload);
                    break;

                case RtpCommandType.ClientInfoRequest:
                    streamingPacket = new ClientInfoRequestPacket();
                    break;

                case RtpCommandType.ClientInfoResponse:
                    streamingPacket = ClientInfoResponsePacket.FromBytes(payload);
                    break;

                case RtpCommandType.MultiStreamInfo:
                    streamingPacket = MultiStreamInfoPacket.FromBytes(payload);
                    break;

                case RtpCommandType.UrlStreamInfo:
                    streamingPacket = UrlStreamInfoPacket.FromBytes(payload);
                    break;

                default:
                    Logger.LogError($"Unexpected RTP command type {command} received.");
                    break;
            }

            if (streamingPacket != null)
            {
                StreamingPacketReceived?.Invoke(this, new StreamingPacketEventArgs(streamingPacket));
            }
        }

        private void OnCommandPeerListGetRequest(int id)
        {
            peerListUpdate.SendGetResponse(id, context.DeviceId);
        }

        /// <summary>
        /// Records the request, answers with a response under the same Id, and only then connects
        /// guest peers. The flag passed to ConnectGuestPeers is true when StartConnections has at
        /// least one entry, so a count of 0 gives false.
        /// </summary>
        private void OnCommandListUpdateRequest(int id, byte[] data)
        {
            UpdateRequestPacket packet = UpdateRequestPacket.FromBytes(data);
            peerListUpdate.ReceiveRequest(packet.PeerInformations, packet.StartConnections, id);
            peerListUpdate.SendUpdatePeerListResponse(id, context.DeviceId);
            peerListUpdate.ConnectGuestPeers(packet.PeerInformations,
                !packet.StartConnections.Count().Equals(0));
        }

        private void OnCommandListUpdateResponse(int id, byte[] data)
        {
            UpdateResponsePacket packet = UpdateResponsePacket.FromBytes(data);
            peerListUpdate.ReceiveResponse(packet.ReturnValue, id);
        }

        /// <summary>
        /// Both Message and RawMessage end up here and are raised to MessageManager as a message
        /// with IsMessage set.
        /// </summary>
        private void OnMessageReceived(byte[] data)
        {
            messageManager.OnMessageReceived(new Session.IO.MessageReceivedEventArgs
                {IsMessage = true, Payload = data});
        }

        private void OnFileTransferRequestReceived(int id, byte[] fileInfo, TcpClient tcpClient, byte[] rcvNonce,
            EncryptionType encryptionType)
        {
            messageManager.OnFileRequestPacketReceived(id, fileInfo, tcpClient, rcvNonce, encryptionType);
        }
    }

    /// <summary>
    /// Carries one parsed StreamingPacket to StreamingPacketReceived subscribers; this handler
    /// raises it only with a non-null packet.
    /// </summary>
    internal class StreamingPacketEventArgs : EventArgs
    {
        internal StreamingPacketEventArgs(StreamingPacket streamingPacket)
        {
            StreamingPacket = streamingPacket;
        }

        internal StreamingPacket StreamingPacket { get; }
    }
}
