/*
 * Receives RTP audio and video from a device connection by driving a native StreamClient from
 * ClientWrapperCLI and republishing its callbacks as events. Streaming packets arriving on the
 * connection's packetReceivedHandler drive setup: the three stream-info kinds record host, port
 * and chosen codec options, then call the native Setup; a closed server status stops the stream; a
 * client-info request is answered with the formats listed in StreamCompatibility. Callers set a
 * video output resolution (unless the stream is audio-only), then call Connect, Play, Pause or
 * Stop. A Setup rejected because the native client is still waiting is stored and replayed when
 * the Connect state arrives. Dispose stops synchronously and detaches every handler.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ClientWrapperCLI;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Events;
using McfSdkLib.Session.Connections.Packets;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Stream.Frames;

namespace McfSdkLib.Stream
{
    /// <summary>
    /// Owns a single StreamClient for its lifetime; the field becomes null on Dispose, and that
    /// null is what marks the instance as disposed.
    /// </summary>
    public class RtpStream : IRtpStream, IDisposable
    {
        private StreamClient streamClient;
        private Connection connection;
        /// <summary>
        /// Empty until a stream-info packet arrives; Connect refuses to run while it is still
        /// empty.
        /// </summary>
        private string ipConnection = "";
        /// <summary>
        /// Zero until a stream-info packet sets it; Connect rejects any value of zero or below.
        /// </summary>
        private int port;
        /// <summary>
        /// Only the URL stream-info packet sets this; it holds the URL path without its leading
        /// slash and is passed to the native Connect.
        /// </summary>
        private string paramOptions = "";
        private EnableOptionType enableOption;
        private StreamingConfigureOption configureOption;
        private CodecOption codecOption;
        /// <summary>
        /// -1 means no resolution has been chosen; both values are reset to -1 each time the native
        /// state becomes Connect.
        /// </summary>
        private int outputWidth = -1;
        private int outputHeight = -1;
        /// <summary>
        /// Paired with waitingSetup: true only while a Setup call is deferred until the native
        /// client reaches the Connect state.
        /// </summary>
        private bool waitingForSetup = false;
        private (bool Audio, bool Video) waitingSetup;
        private RtpPacketLossStrategy packetLossStrategy;

        public event EventHandler<RtpStateChangedEventArgs> RtpStatusChanged;
        public event EventHandler<IDecodedVideoFrame> VideoFrameReceived;
        public event EventHandler<IDecodedAudioFrame> AudioFrameReceived;

        /// <summary>
        /// Forwards to the connection's logger, so it is usable only after the constructor has
        /// stored the connection.
        /// </summary>
        internal ConnectionLogger Logger => connection.Logger;
        
        public RtpPacketLossStrategy PacketLossStrategy
        {
            get => packetLossStrategy;
            set
            {
                Logger.LogWarn($"Public API: PacketLossStrategy = {value}");
                packetLossStrategy = value;
                // The value is pushed to the native client as its integer form immediately, so it
                // takes effect without a reconnect.
                streamClient.SetPacketLossStrategy((int)packetLossStrategy);
            }
        }

        private RtpStream()
        {
        }

        internal RtpStream(IConnection connection)
        {
            // The connection must be the concrete Connection type; any other IConnection yields
            // null here and the next line throws.
            this.connection = connection as Connection;

            this.connection.packetReceivedHandler.StreamingPacketReceived += PacketReceivedHandler_StreamingPacketReceived;

            streamClient = new StreamClient();
            streamClient.StatusChanged += StreamClient_StatusChanged;
            streamClient.VideoFrameReceived += StreamClient_VideoFrameReceived;
            streamClient.AudioFrameReceived += StreamClient_AudioFrameReceived;

            // Assigned through the property rather than the field so the native client also
            // receives the default strategy.
            PacketLossStrategy = RtpPacketLossStrategy.PreferImageQuality;
        }

        private void StreamClient_VideoFrameReceived(IntPtr dataPtr, int length)
        {
            // The frame is built directly from the native pointer and length; no managed copy is
            // made here, unlike the audio path.
            var frame = new DecodedVideoFrame(dataPtr, length);
            VideoFrameReceived?.Invoke(this, frame);
        }

        private void StreamClient_AudioFrameReceived(IntPtr data, int length, long timestamp, int samplesPerSecond, int numOfChannels, int bitsPerSample)
        {
            // The native audio buffer is copied into a managed array of the same length, which the
            // frame then wraps as a segment.
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);

            var arraySegment = new ArraySegment<byte>(bytes);
            // The timestamp is read as a Windows file time (100-nanosecond ticks since 1601) and
            // converted to local time; the second time is the local receive time.
            var decodedAudioFrame = new DecodedAudioFrame(DateTime.FromFileTime(timestamp), arraySegment,
                new AudioFrameFormat(samplesPerSecond, 16, numOfChannels), DateTime.Now);
            AudioFrameReceived?.Invoke(this, decodedAudioFrame);
        }

        private void StreamClient_StatusChanged(int oldState, int newState, int errorCode)
        {
            Logger.LogDebug(
                $"Stream Client Status changed: {(RtpStatus)oldState} -> {(RtpStatus)newState}; Status: {(ErrorCode)errorCode}");

            // The event arguments carry the options from the most recent stream-info packet, so
            // subscribers see which stream the change belongs to.
            RtpStateChangedEventArgs args = new RtpStateChangedEventArgs(connection, (RtpStatus)oldState, (RtpStatus)newState, (ErrorCode)errorCode, enableOption, configureOption, codecOption);

            if (newState == (int)RtpStatus.Connect)
            {
                // Entering Connect clears the chosen resolution, so a later Connect call needs
                // SetVideoOutputResolution to be called again first.
                outputWidth = outputHeight = -1;
            }
            // Subscribers are told about the Connect state before any deferred Setup is replayed
            // below.
            RtpStatusChanged?.Invoke(this, args);

            // If waing for setup was required, continue it here.
            if (newState == (int)RtpStatus.Connect && waitingForSetup)
            {
                // The flag is cleared before the call so the stored Setup is replayed at most
                // once.
                waitingForSetup = false;
                streamClient.Setup(waitingSetup.Audio, waitingSetup.Video);
            }
        }

        private void PacketReceivedHandler_StreamingPacketReceived(object sender, StreamingPacketEventArgs e)
        {
            // Packet types not listed here are ignored; each cast uses "as", so a packet whose
            // class does not match its type is passed on as null.
            switch (e.StreamingPacket.Type)
            {
                case RtpCommandType.StreamInfo:
                    SetupRtpStream(e.StreamingPacket as StreamInfoPacket);
                    break;
                case RtpCommandType.MultiStreamInfo:
                    SetupRtpStream(e.StreamingPacket as MultiStreamInfoPacket);
                    break;
                case RtpCommandType.UrlStreamInfo:
                    SetupRtpStream(e.StreamingPacket as UrlStreamInfoPacket);
                    break;
                case RtpCommandType.ServerStatus:
                    ServerStatusChanged(e.StreamingPacket as ServerStatusPacket);
                    break;
                case RtpCommandType.ClientInfoRequest:
                    SendClientInfoResponseCommand();
                    break;
            }
        }

        private void SetupRtpStream(StreamInfoPacket streamingPacket)
        {
            Logger.LogWarn($"Setup RTP Stream: Port {streamingPacket.Port} ({streamingPacket.EnableOption})");

            // The RTP host is taken from the control connection's endpoint, so video and audio
            // come from the same address as the device.
            ipConnection = connection.Context.EndPoint.Address.ToString();
            port = streamingPacket.Port;
            enableOption = streamingPacket.EnableOption;
            configureOption = streamingPacket.ConfigureOption;
            codecOption = streamingPacket.CodecOption;


            // Both enables audio and video; any other option enables at most one of them.
            bool setupAudio = enableOption == EnableOptionType.Audio || enableOption == EnableOptionType.Both;
            bool setupVideo = enableOption == EnableOptionType.Video || enableOption == EnableOptionType.Both;

            Setup(setupAudio, setupVideo);
        }

        private void SetupRtpStream(MultiStreamInfoPacket multiStreamInfoPacket)
        {
            Logger.LogWarn($"Setup RTP Stream (Multi): Port {multiStreamInfoPacket.Port} ({multiStreamInfoPacket.EnableOption})");

            ipConnection = connection.Context.EndPoint.Address.ToString();
            port = multiStreamInfoPacket.Port;
            enableOption = multiStreamInfoPacket.EnableOption;
            // A track is set up only if it is enabled and the packet lists at least one option for
            // it.
            bool setupAudio = (enableOption == EnableOptionType.Audio || enableOption == EnableOptionType.Both) && multiStreamInfoPacket.AudioConfigureOptions.Length > 0;
            bool setupVideo = (enableOption == EnableOptionType.Video || enableOption == EnableOptionType.Both) && multiStreamInfoPacket.VideoConfigureOptions.Length > 0;

            // Fresh option objects are filled by the search methods; on an early return they stay
            // in the fields partly filled and Setup is not called.
            configureOption = new StreamingConfigureOption();
            codecOption = new CodecOption();
            if (setupAudio && !TryFindCompatibleAudio(multiStreamInfoPacket.AudioConfigureOptions, configureOption, codecOption))
            {
                Logger.LogError("Could not find a compatible audio configuration in MultiStreamInfoPacket");
                return;
            }

            // The video search writes into the same two objects as the audio search, so one
            // configuration carries both choices.
            if (setupVideo && !TryFindCompatibleVideo(multiStreamInfoPacket.VideoConfigureOptions, configureOption, codecOption))
            {
                Logger.LogError("Could not find a compatible video configuration in MultiStreamInfoPacket");
                return;
            }

            Setup(setupAudio, setupVideo);
        }

        private void SetupRtpStream(UrlStreamInfoPacket urlStreamInfoPacket)
        {
            Logger.LogWarn($"Setup RTP Stream (UrlStream): Url {urlStreamInfoPacket.Url} ({urlStreamInfoPacket.EnableOption})");

            // Host, port and path all come from the URL; for a URL with port 8554 and path
            // /stream1, port is 8554 and paramOptions becomes "stream1".
            ipConnection = urlStreamInfoPacket.Url.Host;
            port = urlStreamInfoPacket.Url.Port;
            // A URL with no path has LocalPath "/", which leaves paramOptions empty.
            paramOptions = urlStreamInfoPacket.Url.LocalPath.Substring(1); // Remove leading '/'
            enableOption = urlStreamInfoPacket.EnableOption;
            bool setupAudio = (enableOption == EnableOptionType.Audio || enableOption == EnableOptionType.Both) && urlStreamInfoPacket.AudioConfigureOptions.Length > 0;
            bool setupVideo = (enableOption == EnableOptionType.Video || enableOption == EnableOptionType.Both) && urlStreamInfoPacket.VideoConfigureOptions.Length > 0;

            configureOption = new StreamingConfigureOption();
            codecOption = new CodecOption();
            if (setupAudio && !TryFindCompatibleAudio(urlStreamInfoPacket.AudioConfigureOptions, configureOption, codecOption))
            {
                Logger.LogError("Could not find a compatible audio configuration in UrlStreamInfoPacket");
                return;
            }

            if (setupVideo && !TryFindCompatibleVideo(urlStreamInfoPacket.VideoConfigureOptions, configureOption, codecOption))
            {
                Logger.LogError("Could not find a compatible video configuration in UrlStreamInfoPacket");
                return;
            }
            Setup(setupAudio, setupVideo);
        }

        private void Setup(bool setupAudio, bool setupVideo)
        {
            // ClientWrapper's setup function returns this specific error code in the specific case that we're waiting for a'connect'
            // state before the setup function may be called. So in that case we wait and after the connect state makes its way
            // here, continue with the setup.
            int error = streamClient.Setup(setupAudio, setupVideo);
            // Only the wrong-state error while the native state is Wait is deferred; any other
            // result of Setup, success or failure, is dropped without being reported.
            if (error == (int)ErrorCode.StreamClientWrongState && streamClient.GetCurrentState() == (int)RtpStatus.Wait)
            {
                waitingForSetup = true;
                waitingSetup = (setupAudio, setupVideo);
            }

        }

        public ErrorCode SetVideoOutputResolution(int width, int height)
        {
            Logger.LogWarn($"Public API: SetVideoOutputResolution. ({width}x{height})");

            // The ratio must be within 0.001 of 4:3 or 16:9; 1920x1080 gives 1.7778 and 640x480
            // gives 1.3333, both accepted.
            foreach (var rate in StreamCompatibility.SupportedDimensionRates)
            {
                // A height of zero makes the float division infinite or NaN, which never passes
                // the comparison, so it falls through to the failure result.
                if (Math.Abs(Math.Abs(width / (float)height) - rate) < 0.001f)
                {
                    // The dimensions are stored before the native call, so they count as set for
                    // Connect even if the native client then returns an error.
                    outputWidth = width;
                    outputHeight = height;
                    return (ErrorCode)streamClient.SetVideoOutputResolution(width, height);
                }
            }

            Logger.LogError($"Failed to set video stream output resolution. Expected aspect ratio is 4:3 or 16:9, got {((float)width / height)}.");

            return ErrorCode.StreamClientFailedToSetVideoStreamOutput;
        }

        public ErrorCode Connect(bool enableSaveReceivedVideoToFile = false, string path = "")
        {
            Logger.LogDebug("[+]");

            // Connect() in the SDK requies that raw data output resolution is set for video.
            Logger.LogWarn("Public API: Connect()");
            // Any enable option other than audio-only needs a resolution, because the native
            // Connect requires it for the video output.
            if (enableOption != EnableOptionType.Audio)
            {
                if (outputHeight == -1 || outputWidth == -1)
                {
                    Logger.LogError("Did not try to connect. Video Stream Output is not set.");
                    return ErrorCode.StreamClientVideoStreamOutputNotSet;
                }
            }

            if (connection.Device == null)
            {
                Logger.LogError("Device not found");
                return ErrorCode.StreamClientIllegalArgumentError;
            }

            // The null-conditional chain turns a missing context, endpoint or address into null,
            // which counts as invalid.
            if (string.IsNullOrWhiteSpace(connection.Context?.EndPoint?.Address?.ToString()))
            {
                Logger.LogError("Invalid endpoint address.");
                return ErrorCode.StreamClientIllegalArgumentError;
            }

            if (!connection.IsConnected())
            {
                Logger.LogError("The device must be in connected state before connect the RTP session");
                return ErrorCode.StreamClientIllegalStateError;
            }

            // This stays empty until a stream-info packet has been handled, so Connect fails if
            // called before the device has sent one.
            if (string.IsNullOrEmpty(ipConnection))
            {
                Logger.LogError("The RTP Ip is invalid!");
                return ErrorCode.StreamClientIllegalArgumentError;
            }

            if (0 >= port)
            {
                Logger.LogError("The RTP port is invalid!");
                return ErrorCode.StreamClientIllegalArgumentError;
            }

            // Checks run in order and the first failure is returned; only when all pass does the
            // native Connect receive host, port, path and the save-to-file options.
            return (ErrorCode)streamClient.Connect(ipConnection, port, paramOptions, enableSaveReceivedVideoToFile, path);
        }

        public ErrorCode Play(bool videoTrack = true, bool audioTrack = true)
        {
            Logger.LogWarn("Public API: Play()");
            return (ErrorCode)streamClient.Play(videoTrack, audioTrack);
        }

        public ErrorCode Stop()
        {
            Logger.LogWarn("Public API: Stop()");
            // Success is returned at once; the native Stop runs on a thread-pool task whose result
            // is not observed here.
            StopAsync(ErrorCode.Success);
            return ErrorCode.Success;
        }

        internal ErrorCode ServerStatusChanged(ServerStatusPacket serverStatusPacket)
        {
            Logger.LogWarn($"Server status : {serverStatusPacket.StatusCode}.");
            // The packet's integer status code is compared with the Closed enum value; any other
            // code is only logged.
            if ((int)StreamServerStatus.Closed == serverStatusPacket.StatusCode)
            {
                StopAsync(ErrorCode.StreamClientStatusServerStopped);
                return ErrorCode.StreamClientStatusServerStopped;
            }
            return ErrorCode.Success;
        }

        private Task StopAsync(ErrorCode errorCode)
        {
            // Stop and ServerStatusChanged do not wait for this task, while Dispose blocks on it.
            return Task.Run(() =>
                {
                    streamClient.Stop((int)errorCode);
                    Logger.LogWarn($"Stopped with code: {errorCode}");
                }
            );
        }

        public ErrorCode Pause(bool videoTrack = true, bool audioTrack = true)
        {
            Logger.LogWarn("Public API: Pause()");
            Logger.LogDebug("[+]");

            // The native result is returned as an ErrorCode without further checks.
            int hr = streamClient.Pause(videoTrack, audioTrack);

            Logger.LogDebug("[-]");

            return (ErrorCode)hr;
        }

        public ErrorCode Decline(EnableOptionType enableOption, int errorCode)
        {
            Logger.LogWarn($"Public API: Decline(); Enable option: {enableOption}; Error code: {errorCode}");

            Logger.LogDebug("[+]");
            // The native client is told to decline before the packet is sent, so it declines even
            // if sending then fails.
            streamClient.Decline(errorCode);

            DeclinePacket packet = new DeclinePacket
            {
                EnableOption = enableOption,
                Error = errorCode
            };

            // The decline goes over the LowDelay channel with the session key; a failed send is
            // reported as the connection being unavailable.
            if (!connection.LowDelay.SendStreamingCommand(packet, connection.Context.SessionKey))
            {
                Logger.LogError("Failed to send decline packet!");
                return ErrorCode.StreamClientConnectionUnavailableError;
            }

            Logger.LogWarn($"Decline sent! (Error: {errorCode})");
            Logger.LogDebug("[-]");

            return ErrorCode.Success;
        }


        public void Dispose()
        {
            // Disposing without a code stops the native client with Success.
            Dispose(ErrorCode.Success);
        }

        public void Dispose(ErrorCode errorCode)
        {
            Logger.LogDebug("[+]");

            // A second Dispose finds streamClient null and returns, so repeated calls do nothing.
            if (null == streamClient)
            {
                Logger.LogDebug("[-]");
                return;
            }

            // Stop RtpStream
            StopAsync(errorCode).Wait();

            // Handlers are removed only after the stop task has finished, so status changes raised
            // during the stop still reach StreamClient_StatusChanged.
            connection.packetReceivedHandler.StreamingPacketReceived -= PacketReceivedHandler_StreamingPacketReceived;

            streamClient.StatusChanged -= StreamClient_StatusChanged;
            streamClient.VideoFrameReceived -= StreamClient_VideoFrameReceived;
            streamClient.AudioFrameReceived -= StreamClient_AudioFrameReceived;
            streamClient = null;

            Logger.LogDebug("[-]");
        }

        /// <summary>
        /// The first option whose codec is supported wins, so the server's order decides; for
        /// options H265, VP8, H264 this picks VP8 and its resolution.
        /// </summary>
        private bool TryFindCompatibleVideo(VideoConfigureOption[] videoConfigureOptions, StreamingConfigureOption configureOption, CodecOption codecOption)
        {
            foreach (var option in videoConfigureOptions)
            {
                if (StreamCompatibility.HasVideoCodecSupport(option.Codec))
                {
                    configureOption.VideoCodec = option.Codec;
                    configureOption.VideoResolution = option.Resolution;
                    codecOption.VideoEncoder = option.EncoderName;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the codec is checked; the sample rate of the first AAC option is copied as is,
        /// whatever its value.
        /// </summary>
        private bool TryFindCompatibleAudio(AudioConfigureOption[] audioConfigureOptions, StreamingConfigureOption configureOption, CodecOption codecOption)
        {
            foreach (var option in audioConfigureOptions)
            {
                if (StreamCompatibility.HasAudioCodecSupport(option.Codec))
                {
                    configureOption.AudioCodec = option.Codec;
                    configureOption.AudioSampleRate = option.SampleRate;
                    codecOption.AudioEncoder = option.EncoderName;
                    return true;
                }
            }
            return false;
        }

        private void SendClientInfoResponseCommand()
        {
            // Uses the masked device id, and requires connection.Device to be set when the request
            // arrives.
            Logger.LogWarn($"[{connection.Device.MaskedDeviceId}] Sending ClientInfo response.");

            // Advertises the same codec lists that the search methods match against, plus the
            // sample-rate and resolution lists.
            ClientInfoResponsePacket responsePacket = new ClientInfoResponsePacket
            {
                Features = new SupportedFeatures
                {
                    AudioCodecSupported = StreamCompatibility.SupportedAudioCodecs,
                    AudioSamplingSupported = StreamCompatibility.SupportedAudioSampleRates,
                    VideoCodecSupported = StreamCompatibility.SupportedVideoCodecs,
                    VideoResolutionSupported = StreamCompatibility.SupportedVideoResolutions
                }
            };

            connection.LowDelay.SendStreamingCommand(responsePacket, connection.Context.SessionKey);
        }
    }

    internal static class StreamCompatibility
    {
        /// <summary>
        /// Ratios 1.3333 and 1.7778 used by SetVideoOutputResolution; Math.Abs leaves these
        /// positive constants unchanged.
        /// </summary>
        internal static readonly float[] SupportedDimensionRates = { Math.Abs(4f / 3), Math.Abs(16f / 9) };

        internal static readonly string[] SupportedVideoCodecs = { "H264", "VP8" };
        internal static readonly string[] SupportedAudioCodecs = { "AAC" };

        /// <summary>
        /// These strings are sent only in the ClientInfo response; the search methods never compare
        /// against them.
        /// </summary>
        internal static readonly string[] SupportedAudioSampleRates = { "44.1kHz", "48kHz" };

        internal static readonly string[] SupportedVideoResolutions = { "720p", "1080p", "Q2560p", "Q1920p", "U3840p" };

        internal static readonly StreamingModeSupport StreamModeSupport = StreamingModeSupport.Multi;

        /// <summary>
        /// A linear scan with exact, case-sensitive string equality; null or an unknown codec
        /// returns false.
        /// </summary>
        internal static bool HasVideoCodecSupport(string codec)
        {
            foreach (var supportedCodec in SupportedVideoCodecs)
            {
                if (supportedCodec == codec) return true;
            }
            return false;
        }

        internal static bool HasAudioCodecSupport(string codec)
        {
            foreach (var supportedCodec in SupportedAudioCodecs)
            {
                if (supportedCodec == codec) return true;
            }
            return false;
        }
    }
}
