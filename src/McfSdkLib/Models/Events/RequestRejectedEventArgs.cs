/*
 * Event payload for a rejected request: the connection, the requested enable option and an integer
 * error code. The internal constructor sets all three, and the private setters keep them fixed.
 */
using McfSdkLib.Interface;
using McfSdkLib.Session.Packet.Streaming;
using System;

namespace McfSdkLib.Models.Events
{
    public class RequestRejectedEventArgs : EventArgs
    {
        public IConnection Connection { get; private set; }
        public EnableOptionType EnableOption { get; private set; }
        public int ErrorCode { get; private set; }

        internal RequestRejectedEventArgs(IConnection connection, EnableOptionType enableOption, int errorCode)
        {
            Connection = connection;
            EnableOption = enableOption;
            ErrorCode = errorCode;
        }
    }
}
