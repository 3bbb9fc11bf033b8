/*
 * Thrown by ConnectionState.EnsureIsDisconnecting; the generic overload catches it and returns its
 * fallback.
 */
using System;

namespace McfSdkLib.Session.Connections.States
{
    [Serializable()]
    internal class NotDisconnectingStateException : Exception
    {
        public NotDisconnectingStateException() : base() { }
    }
}
