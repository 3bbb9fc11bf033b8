/*
 * Thrown by ConnectionState.EnsureIsDisconnected; the generic overload catches it and returns its
 * fallback.
 */
using System;

namespace McfSdkLib.Session.Connections.States
{
    [Serializable()]
    internal class NotDisconnectedStateException : Exception
    {
        public NotDisconnectedStateException() : base() { }
    }
}
