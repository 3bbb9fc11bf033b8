/*
 * Pre-connection states numbered from 1; 0 has no named member.
 */
namespace McfSdkLib.Models.Connection
{
    public enum PreConnectionStatus
    {
        Connected = 1,
        Connecting,
        Disconnected
    }
}
