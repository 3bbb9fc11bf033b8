namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// Holds the connection response received by target device.
    /// </summary>
    internal class ResponseConnectionInfo
    {
        /// <summary>
        /// Plain data holder with no validation; unset fields keep their type defaults.
        /// </summary>
        internal string DeviceBtMac { get; set; }
        internal int Port { get; set; }
        internal int Status { get; set; }
        internal int NetworkType { get; set; }
        internal int RequiredWifiInterface { get; set; }
    }
}
