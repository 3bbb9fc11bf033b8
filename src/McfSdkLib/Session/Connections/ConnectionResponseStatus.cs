/*
 * Accept or reject answer to a connection request, given to ResponseConnection.
 */
namespace McfSdkLib.Session.Connections
{
    public enum ConnectionResponseStatus
    {
        Accept,
        Reject
    }
}
