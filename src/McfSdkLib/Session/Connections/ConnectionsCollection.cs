/*
 * Keeps connections keyed by device id and also records the order in which they were added. It
 * derives the Wi-Fi interface and topology of a connected entry, falling back to invalid or
 * not-selected defaults when none applies.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using McfSdkLib.Models.Policy;

namespace McfSdkLib.Session.Connections
{
    internal class ConnectionsCollection : ConcurrentDictionary<string, Connection>
    {
        internal List<Connection> OrderedConnections { get; private set; } = new List<Connection>();

        /// <summary>
        /// Hides the base method with new, so the ordered list stays in step only when callers use
        /// a ConnectionsCollection reference. The base add runs inside the lock, so list order
        /// matches successful insertion order, and a duplicate key adds nothing to the list.
        /// </summary>
        public new bool TryAdd(string key, Connection value) {
            lock (OrderedConnections) {
                if (!base.TryAdd(key, value)) {
                    return false;
                }
                OrderedConnections.Add(value);
            }
            return true;
        }

        public new bool TryRemove(string key, out Connection value) {
            // Removal from the dictionary happens before the lock is taken. If the key was absent,
            // value is null and the list is left unchanged.
            var removed = base.TryRemove(key, out value);
            lock (OrderedConnections) {
                OrderedConnections.Remove(value);
            }
            return removed;
        }

        internal WifiNetworkInterface ConnectedWifiInterface => GetConnectedOrDefault()?.SelectedWifiInterface ??
                                                                WifiNetworkInterface.Invalid;

        internal NetworkTopology ConnectedTopology => GetConnectedOrDefault()?.SelectedNetworkTopology ??
                                                      NetworkTopology.NotSelected;

        internal NetworkTopology GetNetworkTopology(string deviceId)
        {
            // An unknown device id gives NotSelected rather than throwing.
            return !TryGetValue(deviceId, out var connection) ?
                       NetworkTopology.NotSelected : connection.SelectedNetworkTopology;
        }

        private Connection GetConnectedOrDefault()
        {
            // Follows dictionary enumeration order, not OrderedConnections order. With no
            // connected entry, FirstOrDefault yields a default pair whose Value is null, which the
            // properties above map to their fallbacks.
            return this.FirstOrDefault(connection => connection.Value.IsConnected()).Value;
        }
    }
}
