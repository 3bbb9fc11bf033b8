/*
 * Keeps QoS marking in step with the session's sockets. Policies map a message type and traffic
 * type to a DSCP value, and sockets are registered by hash code. A 5-second timer turns the
 * differences into command strings and runs them in one batch through Hidden.Run. Mutators only
 * record data and raise the changed flag, and the timer does nothing until that flag is set. Each
 * socket's policy is named pol_ plus its hash code, so a later removal command can target the same
 * name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using McfSdkLib.Logging;
using McfSdkLib.Session.IO;
using McfSdkLib.Support;
using McfSdkLib.Support.Cmd;

namespace McfSdkLib.Session.Connections.Sockets
{
    internal class QoSManager
    {

        /// <summary>
        /// Name used in the policy key for UDP sockets.
        /// </summary>
        private const string UdpTrafficType = "Normal";
        private ConcurrentDictionary<string, QoSPolicy> policies = new ConcurrentDictionary<string, QoSPolicy>();
        /// <summary>
        /// Keyed by socket.GetHashCode(), the same number used in the pol_ policy name.
        /// </summary>
        private ConcurrentDictionary<int, QoSConnection> connections = new ConcurrentDictionary<int, QoSConnection>();
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Starts true, so the first tick runs a round.
        /// </summary>
        private bool changed = true;
        /// <summary>
        /// Hashes whose policy should be removed, filled by UnmanageSocket and by rounds that find
        /// a policy gone; guarded by locking the list itself.
        /// </summary>
        private List<int> removePolicyList = new List<int>();

        public QoSManager()
        {
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = true;
            timer.Interval = 5000;
            timer.Enabled = true;
            timer.Start();
        }

        ~QoSManager()
        {
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Builds a new-policy command for each connection whose key has a policy and that is not
        /// applied yet or was applied under another key. It builds a removal for each applied
        /// connection whose policy is gone, plus one for every queued removal. The timer is stopped
        /// meanwhile so rounds do not overlap, and on failure the flag is raised again so the next
        /// tick retries.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!changed)
            {
                return;
            }

            try
            {
                timer.Stop();
                changed = false; // a change made while this round runs is left for the next round

                List<string> commands = new List<string>();
                foreach (KeyValuePair<int, QoSConnection> connKV in connections)
                {
                    int hash = connKV.Key; // Do not remove! This protect any concurrent removal case.
                    QoSConnection conn = connKV.Value;

                    string policyId = Id(conn.MessageType, conn.TrafficType);
                    if (this.policies.ContainsKey(policyId))
                    {
                        if (!conn.Applied || conn.PolicyId != policyId)
                        {
                            QoSPolicy policy = this.policies[policyId];

                            try
                            {
                                // Marked applied only once the command string is built; a disposed
                                // socket is left unapplied.
                                commands.Add(QoS.NewPolicy($"pol_{hash}", conn.Socket, policy.Dscp, true));
                                conn.Applied = true;
                                conn.PolicyId = policyId;
                            }
                            catch (ObjectDisposedException)
                            {
                                // 'conn.Socket' is already invalid. We can safely ignore.
                            }
                        }
                    }
                    else if (conn.Applied)
                    {
                        lock (removePolicyList) removePolicyList.Add(hash);
                        conn.Applied = false;
                    }
                }

                int[] removals;
                lock (removePolicyList) removals = removePolicyList.ToArray();
                foreach (var hash in removals)
                {
                    commands.Add(QoS.RemovePolicy($"pol_{hash}", true));
                }

                if (commands.Count > 0)
                {
                    // The commands are joined with "; " and passed as one string.
                    Hidden.Run(string.Join("; ", commands), true);
                    Logger.LogWarn("All policies were applied this round!");
                }
                else
                {
                    Logger.LogError("No policies were applied this round!");
                }

                lock (removePolicyList) removePolicyList.RemoveRange(0, removals.Length); // the ones added meanwhile stay
            }
            catch (Exception ex)
            {
                changed = true;
                Logger.LogException(ex);
            }
            finally
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Replaces any policy already stored under the same key. Example: TCP with LowDelay gives
        /// the key TCP#LowDelay.
        /// </summary>
        public QoSManager AddPolicy(MessageType messageType, TrafficType trafficType, byte dscp)
        {
            var id = this.Id(messageType, trafficType);
            var policy = new QoSPolicy(dscp);

            this.policies[id] = policy;
            this.changed = true;

            return this;
        }

        /// <summary>
        /// Connections still marked applied under this key get a removal command in the next round.
        /// </summary>
        public QoSManager RemovePolicy(MessageType messageType, TrafficType trafficType)
        {
            string id = this.Id(messageType, trafficType);
            this.policies.TryRemove(id, out QoSPolicy policy);
            this.changed = true;

            return this;
        }

        public QoSManager Clear()
        {
            this.policies.Clear();
            this.changed = true;

            return this;
        }

        /// <summary>
        /// A null socket is ignored. Registering the same socket again replaces its entry with an
        /// unapplied one, so its policy is sent again.
        /// </summary>
        public bool ManageSocket(MessageType messageType, TrafficType trafficType, Socket socket)
        {
            if (socket == null)
            {
                return true;
            }

            var hash = socket.GetHashCode();
            this.connections[hash] = new QoSConnection(messageType, trafficType, socket);
            this.changed = true;

            return true;
        }

        /// <summary>
        /// A removal is always queued for the hash, even if no policy was ever applied to it.
        /// </summary>
        public bool UnmanageSocket(Socket socket)
        {
            if (socket == null)
            {
                return true;
            }

            var hash = socket.GetHashCode();
            this.connections.TryRemove(hash, out var conn);

            lock (removePolicyList) this.removePolicyList.Add(hash);
            this.changed = true;

            return true;
        }

        /// <summary>
        /// Covers the low-delay, UDP and max-throughput sockets of the connection; missing ones
        /// become null and UnmanageSocket ignores them.
        /// </summary>
        public bool UnmanageAll(Connection connection)
        {
            UnmanageSocket(connection?.LowDelay?.Socket?.Client);
            UnmanageSocket(connection?.udpClient?.Client);
            UnmanageSocket(connection?.MaxThroughput?.Socket?.Client);
            return true;
        }

        /// <summary>
        /// UDP always maps to Normal, so UDP sockets with different traffic types share one policy.
        /// </summary>
        private string Normalize(MessageType messageType, TrafficType tcpTrafficType)
        {
            if (messageType == MessageType.UDP)
            {
                return QoSManager.UdpTrafficType;
            }

            return tcpTrafficType.ToString();
        }

        /// <summary>
        /// Example: UDP with LowDelay gives the key UDP#Normal.
        /// </summary>
        private string Id(MessageType messageType, TrafficType trafficType)
        {
            return $"{messageType}#{Normalize(messageType, trafficType)}";
        }

        private class QoSPolicy
        {
            public byte Dscp { get; private set; }

            public QoSPolicy(byte dscp)
            {
                Dscp = dscp;
            }
        }

        private class QoSConnection
        {
            public MessageType MessageType { get; private set; }

            public TrafficType TrafficType { get; private set; }

            public Socket Socket { get; private set; }

            public bool Applied { get; set; }

            public string PolicyId { get; set; }

            public QoSConnection(MessageType messageType, TrafficType trafficType, Socket socket)
            {
                MessageType = messageType;
                TrafficType = trafficType;
                Socket = socket;
                Applied = false;
                PolicyId = string.Empty;
            }
        }
    }
}
