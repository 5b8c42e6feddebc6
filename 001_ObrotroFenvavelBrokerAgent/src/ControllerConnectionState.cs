/*
 * Holds the connection mode as a one-shot state machine: it starts in Init, and a lookup table
 * allows exactly two moves, Init to Wcf and Init to WebSocket. EnableWcfMode and
 * EnableWebSocketMode both go through MoveNext, which refuses any command once the state has left
 * Init. The first successful call therefore fixes the mode for the object's life.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class ControllerConnectionState
    {
        public CbpConnectionState CurrentState { get; private set; }

        public bool StateChanged { get; private set; }

        private readonly Dictionary<CbpConnectionStateTransition, CbpConnectionState> _transitions;

        public ControllerConnectionState()
        {
            CurrentState = CbpConnectionState.Init;

            // Keys are compared by value through the nested transition class, so lookups with
            // freshly built instances match these entries.
            _transitions = new Dictionary<CbpConnectionStateTransition, CbpConnectionState>
            {
                { new CbpConnectionStateTransition(CbpConnectionState.Init, CbpConnectionStateCommand.EnableWcf), CbpConnectionState.Wcf },
                { new CbpConnectionStateTransition(CbpConnectionState.Init, CbpConnectionStateCommand.EnableWebSocket), CbpConnectionState.WebSocket }
             };
        }

        public CbpConnectionState GetNext(CbpConnectionStateCommand command)
        {
            var transition = new CbpConnectionStateTransition(CurrentState, command);
            CbpConnectionState state;
            // A pair missing from the table throws InvalidOperationException; MoveNext catches it
            // and leaves CurrentState unchanged.
            if (!_transitions.TryGetValue(transition, out state))
            {
                throw new InvalidOperationException("Invalid transition: " + CurrentState + " -> " + command);
            }
            return state;
        }

        public CbpConnectionState MoveNext(CbpConnectionStateCommand command)
        {
            // Example: after EnableWcfMode, a call to EnableWebSocketMode only logs and returns
            // Wcf, so a caller that needs the other mode must build a new instance.
            if (CurrentState != CbpConnectionState.Init)
            {
                Log.BrokerAgent.TraceInformation("ControllerConnectionFactory:ConnectionModeState.MoveNext(): CbpConnectionStateCommand {0} is not supported", command);
                return CurrentState;
            }

            try
            {
                var origState = CurrentState;
                CurrentState = GetNext(command);
                Log.BrokerAgent.TraceInformation("ControllerConnectionFactory:ConnectionModeState.MoveNext(): Move state from {0} to {1}", origState, CurrentState);
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("ControllerConnectionFactory:ConnectionModeState.MoveNext(): Exception is {0}", ex.ToString());
            }

            return CurrentState;
        }

        public void EnableWebSocketMode()
        {
            MoveNext(CbpConnectionStateCommand.EnableWebSocket);
        }

        public void EnableWcfMode()
        {
            MoveNext(CbpConnectionStateCommand.EnableWcf);
        }

        public void ResetStateChanged()
        {
            StateChanged = false;
        }

        internal class CbpConnectionStateTransition
        {
            private readonly CbpConnectionState _currentState;
            private readonly CbpConnectionStateCommand _command;

            public CbpConnectionStateTransition(CbpConnectionState currentState, CbpConnectionStateCommand command)
            {
                _currentState = currentState;
                _command = command;
            }

            /// <summary>
            /// Combines both fields with distinct multipliers so that pairs differing in either
            /// field usually land in different buckets. It must stay consistent with Equals for
            /// dictionary lookups to work.
            /// </summary>
            public override int GetHashCode()
            {
                return 13 + 17 * _currentState.GetHashCode() + 19 * _command.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var other = obj as CbpConnectionStateTransition;
                // as yields null for other types, so comparing with a non-transition object gives
                // false.
                return other != null && this._currentState == other._currentState && this._command == other._command;
            }
        }
    }
}
