using System;
using McfSdkLib.Logging;

namespace McfSdkLib.Session.Connections.States
{
    /// <summary>
    /// Connection state helper
    /// </summary>
    internal class ConnectionState
    {
        /// <summary>
        /// The current state of the peer.
        /// </summary>
        private PeerState currentState = PeerState.Disconnected;

        /// <summary>
        /// Create a new control ConnectionState instance that is based on the specified state.
        /// </summary>
        /// <param name="state">The state this connection should be based on.</param>
        internal ConnectionState(PeerState state = PeerState.Disconnected)
        {
            this.currentState = state;
        }

        /// <summary>
        /// Transitions the `ConnectionState` into `ConnectionState.Disconnected`.
        /// </summary>
        /// <param name="processor">The event processor to invoke if state is changed.</param>
        /// <param name="idempotent">True if exceptions should be supressed if the state was already the target state.</param>
        /// <returns></returns>
        public bool GoToDisconnected(EventProcessor processor, bool idempotent = false)
        {
            // The state is read and changed under the lock. Logging and the processor run after
            // the lock is released, so a slow handler does not block other callers.
            PeerState current;

            lock (this)
            {
                current = currentState;
                // Only Disconnecting may move to Disconnected; leaving Connecting goes through
                // RollbackToDisconnectedIfConnecting.
                switch (currentState)
                {
                    case PeerState.Disconnected:
                        // When the state is already Disconnected, this returns false with no event
                        // if idempotent, otherwise it throws.
                        if (!idempotent)
                            throw new InvalidStateTransitionExeption(currentState, PeerState.Disconnected);

                        return false;

                    case PeerState.Connected:
                    case PeerState.Connecting:
                        throw new InvalidStateTransitionExeption(currentState, PeerState.Disconnected);

                    case PeerState.Disconnecting:
                        currentState = PeerState.Disconnected;
                        break;
                }
            }

            Logger.LogInfo($"[Connection State]: {current} ==> {PeerState.Disconnected}");
            processor.Invoke(current, PeerState.Disconnected);

            return true;
        }

        /// <summary>
        /// Runs the action and returns the result if the connection was in the `Disconnected`-state.
        /// Returns the default value if the connection was not in the `Disconnected`-state.
        /// </summary>
        /// <typeparam name="T">The type of result to return.</typeparam>
        /// <param name="func">The action to run if the state was `Disconnected`.</param>
        /// <param name="onErrorValue">The default value to return if the state was not `Disconnected`.</param>
        /// <returns></returns>
        public T EnsureIsDisconnected<T>(Func<T> func, T onErrorValue)
        {
            // Only NotDisconnectedStateException becomes onErrorValue; exceptions from func
            // propagate. The lock is released before func runs, so the state can change while func
            // runs.
            try
            {
                EnsureIsDisconnected();
                return func();
            }
            catch (NotDisconnectedStateException)
            {
                return onErrorValue;
            }
        }

        /// <summary>
        /// Ensures that the connection is in the `Disconnected`-state and throws an exception if
        /// the connection is not in the `Disconnected`-state.
        /// </summary>
        public void EnsureIsDisconnected()
        {
            // The Is... properties read the field without locking; these Ensure methods take the
            // lock for the check.
            lock (this)
            {
                if (!IsDisconnected)
                    throw new NotDisconnectedStateException();
            }
        }

        /// <summary>
        /// Indicates if the current state represents a `Disconnected` state.
        /// </summary>
        /// <value></value>
        public bool IsDisconnected => currentState == PeerState.Disconnected;

        /// <summary>
        /// Transitions the `ConnectionState` into `ConnectionState.Connected`.
        /// </summary>
        /// <param name="processor">The event processor to invoke if state is changed.</param>
        /// <param name="idempotent">True if exceptions should be supressed if the state was already the target state.</param>
        /// <returns></returns>
        public bool GoToConnected(EventProcessor processor, bool idempotent = false)
        {
            PeerState current;

            lock (this)
            {
                current = currentState;
                // Connected can only be reached from Connecting.
                switch (currentState)
                {
                    case PeerState.Connected:
                        // When the state is already Connected, this returns false with no event if
                        // idempotent, otherwise it throws.
                        if (!idempotent)
                            throw new InvalidStateTransitionExeption(currentState, PeerState.Connected);

                        return false;

                    case PeerState.Disconnecting:
                    case PeerState.Disconnected:
                        throw new InvalidStateTransitionExeption(currentState, PeerState.Connected);

                    case PeerState.Connecting:
                        currentState = PeerState.Connected;
                        break;

                }
            }

            Logger.LogInfo($"[Connection State]: {current} ==> {PeerState.Connected}");
            processor.Invoke(current, PeerState.Connected);

            return true;
        }

        /// <summary>
        /// Runs the action and returns the result if the connection was in the `Connected`-state.
        /// Returns the default value if the connection was not in the `Connected`-state.
        /// </summary>
        /// <typeparam name="T">The type of result to return.</typeparam>
        /// <param name="func">The action to run if the state was `Connected`.</param>
        /// <param name="onErrorValue">The default value to return if the state was not `Connected`.</param>
        /// <returns></returns>
        public T EnsureIsConnected<T>(Func<T> func, T onErrorValue)
        {
            try
            {
                EnsureIsConnected();
                return func();
            }
            catch (NotConnectedStateException)
            {
                return onErrorValue;
            }
        }

        /// <summary>
        /// Ensures that the connection is in the `Connected`-state and throws an exception if
        /// the connection is not in the `Connected`-state.
        /// </summary>
        public void EnsureIsConnected()
        {
            lock (this)
            {
                if (!IsConnected)
                    throw new NotConnectedStateException();
            }
        }

        /// <summary>
        /// Indicates if the current state represents a `Connected` state.
        /// </summary>
        /// <value></value>
        public bool IsConnected => currentState == PeerState.Connected;

        /// <summary>
        /// Transitions the `ConnectionState` into `ConnectionState.Disconnecting`.
        /// </summary>
        /// <param name="processor">The event processor to invoke if state is changed.</param>
        /// <param name="idempotent">True if exceptions should be supressed if the state was already the target state.</param>
        /// <returns></returns>
        public bool GoToDisconnecting(EventProcessor processor, bool idempotent = false)
        {
            PeerState current;

            lock (this)
            {
                current = currentState;
                // This transition never throws: a repeated request logs and returns false. An
                // already Disconnected state logs an error even when idempotent.
                switch (currentState)
                {
                    case PeerState.Disconnecting:
                        if (!idempotent)
                        {
                            Logger.LogError("This device is already disconnecting...");
                        }
                        return false;

                    case PeerState.Disconnected:
                        Logger.LogError("This device is already disconnected.");
                        return false;

                    case PeerState.Connected:
                    case PeerState.Connecting:
                        // Both Connected and an unfinished Connecting may begin disconnecting.
                        currentState = PeerState.Disconnecting;
                        break;
                }
            }

            Logger.LogInfo($"[Connection State]: {current} ==> {PeerState.Disconnecting}");
            processor.Invoke(current, PeerState.Disconnecting);

            return true;
        }

        /// <summary>
        /// Runs the action and returns the result if the connection was in the `Disconnecting`-state.
        /// Returns the default value if the connection was not in the `Disconnecting`-state.
        /// </summary>
        /// <typeparam name="T">The type of result to return.</typeparam>
        /// <param name="func">The action to run if the state was `Disconnecting`.</param>
        /// <param name="onErrorValue">The default value to return if the state was not `Disconnecting`.</param>
        /// <returns></returns>
        public T EnsureIsDisconnecting<T>(Func<T> func, T onErrorValue)
        {
            try
            {
                EnsureIsDisconnecting();
                return func();
            }
            catch (NotDisconnectingStateException)
            {
                return onErrorValue;
            }
        }

        /// <summary>
        /// Ensures that the connection is in the `Disconnecting`-state and throws an exception if
        /// the connection is not in the `Disconnecting`-state.
        /// </summary>
        public void EnsureIsDisconnecting()
        {
            lock (this)
            {
                if (!IsDisconnecting)
                    throw new NotDisconnectingStateException();
            }
        }

        /// <summary>
        /// Indicates if the current state represents a `Disconnecting` state.
        /// </summary>
        /// <value></value>
        public bool IsDisconnecting => currentState == PeerState.Disconnecting;

        /// <summary>
        /// Transitions the `ConnectionState` into `ConnectionState.Connecting`.
        /// </summary>
        /// <param name="processor">The event processor to invoke if state is changed.</param>
        /// <param name="idempotent">True if exceptions should be supressed if the state was already the target state.</param>
        /// <returns></returns>
        public bool GoToConnecting(EventProcessor processor, bool idempotent = false)
        {
            PeerState current;

            lock (this)
            {
                current = currentState;
                // A reconnect may start from Disconnected or from a Disconnecting that has not
                // finished; Connected throws.
                switch (currentState)
                {
                    case PeerState.Connecting:
                        // When the state is already Connecting, this returns false with no event
                        // if idempotent, otherwise it throws.
                        if (!idempotent)
                            throw new InvalidStateTransitionExeption(currentState, PeerState.Connecting);

                        return false;

                    case PeerState.Connected:
                        throw new InvalidStateTransitionExeption(currentState, PeerState.Connecting);

                    case PeerState.Disconnecting:
                    case PeerState.Disconnected:
                        currentState = PeerState.Connecting;
                        break;
                }
            }

            Logger.LogInfo($"[Connection State]: {current} ==> {PeerState.Connecting}");
            processor.Invoke(current, PeerState.Connecting);

            return true;
        }

        /// <summary>
        /// Runs the action and returns the result if the connection was in the `Connecting`-state.
        /// Returns the default value if the connection was not in the `Connecting`-state.
        /// </summary>
        /// <typeparam name="T">The type of result to return.</typeparam>
        /// <param name="func">The action to run if the state was `Connecting`.</param>
        /// <param name="onErrorValue">The default value to return if the state was not `Connecting`.</param>
        /// <returns></returns>
        public T EnsureIsConnecting<T>(Func<T> func, T onErrorValue)
        {
            try
            {
                EnsureIsConnecting();
                return func();
            }
            catch (NotConnectingStateException)
            {
                return onErrorValue;
            }
        }

        /// <summary>
        /// Ensures that the connection is in the `Connecting`-state and throws an exception if
        /// the connection is not in the `Connecting`-state.
        /// </summary>
        public void EnsureIsConnecting()
        {
            lock (this)
            {
                if (!IsConnecting)
                    throw new NotConnectingStateException();
            }
        }

        /// <summary>
        /// Indicates if the current state represents a `Connecting` state.
        /// </summary>
        /// <value></value>
        public bool IsConnecting => currentState == PeerState.Connecting;

        /// <summary>
        /// Check if current state is `Connecting` before moving into `Disconnected`.
        /// </summary>
        /// <param name="processor"></param>
        public bool RollbackToDisconnectedIfConnecting(EventProcessor processor)
        {
            // Unlike GoToDisconnected, this skips the Disconnecting step. Any other state is left
            // unchanged and returns false with no event.
            var changed = false;

            lock (this)
            {
                if (currentState == PeerState.Connecting)
                {
                    currentState = PeerState.Disconnected;
                    changed = true;
                }
            }

            if (changed)
            {
                Logger.LogInfo($"[Connection State]: {PeerState.Connecting} ==> {PeerState.Disconnected}");
                processor.Invoke(PeerState.Connecting, PeerState.Disconnected);
            }

            return changed;
        }

        public override string ToString()
        {
            return $"{currentState}";
        }

        /// <summary>
        /// Reads the field without the lock; a null ConnectionState throws NullReferenceException.
        /// </summary>
        public static implicit operator PeerState(ConnectionState state) => state.currentState;
    }
}
