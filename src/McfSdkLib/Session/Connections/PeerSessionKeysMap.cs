using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using McfSdkLib.Logging;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Support;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// Holds the connected peer id and its shared keys
    /// </summary>
    internal class PeerSessionKeysMap
    {
        /// <summary>
        /// One key per pair of connected devices, stored only as (newer device, earlier device);
        /// GetSessionKey looks up both orders.
        /// </summary>
        internal ConcurrentDictionary<Tuple<string, string>, byte[]> DeviceSessionKeyMap
        {
            get;
            private set;
        }

        /// <summary>
        /// Plain list, so membership checks are linear.
        /// </summary>
        internal List<string> ConnectedDeviceIds { get; private set; }

        internal PeerSessionKeysMap()
        {
            DeviceSessionKeyMap = new ConcurrentDictionary<Tuple<string, string>, byte[]>();
            ConnectedDeviceIds = new List<string>();
        }

        /// <summary>
        /// Add peer to connected devices (when a device is successfully connected)
        /// </summary>
        /// <param name="newDeviceId"></param>
        internal bool AddPeer(string newDeviceId)
        {
            Logger.LogDebug("[+]");

            // Duplicate adds are refused, so each pair of devices gets a single key.
            if (ConnectedDeviceIds.Contains(newDeviceId))
            {
                Logger.LogError($"Device {StringMasker.MaskDeviceId(newDeviceId)} is already added.");
                Logger.LogDebug("[-]");
                return false;
            }

            // Generate random session key for this device to all stored devices
            foreach (var storedDeviceId in ConnectedDeviceIds)
            {
                // A fresh key per pair: adding a third device to two listed ones creates two keys,
                // one with each.
                var randomSessionKey = CryptographyHelper.CreateSessionKey();

                if (!DeviceSessionKeyMap.TryAdd(Tuple.Create(newDeviceId, storedDeviceId), randomSessionKey))
                {
                    // Roll back (RemovePeer removes the keys of listed peers only)
                    ConnectedDeviceIds.Add(newDeviceId);
                    // Besides the keys made earlier in this loop, this also drops any other stored
                    // key that names this device.
                    RemovePeer(newDeviceId);

                    Logger.LogError($"Could not add device: {StringMasker.MaskDeviceId(newDeviceId)}; session key already created, internal error.");
                    Logger.LogDebug("[-]");
                    return false;
                }
            }
            // Add peer
            ConnectedDeviceIds.Add(newDeviceId);

            Logger.LogDebug("[-]");
            return true;
        }

        /// <summary>
        /// Remove peer from connected devices
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        internal bool RemovePeer(string deviceId)
        {
            Logger.LogDebug("[+]");

            if (!ConnectedDeviceIds.Contains(deviceId))
            {
                Logger.LogError($"Device {StringMasker.MaskDeviceId(deviceId)} is not added.");
                Logger.LogDebug("[-]");
                return false;
            }

            // Remove peer from list
            ConnectedDeviceIds.Remove(deviceId);

            // Remove all stored keys for this peer
            foreach (var key in DeviceSessionKeyMap.Keys.Where((pair) => { return pair.Item1 == deviceId || pair.Item2 == deviceId; }))
            {
                // Keys is a snapshot, so removing entries while looping over it is allowed.
                if (!DeviceSessionKeyMap.TryRemove(key, out var _))
                {
                    Logger.LogError($"Could not remove device: {StringMasker.MaskDeviceId(deviceId)}.");
                    Logger.LogDebug("[-]");
                    return false;
                }
            }

            Logger.LogDebug("[-]");
            return true;
        }

        /// <summary>
        /// Get session key between device ids
        /// </summary>
        /// <param name="deviceId1"></param>
        /// <param name="deviceId2"></param>
        /// <returns></returns>
        internal byte[] GetSessionKey(string deviceId1, string deviceId2)
        {
            Logger.LogDebug("[+]");

            // Stays null when no key exists for the pair, including equal ids or an unlisted
            // device.
            byte[] sessionKey = null;

            var deviceIdkeyPair = Tuple.Create(deviceId1, deviceId2);
            if (DeviceSessionKeyMap.ContainsKey(deviceIdkeyPair))
            {
                sessionKey = DeviceSessionKeyMap[deviceIdkeyPair];
            }
            else
            {
                // Invert the device ids to find session key
                deviceIdkeyPair = Tuple.Create(deviceId2, deviceId1);
                // Pairs are stored in one order only, so the reversed order is tried as well.
                if (DeviceSessionKeyMap.ContainsKey(deviceIdkeyPair))
                {
                    sessionKey = DeviceSessionKeyMap[deviceIdkeyPair];
                }
            }

            Logger.LogDebug("[-]");
            return sessionKey;
        }
    }
}
