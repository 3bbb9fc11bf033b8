// Stand-in for WrapperCLI.StreamServer, the native (C++/CLI) media encoder and RTSP/RTP stream server.
// Open listens on TCP port 8086 and takes one client at a time, whose IP GetConnectedDeviceIp reports.
// The client stand-in (ClientWrapperCLI.StreamClient) sends "PLAY v a", "PAUSE" and "STOP" lines; the status
// follows them, and while playing the server sends blank placeholder frames: a kind byte ('V' or 'A'),
// an Int32 length and that many zero bytes, every 100 ms.
// States are McfSdkLib's StreamServerStatus values, return values its ErrorCode values.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WrapperCLI
{
    public delegate void StatusChangedEventHandler(int oldState, int newState, int errorCode);

    public class StreamServer : IDisposable
    {
        private const int Port = 8086, FrameIntervalMs = 100;
        private const int Success = 100000, AlreadyOpened = 104500, InvalidParameter = 104502, RtspSocketError = 104513;
        private const int Opened = 1000, Connected = 2000, Playing = 2001, Paused = 2002, Closed = 3000;

        private readonly object sync = new object();
        private TcpListener listener;
        private TcpClient client;
        private string clientIp;
        private int state = Closed;
        private bool streamVideo, streamAudio;

        public event StatusChangedEventHandler StatusChanged;

        public int Open(bool streamVideo, bool streamAudio)
        {
            if (!streamVideo && !streamAudio) return InvalidParameter;
            var newListener = new TcpListener(IPAddress.Any, Port);
            lock (sync)
            {
                if (listener != null) return AlreadyOpened;
                try
                {
                    newListener.Start();
                }
                catch (SocketException)
                {
                    return RtspSocketError;
                }
                listener = newListener;
                this.streamVideo = streamVideo;
                this.streamAudio = streamAudio;
            }
            SetState(newListener, Opened);
            new Thread(() => AcceptLoop(newListener)) { IsBackground = true, Name = "StreamServer" }.Start();
            return Success;
        }

        public string GetConnectedDeviceIp()
        {
            lock (sync)
            {
                return clientIp;
            }
        }

        public void Close()
        {
            int old;
            lock (sync)
            {
                if (listener == null) return;
                listener.Stop();
                if (client != null)
                {
                    client.LingerState = new LingerOption(true, 0); // reset: no TIME_WAIT left on the port for the next Open
                    client.Close();
                }
                listener = null;
                old = state;
                state = Closed;
            }
            StatusChanged?.Invoke(old, Closed, Success);
        }

        public void Dispose()
        {
            Close();
        }

        // Changes the state and raises StatusChanged (outside the lock, so that handlers may call back in),
        // while the listener that asks is still the open one.
        private void SetState(TcpListener owner, int newState)
        {
            int old;
            lock (sync)
            {
                if (owner != listener || state == newState) return;
                old = state;
                state = newState;
            }
            StatusChanged?.Invoke(old, newState, Success);
        }

        private void AcceptLoop(TcpListener owner)
        {
            try
            {
                while (true)
                {
                    using (var accepted = owner.AcceptTcpClient())
                    {
                        lock (sync)
                        {
                            if (owner != listener) return;
                            client = accepted;
                            clientIp = ((IPEndPoint)accepted.Client.RemoteEndPoint).Address.ToString();
                        }
                        SetState(owner, Connected);
                        Serve(owner, accepted);
                        SetState(owner, Opened);
                        lock (sync)
                        {
                            if (client == accepted) client = null;
                            clientIp = null;
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // Closed.
            }
        }

        // Reads the client's commands until STOP or until it leaves; a second thread sends the frames while playing.
        private void Serve(TcpListener owner, TcpClient accepted)
        {
            var stream = accepted.GetStream();
            bool video = false, audio = false, done = false;
            new Thread(() =>
            {
                var blank = new byte[16];
                try
                {
                    while (!done)
                    {
                        if (state == Playing && video) WriteFrame(stream, (byte)'V', blank);
                        if (state == Playing && audio) WriteFrame(stream, (byte)'A', blank);
                        Thread.Sleep(FrameIntervalMs);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The client left.
                }
            }) { IsBackground = true, Name = "StreamServer frames" }.Start();

            try
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.Split(' ');
                    if (words[0] == "PLAY" && words.Length == 3)
                    {
                        video = streamVideo && words[1] == "1";
                        audio = streamAudio && words[2] == "1";
                        SetState(owner, Playing);
                    }
                    else if (words[0] == "PAUSE")
                    {
                        SetState(owner, Paused);
                    }
                    else if (words[0] == "STOP")
                    {
                        break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is ArgumentException)
            {
                // The client left or the server closed (ArgumentException: closed before the reader was made).
            }
            finally
            {
                done = true;
            }
        }

        private static void WriteFrame(NetworkStream stream, byte kind, byte[] data)
        {
            var frame = new byte[5 + data.Length];
            frame[0] = kind;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
        }
    }
}
