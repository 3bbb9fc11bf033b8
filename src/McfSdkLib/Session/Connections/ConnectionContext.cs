/*
 * Holds what one connection knows of its peer: the Device and SessionContext it was built with,
 * plus an endpoint, a session key and a UDP port, which can be set after construction. DeviceId,
 * BluetoothMac and CommonValidator read through to Device and SessionContext on each access. The
 * constructor also creates a ConnectionLogger bound to this context.
 */
using System.Net;
using McfSdkLib.Common;
using McfSdkLib.Models;
using McfSdkLib.Support;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// What one connection knows of its peer: the device, its address, the session key and UDP port.
    /// </summary>
    internal class ConnectionContext
    {
        internal SessionContext SessionContext { get; }
        internal Device Device { get; }
        internal string DeviceId => Device.DeviceId;
        internal string BluetoothMac => Device.BtMac;
        internal IPEndPoint EndPoint { get; set; }
        internal byte[] SessionKey { get; set; }
        internal int PeerUdpPort { get; set; }
        internal ConnectionLogger Logger { get; }
        internal CommonValidator CommonValidator => SessionContext.CommonValidator;

        internal ConnectionContext(SessionContext sessionContext, Device device)
        {
            SessionContext = sessionContext;
            Device = device;
            Logger = new ConnectionLogger(this);
        }

        public override string ToString()
        {
            return $"[{Device.MaskedDeviceId}] {EndPoint.MaskIpAddress()}";
        }
    }
}
