/*
 * Thrown by ConnectionState.EnsureIsConnecting; the generic overload catches it and returns its
 * fallback.
 */
using System;

namespace McfSdkLib.Session.Connections.States
{
    [Serializable()]
    internal class NotConnectingStateException : Exception
    {
        public NotConnectingStateException() : base() { }
    }
}
