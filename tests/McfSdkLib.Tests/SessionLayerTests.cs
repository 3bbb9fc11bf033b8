/*
 * Exercises the session layer in-process. Pairs of loopback TCP sockets carry the authentication
 * handshake, delimited protobuf ContinuityPackets and low-delay sends. Encryption, JSON packets,
 * the ring buffer, connection state and network policy are checked directly, without sockets.
 * Socket tests get both ends from SocketPairAsync, start the accept side's task before awaiting
 * the connect side so the two handshake halves run together, and close the connecting end when
 * done. Each test builds its own keys, nonces and contexts, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Google.Protobuf;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.Authentication;
using McfSdkLib.Session.Connections.Authentication.Packet;
using McfSdkLib.Session.Connections.Helpers;
using McfSdkLib.Session.Connections.Sockets;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.Packet;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Support;
using Xunit;

namespace McfSdkLib.Tests
{
    public class SessionLayerTests
    {
        /// <summary>
        /// Returns both ends of one loopback TCP connection. The listener binds port 0 so the OS
        /// picks a free port, and it is stopped once the single connection is accepted, leaving
        /// both clients open.
        /// </summary>
        private static async Task<(TcpClient accepted, TcpClient connected)> SocketPairAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connected = new TcpClient();
            // The connect is started but not awaited before the accept, so both halves of the
            // connection proceed together. The real port is read back from the listener because
            // port 0 was requested.
            Task connect = connected.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient accepted = await listener.AcceptTcpClientAsync();
            await connect;
            listener.Stop();
            return (accepted, connected);
        }

        [Fact]
        public async Task HandshakeAgreesOnEncryptionNonceAndUdpPorts()
        {
            var (accepted, connected) = await SocketPairAsync();
            byte[] sessionKey = CryptographyHelper.CreateSessionKey();
            byte[] nonce = CryptographyHelper.CreateIvBytes();
            // Requests CBCSameIV and offers UDP port 6001. The assertions below expect both sides
            // to settle on CTRDiffIV instead, and each side to report the other's UDP port as
            // PeerUdpPort.
            var authData = new AuthenticationData((int)DataType.Message, 6001, (int)TrafficType.MaxThroughput, (int)EncryptionType.CBCSameIV, (int)NetworkTopology.OneOne);

            // The accept side offers UDP port 5001 and is started without being awaited, so it
            // runs while the connect side's handshake proceeds on the same connection.
            Task<AuthenticationResult> acceptSide = AuthenticationHelper.AuthenticateAcceptSocket(accepted, sessionKey, 5001);
            AuthenticationResult connectResult = await AuthenticationHelper.AuthenticateConnectSocketAsync(connected, sessionKey, nonce, authData);
            AuthenticationResult acceptResult = await acceptSide;

            Assert.Equal(ErrorCode.Success, connectResult.ErrorCode);
            Assert.Equal(ErrorCode.Success, acceptResult.ErrorCode);
            Assert.Equal(5001, connectResult.PeerUdpPort);
            Assert.Equal(6001, acceptResult.PeerUdpPort);
            // Both sides end up holding the nonce the connecting side supplied.
            Assert.Equal(nonce, connectResult.NonceB);
            Assert.Equal(nonce, acceptResult.NonceB);
            Assert.Equal(EncryptionType.CTRDiffIV, connectResult.EncryptionType);
            Assert.Equal(EncryptionType.CTRDiffIV, acceptResult.EncryptionType);
            Assert.Equal(TrafficType.MaxThroughput, acceptResult.TrafficType);
        }

        [Fact]
        public async Task HandshakeWithAnotherSessionKeyFails()
        {
            var (accepted, connected) = await SocketPairAsync();
            var authData = new AuthenticationData((int)DataType.Message, 6002, (int)TrafficType.LowDelay, 0, 0);

            // Each side draws its own fresh session key, so the keys differ and both sides must
            // report SessionAuthenticationError.
            Task<AuthenticationResult> acceptSide = AuthenticationHelper.AuthenticateAcceptSocket(accepted, CryptographyHelper.CreateSessionKey(), 5002);
            AuthenticationResult connectResult = await AuthenticationHelper.AuthenticateConnectSocketAsync(
                connected, CryptographyHelper.CreateSessionKey(), CryptographyHelper.CreateIvBytes(), authData);
            connected.Close();

            Assert.Equal(ErrorCode.SessionAuthenticationError, connectResult.ErrorCode);
            Assert.Equal(ErrorCode.SessionAuthenticationError, (await acceptSide).ErrorCode);
        }

        /// <summary>
        /// Runs once each for encryption type values 0 and 1. The text is longer than one 16-byte
        /// AES block, and decrypting with another fresh key must not give it back.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void SessionKeyEncryptionRoundTrips(int encryptionTypeValue)
        {
            var encryptionType = (EncryptionType)encryptionTypeValue;
            byte[] sessionKey = CryptographyHelper.CreateSessionKey();
            byte[] nonce = CryptographyHelper.CreateIvBytes();
            byte[] plain = Encoding.UTF8.GetBytes("a message that spans more than one AES block");

            byte[] encrypted = Cryptography.SessionKeyEncrypt(plain, sessionKey, nonce, encryptionType);

            Assert.NotEqual(plain, encrypted);
            Assert.Equal(plain, Cryptography.SessionKeyDecrypt(encrypted, sessionKey, nonce, encryptionType));
            Assert.NotEqual(plain, Cryptography.SessionKeyDecrypt(encrypted, CryptographyHelper.CreateSessionKey(), nonce, encryptionType));
        }

        [Fact]
        public void JsonPacketRoundTrips()
        {
            byte[] sessionKey = CryptographyHelper.CreateSessionKey();
            byte[] nonce = CryptographyHelper.CreateIvBytes();
            // The key names and values are arbitrary. The round trip is compared as serialized
            // JSON text, so key order and value types must survive it.
            var json = new JsonObject { ["BM"] = "11:22:33:44:55:66", ["TP"] = 4242 };

            // ToBytes and TryParse must be given the same key, nonce and encryption type.
            byte[] bytes = JsonPacket.ToBytes(json, sessionKey, nonce, EncryptionType.CTRDiffIV);

            Assert.True(JsonPacket.TryParse(bytes, sessionKey, nonce, EncryptionType.CTRDiffIV, out JsonObject parsed));
            Assert.Equal(json.ToJsonString(), parsed.ToJsonString());
        }

        [Fact]
        public async Task ContinuityPacketCrossesAStreamUntilItCloses()
        {
            var (accepted, connected) = await SocketPairAsync();
            // Id 7 and payload "hello" are arbitrary. WriteDelimitedTo prefixes the message with
            // its varint length, which the parse on the other end reads first.
            var packet = new ContinuityPacket { Id = 7, Type = (int)PacketType.Message, Payload = ByteString.CopyFromUtf8("hello") };

            packet.WriteDelimitedTo(connected.GetStream());
            // Reads one length-delimited packet. After the sender closes, a second call meets end
            // of stream and returns null instead of a packet.
            ContinuityPacket received = ConnectionHelper.TryParseContinuityPacket(accepted.GetStream());
            connected.Close();

            Assert.Equal(packet, received);
            Assert.Null(ConnectionHelper.TryParseContinuityPacket(accepted.GetStream()));
        }

        [Fact]
        public async Task CommandsSentDuringALargeMessageFollowItWhole()
        {
            var (accepted, connected) = await SocketPairAsync();
            // A 64 KiB receive buffer on the reading end is far below the 16 MiB message, so the
            // sender's buffers fill while nothing is being read.
            accepted.ReceiveBufferSize = 1 << 16;
            // The SessionContext is built with null. The connected end is attached by
            // SetSocketProperties, and the nonce field is set directly before any send.
            var socket = new LowDelayConnectionSocket(new SessionContext(null));
            socket.SetSocketProperties(connected);
            byte[] sessionKey = CryptographyHelper.CreateSessionKey();
            socket.nonce = CryptographyHelper.CreateIvBytes();

            // Sends 16 << 20 = 16,777,216 zero bytes, unencrypted, with id 1 and an empty
            // callback. The send cannot finish until the reader drains the accepted end.
            socket.SendMessage(new byte[16 << 20], e => { }, sessionKey, 1, EncryptOption.EncryptDisabled);
            await Task.Delay(200); // the message fills the socket's buffers
            // The ten streaming commands are issued while the large message is still being
            // written, and each must be accepted (true).
            for (int i = 0; i < 10; i++)
            {
                Assert.True(socket.SendStreamingCommand(new ServerInfoRequestPacket(), sessionKey));
            }

            // A 5 second receive timeout makes a missing packet fail the test instead of blocking
            // it.
            accepted.ReceiveTimeout = 5000;
            var packets = new List<ContinuityPacket>();
            // Eleven packets are read. The first must carry the full 16,777,216-byte payload and
            // the other ten must be streaming commands, so no command was interleaved into the
            // message bytes.
            for (int i = 0; i < 11; i++)
            {
                packets.Add(ContinuityPacket.Parser.ParseDelimitedFrom(accepted.GetStream()));
            }
            Assert.Equal(16 << 20, packets[0].Payload.Length);
            Assert.All(packets.GetRange(1, 10), p => Assert.Equal((int)PacketType.Streaming, p.Type));
            connected.Close();
        }

        [Fact]
        public async Task FileToAnUnreachablePeerEndsWithAnError()
        {
            var (accepted, connected) = await SocketPairAsync();
            var sessionContext = new SessionContext(null);
            var lowDelay = new LowDelayConnectionSocket(sessionContext);
            lowDelay.SetSocketProperties(connected);
            // Binds a free port and stops listening at once, which yields an endpoint that nothing
            // accepts connections on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = (IPEndPoint)listener.LocalEndpoint;
            listener.Stop(); // nothing listens on its port any more
            var context = new ConnectionContext(sessionContext, Models.Device.GetTestDevice("123456", "12:34:56:78:9A:BC"))
                { EndPoint = closed, SessionKey = CryptographyHelper.CreateSessionKey() };
            var messages = new MessageManager(context, sessionContext);
            var sent = new TaskCompletionSource<MessageSentEventArgs>();

            // Sends a file with a one-byte payload and an empty stream. The callback completes the
            // TaskCompletionSource, and TrySetResult ignores any later call.
            int id = messages.SendFile(new byte[] { 1 }, new MemoryStream(), e => sent.TrySetResult(e), lowDelay).MessageId;

            // Fails if no callback arrives within 5 seconds, rather than waiting forever.
            Assert.Same(sent.Task, await Task.WhenAny(sent.Task, Task.Delay(5000)));
            MessageSentEventArgs result = await sent.Task;
            Assert.Equal(id, result.Id);
            Assert.NotEqual(ErrorCode.Success, result.Error);
            // After the failed send, no cancellation token may be left behind in
            // MessageCancellationTokens.
            Assert.Empty(messages.MessageCancellationTokens);
            connected.Close();
        }

        [Fact]
        public void RingBufferTimesOutWhenFullOrEmpty()
        {
            // With capacity 1, reading from the empty ring and writing to the full ring both give
            // null once the acquire given 10 as its timeout runs out.
            var ring = new RingBuffer<ContinuityPacket>(1);

            Assert.Null(ring.AcquireReadBuffer(10));
            // The write slot is taken by reference, so setting Id changes the element stored in
            // the ring. ReleaseWriteBuffer then makes that element readable.
            ref ContinuityPacket slot = ref ring.AcquireWriteBuffer(10);
            slot.Id = 3;
            ring.ReleaseWriteBuffer();
            Assert.Null(ring.AcquireWriteBuffer(10));
            Assert.Equal(3, ring.AcquireReadBuffer(10).Id);
            // Releasing the read slot frees the only slot, so a write can be acquired again.
            ring.ReleaseReadBuffer();
            Assert.NotNull(ring.AcquireWriteBuffer(10));
        }

        [Fact]
        public void ConnectionStateRefusesInvalidTransitions()
        {
            // Records each (old, new) pair the callbacks report, which the final assertion
            // compares.
            var transitions = new List<(PeerState, PeerState)>();
            var state = new ConnectionState();

            // A fresh state is Disconnected, as the first recorded pair shows. Moving from it to
            // Connected or to Disconnected throws. With idempotent: true, the repeated move to
            // Disconnected returns false instead of throwing.
            Assert.Throws<InvalidStateTransitionExeption>(() => state.GoToConnected((o, n) => transitions.Add((o, n))));
            Assert.Throws<InvalidStateTransitionExeption>(() => state.GoToDisconnected((o, n) => transitions.Add((o, n))));
            Assert.False(state.GoToDisconnected((o, n) => transitions.Add((o, n)), idempotent: true));
            Assert.Throws<NotConnectedStateException>(() => state.EnsureIsConnected());

            Assert.True(state.GoToConnecting((o, n) => transitions.Add((o, n))));
            Assert.True(state.GoToConnected((o, n) => transitions.Add((o, n))));
            // From Connected, a direct move to Disconnected is refused as well.
            Assert.Throws<InvalidStateTransitionExeption>(() => state.GoToDisconnected((o, n) => transitions.Add((o, n))));

            // Exactly two pairs were recorded, so refused and idempotent calls never ran the
            // callback.
            Assert.Equal(new[] { (PeerState.Disconnected, PeerState.Connecting), (PeerState.Connecting, PeerState.Connected) }, transitions);
        }

        [Fact]
        public void NetworkPolicyChecksInterfacesAndTopology()
        {
            // A default policy passes the Wi-Fi check. An Invalid desired interface, or a desired
            // Ap absent from a list holding only P2P, gives SessionWifiInterfaceInvalidError.
            Assert.Equal(ErrorCode.Success, new ContinuityNetworkPolicy().CheckDesiredWifiInterface());
            Assert.Equal(ErrorCode.Success, new ContinuityNetworkPolicy(availableWifiInterfaceList: new List<WifiNetworkInterface> { WifiNetworkInterface.P2P }).CheckDesiredWifiInterface());
            Assert.Equal(ErrorCode.SessionWifiInterfaceInvalidError, new ContinuityNetworkPolicy(desiredConnectedWifiInterface: WifiNetworkInterface.Invalid).CheckDesiredWifiInterface());
            Assert.Equal(ErrorCode.SessionWifiInterfaceInvalidError,
                new ContinuityNetworkPolicy(availableWifiInterfaceList: new List<WifiNetworkInterface> { WifiNetworkInterface.P2P }, desiredConnectedWifiInterface: WifiNetworkInterface.Ap).CheckDesiredWifiInterface());
            // No core version is known here, so the hotspot interface asks for a newer core.
            Assert.Equal(ErrorCode.ShouldUpdateCore, new ContinuityNetworkPolicy(availableWifiInterfaceList: new List<WifiNetworkInterface> { WifiNetworkInterface.HotspotAp }).CheckDesiredWifiInterface());

            // A Star policy accepts a Star peer and refuses OneOne with
            // SessionUnableToConnectWithMultipleDevicesError. A default policy meeting Star gives
            // SessionTopologyMismatchError.
            var star = new ContinuityNetworkPolicy(topology: NetworkTopology.Star);
            Assert.Equal(ErrorCode.Success, star.CheckNetworkTopology(NetworkTopology.Star));
            Assert.Equal(ErrorCode.SessionUnableToConnectWithMultipleDevicesError, star.CheckNetworkTopology(NetworkTopology.OneOne));
            Assert.Equal(ErrorCode.SessionTopologyMismatchError, new ContinuityNetworkPolicy().CheckNetworkTopology(NetworkTopology.Star));
        }
    }
}
