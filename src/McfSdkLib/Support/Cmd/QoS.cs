using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace McfSdkLib.Support.Cmd
{
    /// <summary>
    /// Builds the PowerShell commands of the Windows QoS policies (NetQos module) that mark a socket's traffic
    /// with a DSCP value: the policy matches this application, the socket's protocol and its ports.
    /// A new policy first removes any policy of the same name, so a socket's policy can be made again.
    /// </summary>
    internal static class QoS
    {
        /// <param name="name">policy name</param>
        /// <param name="socket">the socket whose traffic is marked (its local and, when connected, remote port)</param>
        /// <param name="dscp">DSCP value, 0 to 63</param>
        /// <param name="activeStore">true: the policy lives in the active store (not kept across reboots)</param>
        /// <exception cref="System.ObjectDisposedException">the socket is closed</exception>
        internal static string NewPolicy(string name, Socket socket, byte dscp, bool activeStore)
        {
            // Any protocol other than UDP is matched as TCP.
            string protocol = socket.ProtocolType == ProtocolType.Udp ? "UDP" : "TCP";
            // An unbound socket has no local port, so no source-port condition is added and the
            // policy matches all of the application's traffic of that protocol.
            int localPort = (socket.LocalEndPoint as IPEndPoint)?.Port ?? 0;
            // Only a connected TCP socket gets a destination-port condition.
            int remotePort = socket.ProtocolType == ProtocolType.Tcp && socket.Connected ? (socket.RemoteEndPoint as IPEndPoint)?.Port ?? 0 : 0;

            // DSCP keeps only its low six bits: 0xEF becomes 47.
            string command = RemovePolicy(name, activeStore) + $"; New-NetQosPolicy -Name {Quote(name)} -AppPathNameMatchCondition {Quote(ApplicationPath())}"
                + $" -IPProtocolMatchCondition {protocol}"
                + (localPort > 0 ? $" -IPSrcPortMatchCondition {localPort}" : string.Empty)
                + (remotePort > 0 ? $" -IPDstPortMatchCondition {remotePort}" : string.Empty)
                + $" -DSCPAction {dscp & 0x3F} -NetworkProfile All";

            return command + Store(activeStore);
        }

        /// <param name="name">policy name</param>
        /// <param name="activeStore">true: the policy is in the active store</param>
        internal static string RemovePolicy(string name, bool activeStore)
        {
            // SilentlyContinue keeps the command going when no policy of that name exists.
            return $"Remove-NetQosPolicy -Name {Quote(name)}" + Store(activeStore) + " -ErrorAction SilentlyContinue";
        }

        private static string Store(bool activeStore)
        {
            return (activeStore ? " -PolicyStore ActiveStore" : string.Empty) + " -Confirm:$false";
        }

        private static string ApplicationPath()
        {
            // Launched through an apphost (or dotnet), the entry assembly is a library: the policy matches the running executable
            string path = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                using Process process = Process.GetCurrentProcess();
                path = process.MainModule?.FileName ?? string.Empty;
            }
            // Only the file name is matched, such as "App.exe", not the full path.
            return Path.GetFileName(path);
        }

        private static string Quote(string value)
        {
            // In PowerShell single quotes a quote is doubled, so a'b becomes 'a''b'. A null value
            // gives ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
