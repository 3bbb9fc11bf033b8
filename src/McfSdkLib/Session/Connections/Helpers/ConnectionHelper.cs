/*
 * Small wrappers that turn TcpClient and protobuf stream failures into a null result plus a log
 * entry, so callers can test for null instead of catching.
 */
using McfSdkLib.Session.Packet;
using McfSdkLib.Logging;
using System;
using System.IO;
using System.Net.Sockets;

namespace McfSdkLib.Session.Connections.Helpers
{
    internal class ConnectionHelper
    {
        /// <summary>
        /// Returns null for a null client, and for one whose GetStream throws because it is not
        /// connected or already disposed.
        /// </summary>
        internal static NetworkStream GetNetworkStream(TcpClient tcpClient)
        {
            if (tcpClient == null)
            {
                Logger.LogWarn("Invalid TcpClient");
                return null;
            }

            try
            {
                return tcpClient.GetStream();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads one length-delimited ContinuityPacket; any exception yields null, and an
        /// IOException is logged only as a warning because it follows a closed session or socket.
        /// </summary>
        internal static ContinuityPacket TryParseContinuityPacket(NetworkStream stream)
        {
            try
            {
                return ContinuityPacket.Parser.ParseDelimitedFrom(stream);
            }
            catch (IOException)
            {
                Logger.LogWarn("Caused after closing session/socket. No action is required.");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }
    }
}
