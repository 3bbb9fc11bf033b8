/*
 * Builds a one-line log entry for an outgoing TCP message, recording its id, the send timestamp,
 * whether Nagle's algorithm is off, and the local and remote endpoints.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace McfSdkLib.Extensions
{
    internal static class TcpClientExtensions
    {
        internal static string GenerateSendMessageLog(this TcpClient socket, int messageId)
        {
            if (socket == null)
            {
                return string.Empty;
            }

            var optimized = socket.NoDelay ? "LowDelay" : "MaxThroughput";
            // Milliseconds since the Unix epoch, computed from UTC now.
            var timestamp = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            // "-1" and -1 stand in when the socket or an endpoint is unavailable.
            var localIp = ((IPEndPoint)socket.Client?.LocalEndPoint)?.Address.ToString() ?? "-1";
            var localPort = ((IPEndPoint)socket.Client?.LocalEndPoint)?.Port ?? -1;
            var remoteIp = ((IPEndPoint)socket.Client?.RemoteEndPoint)?.Address.ToString() ?? "-1";
            var remotePort = ((IPEndPoint)socket.Client?.RemoteEndPoint)?.Port ?? -1;

            // Each "{{{{" in the interpolated string produces a literal "{{", giving for example
            // "Package ID: 5 {{[I=5;T=...;O=LowDelay;EP=...]}}".
            return $"Package ID: {messageId} {{{{[I={messageId};T={timestamp};O={optimized};EP={localIp}:{localPort}-{remoteIp}:{remotePort}]}}}}";
        }
    }
}
