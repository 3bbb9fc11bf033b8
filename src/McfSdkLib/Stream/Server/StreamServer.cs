/*
 * Drives a native stream server for one joined peer connection and exchanges streaming control
 * packets with that peer over the connection's low-delay channel. Open recreates the native server
 * and subscribes to its status callbacks. These callbacks update currentState and are raised again
 * as StatusChanged, with the peer device looked up by IP. RequestJoin needs a non-Closed state; it
 * binds one session connection, listens for that peer's streaming packets and sends the stream
 * configuration. Close tells the peer the server is closed, detaches from its packets and shuts
 * down the native server.
 */
using McfSdkLib.Common;
using McfSdkLib.Core;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Events;
using McfSdkLib.Session;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.Packets;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Support;
using System;
using System.Linq;
using WrapperCLI;

namespace McfSdkLib.Stream.Server
{
    internal class StreamServer : IStreamServer
    {
        private WrapperCLI.StreamServer streamServer;
        private SessionManager sessionManager;
        private StreamingConfigureOption streamConfiguration;
        private CodecOption codecOption;
        private Connection connection;
        private CommonValidator validator = new CommonValidator(new StreamServerCommonErrors());
        /// <summary>
        /// Port announced to the peer in both StreamInfo and ServerInfo response packets.
        /// </summary>
        private int streamingPort = 8086;
        /// <summary>
        /// Starts as Closed and changes only in OnStatusChanged, from the native server's status
        /// callbacks.
        /// </summary>
        private StreamServerStatus currentState = StreamServerStatus.Closed;

        public event EventHandler<StreamServerStatusChangedEventArgs> StatusChanged;
        public event EventHandler<RequestRejectedEventArgs> RequestRejected;

        internal StreamServer(SessionManager sessionManager) 
        {
            this.sessionManager = sessionManager;
            // Configuration announced to the peer in every StreamInfo packet; it is set only here.
            this.streamConfiguration = new StreamingConfigureOption { AudioCodec = "AAC", AudioSampleRate = "8kHz", VideoCodec = "H264", VideoResolution = "1080p" };
            this.codecOption = new CodecOption { AudioEncoder = "mp4a-latm", VideoEncoder = "OMX.google.h264.encoder" };
        }

        #region ForPublicAPI

        private ErrorCode CheckPreConditions([System.Runtime.CompilerServices.CallerMemberName] string member = "", params object[] parameters)
        {
            return validator.CheckPreConditions(member, ConnectivityManager.Instance.Info, parameters);
        }

        /// <summary>
        /// 스트림 서버를 Open 합니다.
        /// </summary>
        /// <param name="streamVideo">기본값 : true</param>
        /// <param name="streamAudio">기본값 : true</param>
        /// <returns></returns>
        public ErrorCode Open(bool streamVideo = true, bool streamAudio = true)
        {
            Logger.LogWarn($"Public API: Open (Video: {streamVideo} | Audio: {streamAudio}");

            ErrorCode errorCode = CheckPreConditions();

            if (errorCode.Failed()) { Logger.LogError(errorCode.ToLongString()); return errorCode; }

            // Any previous native instance is closed and disposed before it is replaced, so each
            // Open starts from a new native server.
            streamServer?.Close();
            streamServer?.Dispose();
            streamServer = new WrapperCLI.StreamServer();
            streamServer.StatusChanged += OnStatusChanged;

            // The native int result is read directly as an ErrorCode value.
            errorCode = (ErrorCode)streamServer.Open(streamVideo, streamAudio);

            if (errorCode.Failed())
            {
                Logger.LogError("Open failed: " + errorCode.ToLongString());
                // On failure the handler is detached and the instance is dropped, leaving
                // streamServer null so a later Close skips the native calls.
                streamServer.StatusChanged -= OnStatusChanged;
                streamServer.Dispose();
                streamServer = null;
                return errorCode;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// RequestJoin
        /// </summary>
        public ErrorCode RequestJoin(Device device)
        {
            Logger.LogWarn("Public API: RequestJoin");

            var errorCode = CheckPreConditions(nameof(RequestJoin), device);

            if (!errorCode.Succeeded()) { Logger.LogError(errorCode.ToLongString()); return errorCode; }

            // Because currentState comes only from native callbacks, a server that was opened but
            // has not yet reported a new status still counts as Closed and is rejected here.
            if (currentState == StreamServerStatus.Closed) return ErrorCode.StreamServerUnavailableError;

            // Null when the session has no connection for this device, which is reported as an
            // illegal argument.
            var connection = sessionManager.GetConnection(device);

            if (connection == null)
            {               
                Logger.LogError($"Couldn't find a connection with device {device.DeviceId}.");

                return ErrorCode.StreamServerIllegalArgumentError;
            }

            if (this.connection != null) // the connection joined before, or this one when joined again: its packets are heard once
            {
                this.connection.packetReceivedHandler.StreamingPacketReceived -= PacketReceivedHandler_StreamingPacketReceived;
            }

            // Only one connection is tracked: a later RequestJoin for another device replaces it,
            // and Close or a Decline then act on the newest one only.
            this.connection = connection;

            connection.packetReceivedHandler.StreamingPacketReceived += PacketReceivedHandler_StreamingPacketReceived;

            // Sent after subscribing, so a reply from the peer such as Decline or
            // ServerInfoRequest is not missed.
            this.SendStreamInfoCommand();

            return ErrorCode.Success;
        }

        private void PacketReceivedHandler_StreamingPacketReceived(object sender, StreamingPacketEventArgs e)
        {
            // Packet types other than Decline and ServerInfoRequest are ignored.
            switch (e.StreamingPacket.Type)
            {
                case RtpCommandType.Decline:
                    DeclineReceived(e.StreamingPacket as DeclinePacket);
                    break;

                case RtpCommandType.ServerInfoRequest:
                    SendServerInfoResponseCommand();
                    break;
            }
        }

        private void DeclineReceived(DeclinePacket declinePacket)
        {
            // Detaching stops further packet handling for this peer, but connection stays set, so
            // a later Close still sends it the closed status.
            connection.packetReceivedHandler.StreamingPacketReceived -= PacketReceivedHandler_StreamingPacketReceived;
            RequestRejected?.Invoke(this, new RequestRejectedEventArgs(connection, declinePacket.EnableOption, declinePacket.Error));

            Logger.LogWarn($"[{connection.Device.MaskedDeviceId}] Decline received! (Error: {declinePacket.Error})");
        }

        /// <summary>
        /// 스트림 서버를 닫습니다.
        /// </summary>
        public ErrorCode Close()
        {
            Logger.LogWarn("Public API: Close");

            var errorCode = CheckPreConditions();

            if (!errorCode.Succeeded()) { Logger.LogError(errorCode.ToLongString()); return errorCode; }

            if (connection != null)
            {
                // The peer is told the server is closed before unsubscribing and before the native
                // server shuts down; the packet always carries the Closed status code.
                SendServerStatusCommand();

                connection.packetReceivedHandler.StreamingPacketReceived -= PacketReceivedHandler_StreamingPacketReceived;
            }

            // The field keeps referring to the disposed instance until the next Open replaces it.
            streamServer?.Close();
            streamServer?.Dispose();

            return ErrorCode.Success;
        }
        #endregion

        /// <summary>
        /// Called by the native server with raw int states and an error code. The peer is looked up
        /// from the native server's connected IP, which may be empty, so the event's device can be
        /// null.
        /// </summary>
        public void OnStatusChanged(int oldState, int newState, int errorCode)
        {
            string ip = streamServer.GetConnectedDeviceIp();
            var device = GetDeviceByIp(ip);

            if (device == null)
            {
                Logger.LogWarn($"{(StreamServerStatus)oldState} ==> {(StreamServerStatus)newState} (ErrorCode {(ErrorCode)errorCode} ({errorCode}))");
            }
            else
            {
                Logger.LogWarn($"[{device.DeviceId}] {(StreamServerStatus)oldState} ==> {(StreamServerStatus)newState} (ErrorCode {(ErrorCode)errorCode} ({errorCode}))");
            }
            
            // Updated before StatusChanged is raised, so a handler that calls RequestJoin sees the
            // new state.
            currentState = (StreamServerStatus)newState;

            var args = new StreamServerStatusChangedEventArgs((StreamServerStatus)oldState, currentState, (ErrorCode)errorCode, device);

            this.StatusChanged?.Invoke(this, args);
        }

        private Device GetDeviceByIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return null;

            // Compares against the string form of each connection's endpoint address. The first
            // match wins when several connections share an IP, and null is returned when none
            // matches.
            var connection = sessionManager.Context.Connections.Values.Where(connection => connection.Context.EndPoint.Address.ToString() == ip).FirstOrDefault();

            return connection?.Device;
        }

        private void SendStreamInfoCommand()
        {
            // EnableOption is always Both here, whatever flags were passed to Open.
            var streamInfoPacket = new StreamInfoPacket
            {
                ConfigureOption = this.streamConfiguration,
                EnableOption = EnableOptionType.Both,
                CodecOption = this.codecOption,
                Port = streamingPort
            };

            // Sent over the joined connection's low-delay channel using that connection's session
            // key.
            this.connection.LowDelay.SendStreamingCommand(streamInfoPacket, this.connection.Context.SessionKey);
        }

        private void SendServerStatusCommand()
        {
            var serverStatusPacket = new ServerStatusPacket 
            { 
                StatusCode = (int)StreamServerStatus.Closed, 
            };

            this.connection.LowDelay.SendStreamingCommand(serverStatusPacket, this.connection.Context.SessionKey);
        }

        private void SendServerInfoResponseCommand()
        {
            Logger.LogWarn($"[{connection.Device.MaskedDeviceId}] Sending ServerInfo response.");

            // Capabilities are fixed lists, reported without looking at the request and
            // independent of streamConfiguration.
            var serverInfoResponsePacket = new ServerInfoResponsePacket
            {
                Port = streamingPort,
                Features = new SupportedFeatures
                {
                    AudioCodecSupported = new string[] { "AAC" },
                    AudioSamplingSupported = new string[] { "44.1kHz", "48kHz" },
                    VideoCodecSupported = new string[] { "H264" },
                    VideoResolutionSupported = new string[] { "720p", "1080p", "Q2560p", "Q1920p", "U3840p" }
                }
            };

            this.connection.LowDelay.SendStreamingCommand(serverInfoResponsePacket, this.connection.Context.SessionKey);
        }
    }
}
