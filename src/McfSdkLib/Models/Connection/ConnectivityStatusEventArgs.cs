/*
 * Carries an overall connectivity status plus separate Wi-Fi and Ethernet statuses, all freely
 * settable.
 */
using McfSdkLib.Models.Enums;
using System;

namespace McfSdkLib.Models.Connection
{
    public class ConnectivityStatusEventArgs : EventArgs
    {
        public ConnectivityStatus Status { get; set; }
        public ConnectivityStatus WifiStatus { get; set; }
        public ConnectivityStatus EthernetStatus { get; set; }
    }
}
