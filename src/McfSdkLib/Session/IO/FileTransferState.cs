/*
 * Stages and end results of a file transfer; None is zero.
 */
namespace McfSdkLib.Session.IO
{
    public enum FileTransferState
    {
        None,
        Requesting,
        Sending,
        Receiving,
        Success,
        Denied,
        Canceled,
        Failed,
        TimeOut
    }
}
