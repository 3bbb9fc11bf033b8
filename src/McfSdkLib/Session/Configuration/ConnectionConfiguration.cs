
/*
 * Holds process-wide connection timeouts: 10 s for connecting and 4 s for updating the peer list.
 * Any code can overwrite either value at run time.
 */
namespace McfSdkLib.Session.Configuration
{
    internal static class ConnectionConfiguration
    {
        private const int CONNECTION_TIMEOUT_IN_MILLISECONDS = 10000;
        private const int UPDATE_PEER_LIST_TIMEOUT_IN_MILLISECONDS = 4000;

        internal static int ConnectionTimeoutInMilliseconds { get; set; } = CONNECTION_TIMEOUT_IN_MILLISECONDS;
        internal static int UpdatePeerListTimeoutInMilliseconds { get; set; } = UPDATE_PEER_LIST_TIMEOUT_IN_MILLISECONDS;
    }
}
