using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// This is returned by EntryExit methods in ITraceProvider.
    /// This instance traces the Exit 
    /// </summary>
    public sealed class TraceProviderEntryExit : EntryExitTracker, IDisposable
    {
        /// <summary>
        /// Internal constructor so that the EntryExit gateway methods are the only ones who can create an instance.
        /// This instance traces Exit
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderEntryExit(ITraceProvider traceProvider, [CallerMemberName] string message = "")
            : base(traceProvider, message) { }



        /// <summary>
        /// Internal constructor so that the EntryExit gateway methods are the only ones who can create an instance.
        /// This instance traces Exit
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderEntryExit(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] string message = "")
            : base(traceProvider, traceContext, message) { }

        /// <summary>
        /// Traces Exit
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            // Each Dispose call writes one Exit line and changes no state here. A null context
            // selects the provider overload that takes none.
            if (m_traceContext == null)
            {
                // The message defaults to the caller's member name, so a call from Run traces
                // "Exit: Run".
                m_provider.TraceEntryExit("Exit: " + m_message);
            }
            else
            {
                // Same text as above, with the stored context passed along.
                m_provider.TraceEntryExit(m_traceContext, "Exit: " + m_message);
            }
        }
    }
}
