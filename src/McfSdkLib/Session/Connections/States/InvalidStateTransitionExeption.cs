/*
 * Signals a peer-state move that ConnectionState forbids, such as Connected to Connecting, and
 * carries the state found and the state requested.
 */
using System;

namespace McfSdkLib.Session.Connections.States
{
    /// <summary>
    /// Thrown when the connection cannot transit to next state
    /// </summary>
    internal class InvalidStateTransitionExeption : Exception
    {
        public PeerState CurrentState { get; private set; }
        public PeerState NextState { get; private set; }

        public InvalidStateTransitionExeption(PeerState currentState, PeerState nextState)
        {
            CurrentState = currentState;
            NextState = nextState;
        }

        /// <summary>
        /// The constructor passes no message to the base, so this text is where both states are
        /// shown.
        /// </summary>
        public override string ToString()
        {
            return $"Connection tried to transit from {CurrentState} to {NextState} but it is a invalid transition!";
        }
    }
}
