/*
 * Peer connection states, plus a delegate that receives the old and new states.
 */
namespace McfSdkLib.Session.Connections.States
{
    public enum PeerState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    internal delegate void EventProcessor(PeerState oldState, PeerState newState);
}
