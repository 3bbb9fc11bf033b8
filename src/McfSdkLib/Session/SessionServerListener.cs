/*
 * Accepts incoming connections on a system-chosen port and hands each accepted socket to
 * OnNewConnection subscribers. Start binds, listens, then runs an accept loop in the background
 * that continues only while serverSocket is still its socket. Stop clears that field before
 * closing, so the resulting accept failure ends the loop without raising OnError.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using McfSdkLib.Logging;

namespace McfSdkLib.Session
{
    internal delegate void DatagramReceivedEventHandler(IPEndPoint endPoint, byte[] data);

    /// <summary>
    /// TCP server socket of a session: accepts the peers' sockets on a free port.
    /// </summary>
    internal class SessionServerListener
    {
        internal delegate void NewConnectionEventHandler(SessionServerListener listener, Socket socket);
        internal delegate void ErrorEventHandler();

        private Socket serverSocket;

        internal event NewConnectionEventHandler OnNewConnection;
        internal event ErrorEventHandler OnError;

        internal int Port => serverSocket?.LocalEndPoint is IPEndPoint ep ? ep.Port : 0;

        internal void Start(ProtocolType protocolType, int backlog)
        {
            if (serverSocket != null)
            {
                return;
            }

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);
            // Port 0 lets the system pick a free port; Port reads it back, and is 0 before Start
            // or after Stop.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            socket.Listen(backlog);
            serverSocket = socket;

            Task.Run(() => AcceptLoop(socket));
        }

        internal void Stop()
        {
            var socket = serverSocket;
            serverSocket = null;
            socket?.Close();
        }

        private async Task AcceptLoop(Socket socket)
        {
            while (serverSocket == socket)
            {
                try
                {
                    Socket accepted = await Task.Factory.FromAsync(socket.BeginAccept, socket.EndAccept, null);
                    OnNewConnection?.Invoke(this, accepted);
                }
                catch (Exception e)
                {
                    // A failure after Stop is expected and ends the loop quietly; any other is
                    // logged and reported.
                    if (serverSocket == socket)
                    {
                        Logger.LogException(e);
                        OnError?.Invoke();
                    }
                    return;
                }
            }
        }
    }
}
