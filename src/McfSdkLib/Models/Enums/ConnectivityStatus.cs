namespace McfSdkLib.Models.Enums
{
    /// <summary>
    /// Continuity - Status
    /// </summary>
    public enum ConnectivityStatus
    {
        /// <summary>
        /// On is 0, so a default-initialized value reads as On.
        /// </summary>
        On,
        Off,
    }
}
