// Stand-in for ClientWrapperCLI.StreamClient, the native (C++/CLI) RTSP/RTP stream client and media decoder.
// Connect opens a TCP connection to the server stand-in (WrapperCLI.StreamServer); Play, Pause and Stop are sent
// to it as lines and change the status. The blank placeholder frames the server sends while playing are raised
// as decoded frames: video as output width x height x 4 zero bytes (32-bit pixels), audio as 100 ms of
// 48 kHz 16-bit stereo silence. Setup before the connection answers 104011 (wrong state) and is kept for it.
// Saving the received video to a file is not stood in for.
// States are McfSdkLib's RtpStatus values, return values its ErrorCode values.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ClientWrapperCLI
{
    public delegate void StatusChangedEventHandler(int oldState, int newState, int errorCode);
    public delegate void VideoFrameReceivedEventHandler(IntPtr data, int length);
    public delegate void AudioFrameReceivedEventHandler(IntPtr data, int length, long timestamp, int samplesPerSecond, int numOfChannels, int bitsPerSample);

    public class StreamClient
    {
        private const int Success = 100000, IllegalArgument = 104005, AlreadyConnected = 104009, WrongState = 104011,
            FailedToConnect = 104012, FailedToSendRtsp = 104013;
        private const int Waiting = 0, Connected = 1, Playing = 2, Paused = 3, Stopped = 4;
        private const int AudioSampleRate = 48000, AudioChannels = 2, AudioBits = 16;
        private const int AudioFrameLength = AudioSampleRate / 10 * AudioChannels * AudioBits / 8;

        private readonly object sync = new object();
        private int state = Waiting;
        private TcpClient tcpClient;
        private bool setupAudio, setupVideo, playAudio, playVideo;
        private int width, height, packetLossStrategy;
        private IntPtr videoBuffer, audioBuffer;
        private int videoBufferLength, audioBufferLength;

        public event StatusChangedEventHandler StatusChanged;
        public event VideoFrameReceivedEventHandler VideoFrameReceived;
        public event AudioFrameReceivedEventHandler AudioFrameReceived;

        public int GetCurrentState() => state;

        public void SetPacketLossStrategy(int strategy)
        {
            packetLossStrategy = strategy;
        }

        public int SetVideoOutputResolution(int width, int height)
        {
            if (width <= 0 || height <= 0) return IllegalArgument;
            this.width = width;
            this.height = height;
            return Success;
        }

        public int Setup(bool audio, bool video)
        {
            lock (sync)
            {
                setupAudio = audio;
                setupVideo = video;
                return state == Waiting || state == Stopped ? WrongState : Success;
            }
        }

        public void Decline(int errorCode)
        {
            lock (sync)
            {
                setupAudio = setupVideo = false;
            }
        }

        public int Connect(string ip, int port, string paramOptions, bool enableSaveReceivedVideoToFile, string path)
        {
            int old;
            lock (sync)
            {
                if (state == Connected || state == Playing || state == Paused) return AlreadyConnected;
                var newClient = new TcpClient();
                try
                {
                    if (!newClient.ConnectAsync(ip, port).Wait(5000)) throw new TimeoutException();
                }
                catch (Exception)
                {
                    newClient.Close();
                    return FailedToConnect;
                }
                tcpClient = newClient;
                new Thread(() => ReadFrames(newClient)) { IsBackground = true, Name = "StreamClient" }.Start();
                old = ChangeState(Connected);
            }
            StatusChanged?.Invoke(old, Connected, Success);
            return Success;
        }

        public int Play(bool videoTrack, bool audioTrack)
        {
            int old;
            lock (sync)
            {
                if (state != Connected && state != Paused) return WrongState;
                if (!Send($"PLAY {(videoTrack ? 1 : 0)} {(audioTrack ? 1 : 0)}")) return FailedToSendRtsp;
                playVideo = videoTrack;
                playAudio = audioTrack;
                old = ChangeState(Playing);
            }
            StatusChanged?.Invoke(old, Playing, Success);
            return Success;
        }

        public int Pause(bool videoTrack, bool audioTrack)
        {
            int old;
            lock (sync)
            {
                if (state != Playing) return WrongState;
                if (!Send("PAUSE")) return FailedToSendRtsp;
                old = ChangeState(Paused);
            }
            StatusChanged?.Invoke(old, Paused, Success);
            return Success;
        }

        public int Stop(int errorCode)
        {
            int old;
            lock (sync)
            {
                if (state == Waiting || state == Stopped) return Success;
                Send("STOP");
                tcpClient?.Close();
                tcpClient = null;
                old = ChangeState(Stopped);
            }
            StatusChanged?.Invoke(old, Stopped, errorCode);
            return Success;
        }

        // Under the lock; the caller raises StatusChanged after leaving it, so that handlers may call back in.
        private int ChangeState(int newState)
        {
            var old = state;
            state = newState;
            return old;
        }

        private bool Send(string line)
        {
            try
            {
                var bytes = Encoding.ASCII.GetBytes(line + "\n");
                tcpClient.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
        }

        // Raises a decoded frame for each placeholder frame that arrives while playing, until the connection ends.
        private void ReadFrames(TcpClient connection)
        {
            try
            {
                var reader = new BinaryReader(connection.GetStream());
                while (true)
                {
                    var kind = (char)reader.ReadByte();
                    reader.ReadBytes(reader.ReadInt32());
                    bool video, audio;
                    lock (sync)
                    {
                        var playing = state == Playing && tcpClient == connection;
                        video = playing && kind == 'V' && setupVideo && playVideo && width > 0;
                        audio = playing && kind == 'A' && setupAudio && playAudio;
                    }
                    if (video)
                    {
                        var length = width * height * 4;
                        EnsureBlank(ref videoBuffer, ref videoBufferLength, length);
                        VideoFrameReceived?.Invoke(videoBuffer, length);
                    }
                    if (audio)
                    {
                        EnsureBlank(ref audioBuffer, ref audioBufferLength, AudioFrameLength);
                        AudioFrameReceived?.Invoke(audioBuffer, AudioFrameLength, DateTime.Now.ToFileTime(), AudioSampleRate, AudioChannels, AudioBits);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The connection ended: the status follows only the calls (the server's close arrives as a ServerStatus command).
            }
        }

        private static void EnsureBlank(ref IntPtr buffer, ref int bufferLength, int length)
        {
            if (buffer != IntPtr.Zero && bufferLength == length) return;
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            buffer = Marshal.AllocHGlobal(length);
            Marshal.Copy(new byte[length], 0, buffer, length);
            bufferLength = length;
        }

        ~StreamClient()
        {
            if (videoBuffer != IntPtr.Zero) Marshal.FreeHGlobal(videoBuffer);
            if (audioBuffer != IntPtr.Zero) Marshal.FreeHGlobal(audioBuffer);
        }
    }
}
