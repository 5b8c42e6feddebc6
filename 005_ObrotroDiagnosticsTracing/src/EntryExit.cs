using System.Runtime.CompilerServices;
using System.Globalization;
using System.Threading;
using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Base class for entry/exit tracking. Do not instantiate this class.
    /// Instead use either TraceProviderEntryExit or InMemoryEntryExit.
    /// </summary>
    public abstract class EntryExitTracker : IDisposable
    {
        /// <summary>
        /// Set once by the constructors; both Dispose implementations read it to route the exit
        /// record.
        /// </summary>
        internal ITraceProvider m_provider;
        /// <summary>
        /// May be replaced or set to null through TraceContext; TraceProviderEntryExit.Dispose then
        /// falls back to the overload without a context.
        /// </summary>
        internal TC             m_traceContext;
        internal String         m_message;

        /// <summary>
        /// Constructor using the calling method name as the traced message
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntryExitTracker(ITraceProvider traceProvider, [CallerMemberName] String message = "")
        {
            this.m_provider = traceProvider;
            // The context is built from the raw message, so its time and thread are those of
            // construction (entry), not of Dispose (exit).
            this.m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, message);
            this.m_message = message;
        }

        /// <summary>
        /// Constructor using the calling method name as the traced message
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntryExitTracker(ITraceProvider traceProvider, String format, params object[] args)
        {
            this.m_provider = traceProvider;
            this.m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, format, args);
            // Formatting happens once at entry with the invariant culture, so the exit text does
            // not depend on the thread culture at exit time; a malformed format string throws
            // here, before any record is written.
            this.m_message = String.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntryExitTracker(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] String message = "")
        {
            this.m_provider = traceProvider;
            // The caller's context object is changed in place, not copied, so sharing one instance
            // between trackers makes all of them carry the last constructor's time and thread.
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            this.m_traceContext = traceContext;
            this.m_message = message;
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntryExitTracker(ITraceProvider traceProvider, TC traceContext, String format, params object[] args)
        {
            this.m_provider = traceProvider;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            this.m_traceContext = traceContext;
            this.m_message = String.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Return exit message
        /// </summary>
        public String Message { get { return m_message; } }

        /// <summary>
        /// Return / set trace context
        /// </summary>
        public TC TraceContext { get { return m_traceContext; } set { m_traceContext = value; } }


        /// <summary>
        /// Explicit and empty; the derived classes redeclare IDisposable and supply a public
        /// Dispose, so a using block on a derived type runs the derived Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }


    /// <summary>
    /// Provider based entry/exit using constructors to trace entry and call Dispose to trace exit.
    /// </summary>
    public sealed class TraceProviderEntryExit : EntryExitTracker, IDisposable
    {
        /// <summary>
        /// Constructor using the calling method name as the traced message
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderEntryExit(ITraceProvider traceProvider, [CallerMemberName] String message = "")
            : base(traceProvider, message)
        {
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderEntryExit(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] String message = "")
            : base(traceProvider, traceContext, message)
        {
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            if (m_traceContext == null)
            {
                // Only an exit line is written here; no constructor of this class writes an entry
                // line.
                this.m_provider.TraceEntryExit("Exit: " + m_message);
            }
            else
            {
                this.m_provider.TraceEntryExit(m_traceContext, "Exit: " + m_message);
            }
        }
    }


    /// <summary>
    /// In-memory based entry/exit using constructors to trace entry and call Dispose to trace exit.
    /// </summary>
    public sealed class InMemoryEntryExit : EntryExitTracker, IDisposable
    {
        /// <summary>
        /// Constructor using the calling method name as the traced message
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryEntryExit(ITraceProvider traceProvider, [CallerMemberName] String message = "")
            : base(traceProvider, message)
        {
            var buffer = InMemoryTracing.s_buffer;
            // Interlocked.Increment gives each writer its own slot number without a lock; the
            // modulo wraps it into the ring, so once the buffer is full the oldest record is
            // overwritten. Example: size 1024 and Slot moving to 1025 writes Records[1].
            buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Enter: " + m_message);
        }


        /// <summary>
        /// Constructor using the calling method name as the traced message
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryEntryExit(ITraceProvider traceProvider, String format, params object[] args)
            : base(traceProvider, format, args)
        {
            var buffer = InMemoryTracing.s_buffer;
            buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Enter: " + m_message);
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message associated with the stopwatch timing</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryEntryExit(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] String message = "")
            : base(traceProvider, traceContext, message)
        {
            var buffer = InMemoryTracing.s_buffer;
            // Unlike the overloads above, this one passes the caller's context so the record
            // carries the time and thread stamped in the base constructor.
            buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + m_message);
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryEntryExit(ITraceProvider traceProvider, TC traceContext, String format, params object[] args)
            : base(traceProvider, traceContext, format, args)
        {
            var buffer = InMemoryTracing.s_buffer;
            buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + m_message);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            var buffer = InMemoryTracing.s_buffer;
            // Uses m_traceContext, which may differ from the context passed at entry if
            // TraceContext was reassigned, and may be null.
            buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, m_traceContext, "Exit: " + m_message);
        }
    }
}
