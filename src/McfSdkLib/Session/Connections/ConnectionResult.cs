/*
 * Result object that pairs a numeric error code with a connection. WithError builds a failure
 * result whose Connection stays null.
 */
using McfSdkLib.Interface;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session.Connections {
    internal class ConnectionResult : IConnectionResult
    {
        public int Error { get; internal set; }
        public IConnection Connection { get; internal set; }

        public static IConnectionResult WithError(ErrorCode error)
        {
            return new ConnectionResult
            {
                Error = (int)error
            };
        }
    }
}
