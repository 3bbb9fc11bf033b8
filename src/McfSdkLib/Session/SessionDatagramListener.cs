/*
 * Receives UDP datagrams on a background thread and raises DatagramReceived with each sender's
 * endpoint and payload. The constructor binds an OS-chosen port and prepares an unstarted thread.
 * Start runs that thread. Stop closes the socket to break the blocking receive, rebinds a new
 * client on the same port and prepares a fresh thread, so Start can be called again. The
 * _isRunning flag is shared between the caller and the worker thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using McfSdkLib.Logging;
using McfSdkLib.Support;

namespace McfSdkLib.Session
{
    internal class SessionDatagramListener
    {
        private const int JoinThreadTimeout = 100;

        private Thread thread;
        private UdpClient udpClient;

        private bool _isRunning;
        private CancellationToken cancellationToken;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Starting from an empty handler means the event has at least one subscriber even before
        /// anyone attaches.
        /// </summary>
        internal event DatagramReceivedEventHandler DatagramReceived = (endPoint, data) => { };

        internal bool IsRunning => _isRunning;
        /// <summary>
        /// Reports 0 when there is no client or no bound IP endpoint.
        /// </summary>
        internal int Port => udpClient?.Client?.LocalEndPoint is IPEndPoint ep ? ep.Port : 0;

        internal SessionDatagramListener()
        {
            // Port 0 lets the OS pick the port. Stop later rebinds that same number, so Port stays
            // stable across restarts.
            udpClient = new UdpClient(0);
            ResetThread();
        }

        internal void Start()
        {
            if (!_isRunning)
            {
                Logger.LogInfo("Starting UDP listener");
                _isRunning = true;
                thread.Start();
            }
        }

        internal void Stop()
        {
            if (_isRunning)
            {
                Logger.LogInfo("Stopping UDP listener");
                _isRunning = false;
                // Closing the socket makes the worker's blocking Receive fail, which ends its
                // loop.
                ResetUdpClient();
                ResetThread();
            }
        }

        private void Execute()
        {
            try
            {
                while (_isRunning)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HandleDatagramReceive();
                }
            }
            catch (ThreadAbortException)
            {
                Logger.LogInfo("Datagram listener stopped");
            }
            catch (SocketException e)
            {
                LogSocketException(e);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            finally
            {
                Logger.LogInfo("UDP listener not running");
                // Without this check, a worker that ends late could clear the flag after a new
                // Start has already set it.
                if (thread == Thread.CurrentThread) // after Stop, a Start may have set it for the next thread
                {
                    _isRunning = false;
                }
            }
        }

        private static void LogSocketException(SocketException ex)
        {
            // An Interrupted error is logged as a normal stop, as Stop's socket close can produce
            // one.
            if (ex.SocketErrorCode == SocketError.Interrupted)
            {
                Logger.LogInfo("Datagram listener stopped");
            }
            else
            {
                Logger.LogException(ex);
            }
        }

        private void HandleDatagramReceive()
        {
            IPEndPoint ipEndPoint = null;
            byte[] bytes = udpClient.Receive(ref ipEndPoint);
            // Stop may have run while Receive was blocked, and a datagram that arrives then is not
            // dispatched.
            if (_isRunning)
            {
                Logger.LogDebug(
                    $"Message (udp) received from {StringMasker.MaskIpAddress(ipEndPoint.Address.ToString())}:{ipEndPoint.Port}");
                DatagramReceived?.Invoke(ipEndPoint, bytes);
            }
        }

        private void ResetUdpClient()
        {
            lock (this)
            {
                Logger.LogInfo("[+]");
                Logger.LogInfo($"ResetUdpClient {Port}");
                int port = Port;
                udpClient.Close();
                udpClient.Dispose();
                udpClient = new UdpClient(port);
                Logger.LogInfo("[-]");
            }
        }

        private void ResetThread()
        {
            Logger.LogInfo("[+]");
            // Waits at most 100 ms for the old worker before replacing it. A Thread object can be
            // started only once.
            thread?.Join(JoinThreadTimeout);
            cancellationTokenSource?.Cancel();
            thread = new Thread(Execute);
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            Logger.LogInfo("[-]");
        }
    }
}
