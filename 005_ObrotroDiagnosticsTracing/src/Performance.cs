using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Delegate allowing a callback on stopping of a PerformanceTracker
    /// </summary>
    /// <param name="performanceTracker">Basic performance tracker object</param>
    /// <returns>Returns the message to trace using the underlying performance tracker.  Can return null to suppress output.</returns>
    public delegate string PostStopAction(PerformanceTracker performanceTracker);


    /// <summary>
    /// Base class for performance timing, supporting likely inlined use.
    /// Do not instantiate this class.
    /// Instead use either TraceProviderStopwatch or InMemoryStopwatch.
    /// For the latter you can also use InMemoryStopwatchWithCallback.
    /// </summary>
    public abstract class PerformanceTracker : Stopwatch, IDisposable
    {
        /// <summary>
        /// Cancel sets this to null; Dispose reaches the provider only through the callback or
        /// message, which Cancel also clears.
        /// </summary>
        internal ITraceProvider         m_provider;
        internal TC                     m_traceContext;
        internal string                 m_message;
        /// <summary>
        /// Non-null only for the format/args constructors; Dispose uses it to choose between the
        /// plain "{Elapsed}" token and the escaped "{{Elapsed}}" token.
        /// </summary>
        internal Object[]               m_args;
        /// <summary>
        /// When set, this takes precedence over m_message in Dispose, whose return value decides
        /// the output.
        /// </summary>
        internal PostStopAction         m_postStopAction;

        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, string message)
        {
            m_provider = traceProvider;
            m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, message);
            m_message = message;
            // Start is the last step so the field setup is not included in the timed interval.
            Start();
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, string format, params Object[] args)
        {
            m_provider = traceProvider;
            m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, format, args);
            // Kept unformatted: the format is applied only at stop, after the elapsed time has
            // been substituted for the "{{Elapsed}}" token.
            m_message = format;
            m_args = args;
            Start();
        }


        /// <summary>
        /// Constructor using the specified post stop action callback and default trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, PostStopAction postStopAction)
        {
            m_provider = traceProvider;
            // The message is null because the text comes from the callback at stop.
            m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, null);
            m_postStopAction = postStopAction;
            Start();
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, TC traceContext, string message)
        {
            m_provider = traceProvider;
            // The caller's context is changed in place; the time recorded is the start of timing,
            // not its end.
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            m_traceContext = traceContext;
            m_message = message;
            Start();
        }


        /// <summary>
        /// Constructor with full control over the trace context and indicating that the Trace.TracePerformance overload with format and args should be used
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, TC traceContext, string format, params Object[] args)
        {
            m_provider = traceProvider;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            m_traceContext = traceContext;
            m_message = format;
            m_args = args;
            Start();
        }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected PerformanceTracker(ITraceProvider traceProvider, TC traceContext, PostStopAction postStopAction)
        {
            m_provider = traceProvider;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            m_traceContext = traceContext;
            m_postStopAction = postStopAction;
            Start();
        }


        /// <summary>
        /// Restarts this tracker, discarding the previous elapsed time.
        /// </summary>
        /// <returns>Return the current tracker (for chaining method calls)</returns>
        public new PerformanceTracker Restart()
        {
            // Reset then Start instead of the base Restart so a PerformanceTracker is returned for
            // chaining; the message, args and callback are kept.
            Reset();
            Start();
            return this;
        }


        /// <summary>
        /// Cancels the timing operation and thus prevents any scrap to be output
        /// </summary>
        public void Cancel()
        {
            // Clearing both the callback and the message makes Dispose skip both output branches;
            // the stopwatch itself still stops and keeps its elapsed time.
            m_postStopAction = null;
            m_message = null;
            m_provider = null;
            Stop();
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
        /// Return post stop action callback
        /// </summary>
        public PostStopAction PostStopAction { get { return m_postStopAction; } }


        /// <summary>
        /// Explicit and empty; only the derived public Dispose stops timing and writes output.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }


    /// <summary>
    /// Provider based performance monitoring class.  Do not instantiate directly.
    /// </summary>
    public sealed class TraceProviderStopwatch : PerformanceTracker, IDisposable
    {
        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, string message)
            : base(traceProvider, message)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, string format, params Object[] args)
            : base(traceProvider, format, args)
        { }


        /// <summary>
        /// Constructor using the specified post stop action callback and default trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, PostStopAction postStopAction)
            : base(traceProvider, postStopAction)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, TC traceContext, string message)
            : base(traceProvider, traceContext, message)
        { }


        /// <summary>
        /// Constructor with full control over the trace context and indicating that the Trace.TracePerformance overload with format and args should be used
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="format">Message to display on stop (like an exit message)</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, TC traceContext, string format, params Object[] args)
            : base(traceProvider, traceContext, format, args)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal TraceProviderStopwatch(ITraceProvider traceProvider, TC traceContext, PostStopAction postStopAction)
            : base(traceProvider, traceContext, postStopAction)
        { }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            // Stop first so the elapsed time read by the callback or the substitution no longer
            // grows during tracing.
            Stop();

            if (m_postStopAction != null)
            {
                // The callback gets this tracker and may read Elapsed; a null result means nothing
                // is traced.
                string s = m_postStopAction(this);
                if (s != null)
                {
                    if (m_traceContext == null)
                    {
                        m_provider.TracePerformance(s);
                    }
                    else
                    {
                        m_provider.TracePerformance(m_traceContext, s);
                    }
                }
            }
            else if (m_message != null)
            {
                if (m_args == null)
                {
                    if (m_traceContext == null)
                    {
                        // Without args the message is written as is, so the single-brace token
                        // "{Elapsed}" is substituted. Example: "Load took {Elapsed}" becomes "Load
                        // took 00:00:01.2500000".
                        m_provider.TracePerformance(m_message.Replace("{Elapsed}", this.Elapsed.ToString()));
                    }
                    else
                    {
                        m_provider.TracePerformance(m_traceContext, m_message.Replace("{Elapsed}", this.Elapsed.ToString()));
                    }
                }
                else
                {
                    if (m_traceContext == null)
                    {
                        // With args the message is a format string whose literal braces are
                        // doubled, so the token is "{{Elapsed}}"; substituting it first keeps the
                        // later format call from treating the token as a placeholder.
                        m_provider.TracePerformance(m_message.Replace("{{Elapsed}}", this.Elapsed.ToString()), m_args);
                    }
                    else
                    {
                        m_provider.TracePerformance(m_traceContext, m_message.Replace("{{Elapsed}}", this.Elapsed.ToString()), m_args);
                    }
                }
            }
        }
    }


    /// <summary>
    /// In-memory based performance monitoring class.  Do not instantiate directly.
    /// </summary>
    public sealed class InMemoryStopwatch : PerformanceTracker, IDisposable
    {
        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, string message)
            : base(traceProvider, message)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="format">Message associated with the stopwatch timing</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, string format, params Object[] args)
            : base(traceProvider, format, args)
        { }


        /// <summary>
        /// Constructor using the specified post stop action callback and default trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, PostStopAction postStopAction)
            : base(traceProvider, postStopAction)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="message">Message to display on stop (like an exit message)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, TC traceContext, string message)
            : base(traceProvider, traceContext, message)
        { }


        /// <summary>
        /// Constructor with full control over the trace context and indicating that the TracePerformance overload with format and args should be used
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="format">Message to display on stop (like an exit message)</param>
        /// <param name="args">Arguments to the format string</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, TC traceContext, string format, params Object[] args)
            : base(traceProvider, traceContext, format, args)
        { }


        /// <summary>
        /// Constructor with full control over the trace context
        /// </summary>
        /// <param name="traceProvider">Used to write the trace message</param>
        /// <param name="traceContext">Trace context to use for the generated trace message.  Time and ThreadId will automatically be set to now and the calling thread</param>
        /// <param name="postStopAction">Delegate to query when this object is stopped for the string to output.  Can return null to suppress tracing.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal InMemoryStopwatch(ITraceProvider traceProvider, TC traceContext, PostStopAction postStopAction)
            : base(traceProvider, traceContext, postStopAction)
        { }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            // Stop before reading Elapsed so the value written is fixed at the moment of Dispose.
            Stop();

            if (m_postStopAction != null)
            {
                string s = m_postStopAction(this);
                if (s != null)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    // Each record claims its own ring slot through an atomic increment; the modulo
                    // wraps the index, so old records are overwritten once the buffer has filled.
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Performance, m_traceContext, s);
                }
            }
            else if (m_message != null)
            {
                if (m_args == null)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Performance, m_traceContext, m_message.Replace("{Elapsed}", this.Elapsed.ToString()));
                }
                else
                {
                    var buffer = InMemoryTracing.s_buffer;
                    // The args go into the record with the format string.
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Performance, m_traceContext, m_message.Replace("{{Elapsed}}", this.Elapsed.ToString()), m_args);
                }
            }
        }
    }
}
