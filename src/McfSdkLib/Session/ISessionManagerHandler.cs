using McfSdkLib.Session.Connections.States;

namespace McfSdkLib.Session
{
    /// <summary>
    /// What the connections of a session hand back to the session manager.
    /// </summary>
    internal interface ISessionManagerHandler
    {
        void PeerStatusChanged(object sender, PeerStatusChangedEventArgs e);
    }
}
