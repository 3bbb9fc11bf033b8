using System.Collections.Concurrent;
using McfSdkLib.Models;

namespace McfSdkLib.Support
{
    /// <summary>
    /// The devices this process has learned of (discovery), by device id: the managers turn the
    /// device id an app gives into the device and its Bluetooth MAC, which is what the core knows.
    /// </summary>
    internal class DeviceMap
    {
        private readonly ConcurrentDictionary<string, Device> devices = new ConcurrentDictionary<string, Device>();

        internal void AddToDeviceMap(params Device[] newDevices)
        {
            if (newDevices == null)
            {
                return;
            }

            foreach (Device device in newDevices)
            {
                if (device != null && !string.IsNullOrEmpty(device.DeviceId) && !string.IsNullOrEmpty(device.BtMac))
                {
                    devices[device.DeviceId] = device;
                }
            }
        }

        internal bool IsValidDeviceId(string deviceId)
        {
            return !string.IsNullOrEmpty(deviceId) && devices.ContainsKey(deviceId);
        }

        internal Device GetDevice(string deviceId)
        {
            return !string.IsNullOrEmpty(deviceId) && devices.TryGetValue(deviceId, out Device device) ? device : null;
        }

        /// <returns>the device's Bluetooth MAC, or an empty string when the device is unknown</returns>
        internal string GetBluetoothMac(string deviceId)
        {
            return GetDevice(deviceId)?.BtMac ?? string.Empty;
        }

        internal void Clear()
        {
            devices.Clear();
        }
    }
}
