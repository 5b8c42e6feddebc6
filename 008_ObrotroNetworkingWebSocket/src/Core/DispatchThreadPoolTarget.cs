/*
 * Wraps an Action as an IDispatchThreadPoolTarget; Dispatch runs it on the calling thread.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    public class DispatchThreadPoolTarget : IDispatchThreadPoolTarget
    {
        private readonly Action m_action;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DispatchThreadPoolTarget(Action action)
        {
            // A null action is not rejected here; it throws NullReferenceException later, in
            // Dispatch.
            m_action = action;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispatch()
        {
            m_action();
        }
    }
}
