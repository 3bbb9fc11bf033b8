namespace McfSdkLib.Models.Enums
{
    /// <summary>
    /// State of the stream server (native WrapperCLI.StreamServer). Closed is 3000, the status code
    /// that the server's ServerStatus command sends to its client when it closes.
    /// </summary>
    public enum StreamServerStatus
    {
        /// <summary>
        /// Values are grouped by thousands: 1xxx is opened, 2xxx are connected states, and 3xxx is
        /// closed.
        /// </summary>
        Opened = 1000,
        Connected = 2000,
        Playing = 2001,
        Paused = 2002,
        Closed = 3000,
    }

    /// <summary>
    /// State of the RTP stream client (native ClientWrapperCLI.StreamClient).
    /// </summary>
    public enum RtpStatus
    {
        /// <summary>
        /// Values are implicit, from Wait 0 to Stop 4.
        /// </summary>
        Wait,
        Connect,
        Play,
        Pause,
        Stop,
    }

    public enum RtpPacketLossStrategy
    {
        PreferImageQuality,
        PreferLowLatency,
    }
}
