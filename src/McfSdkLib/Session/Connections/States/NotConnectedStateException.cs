/*
 * Thrown by ConnectionState.EnsureIsConnected; the generic overload catches it and returns its
 * fallback.
 */
using System;

namespace McfSdkLib.Session.Connections.States
{
    [Serializable()]
    internal class NotConnectedStateException : Exception
    {
        public NotConnectedStateException() : base() { }
    }
}
