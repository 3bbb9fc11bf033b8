/*
 * Defines the two states of a session, Closed and Opened, and the event data that reports a change
 * from an old state to a new one.
 */
using System;

namespace McfSdkLib.Session.States
{
    public enum SessionState
    {
        Closed,
        Opened
    }

    public class SessionStateChangedEventArgs : EventArgs
    {
        internal SessionStateChangedEventArgs(SessionState oldState, SessionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public SessionState OldState { get; }
        public SessionState NewState { get; }
    }
}
