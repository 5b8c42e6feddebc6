using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Disposable  object for tracing enter and exit of function
    /// </summary>
    public sealed class TraceSourceEntryExit : IDisposable
    {
        private readonly System.Diagnostics.TraceSource m_traceSource = null;
        private readonly string m_message = null;
        /// <summary>
        /// Initializes the <see cref="TraceSourceEntryExit"/>
        /// </summary>
        /// <param name="traceSource">trace source</param>
        /// <param name="message">The calling member name.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceEntryExit(System.Diagnostics.TraceSource traceSource, [CallerMemberName] string message = "")
        {
            m_traceSource = traceSource;
            m_message = message;
            // The entry line is written from the constructor, so creating the object is itself the
            // trace point, and Dispose writes the matching exit line.
            Trace("Enter: ");
        }

        /// <summary>
        /// Initializes the <see cref="TraceSourceEntryExit"/>
        /// </summary>
        /// <param name="traceSource">trace source</param>
        /// <param name="format">A composite format string that formats the message.</param>
        /// <param name="args">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceEntryExit(System.Diagnostics.TraceSource traceSource, string format, params object[] args)
        {
            m_traceSource = traceSource;
            // Formatted once with the invariant culture, so the entry and exit text match and do
            // not vary with the thread's culture.
            m_message = string.Format(CultureInfo.InvariantCulture, format, args);
            Trace("Enter: ");
        }

        /// <summary>
        /// Calls the Verbose method of the <see cref="TraceSource"/>.
        /// </summary>
        public void Dispose()
        {
            // Each Dispose call writes another exit line; nothing guards against disposing twice.
            Trace("Exit: ");
        }

        /// <summary>
        /// The message of the ENTER/EXIT trace
        /// </summary>
        public string Message { get { return m_message; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Trace(string prefix)
        {
            if (m_traceSource != null)
            {
                // Re-checks the switch on every call, so a level change between entry and exit can
                // produce an entry line without an exit line, or the reverse.
                if ((m_traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) != 0)
                {
                    m_traceSource.TraceEvent(TraceEventType.Verbose, 0, prefix + m_message);
                }
            }
            else
            {
                // With no source, the text goes to the global Trace listeners as Information
                // rather than Verbose.
                System.Diagnostics.Trace.TraceInformation(prefix + m_message);
            }
        }
    }
}
