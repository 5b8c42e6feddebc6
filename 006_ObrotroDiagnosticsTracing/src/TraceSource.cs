using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Trace source
    /// </summary>
    public class TraceSource : System.Diagnostics.TraceSource, ITraceProviderInfo
    {
        /// <summary>
        /// Name of this trace source
        /// </summary>
        public string ModuleName { get { return Name; } }
        /// <summary>
        /// GUID specified by OTEL or RFC4122
        /// </summary>
        public string ModuleGuid
        {
            // The first CtxTraceListener in the collection supplies the GUID; if none is attached,
            // a name-based GUID is derived, so the same name always yields the same value.
            get
            {
                foreach (var listener in Listeners)
                {
                    if (listener is CtxTraceListener ctxTraceListener)
                        return ctxTraceListener.ModuleGuid;
                }
                return Rfc4122.GenerateGuidFromName(Name).ToString();
            }
        }
        /// <summary>
        /// Starts fully open; Init replaces it with the switch level, so the initial value only
        /// matters until the constructor body runs.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;
        /// <summary>
        /// Initializes a new instance of the name
        /// </summary>
        /// <param name="name">name of the trace source</param>
        public TraceSource(string name) : base(name)
        {
            // Must run after the base constructor, because Switch and Listeners are only populated
            // once the base has read its configuration.
            Init();
        }
        /// <summary>
        /// Initializes a new instance of the name with the specified source level.
        /// </summary>
        /// <param name="name">The name of the trace source.</param>
        /// <param name="defaultLevel">A bitwise combination of the enumeration values that specifies the source level to set.</param>
        public TraceSource(string name, SourceLevels defaultLevel) : base(name, defaultLevel)
        {
            Init();
        }
        private void Init()
        {
            // The cast reuses the SourceLevels bits as category bits, so this relies on
            // TraceCategoryIds sharing the same bit values as SourceLevels.
            m_categoryFilter = (TraceCategoryIds)Switch.Level;
            // Only listeners present at construction receive the callback; a CtxTraceListener
            // added later never drives this source's filter.
            foreach (var listener in Listeners)
            {
                if (listener is CtxTraceListener ctxTraceListener)
                    ctxTraceListener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
            }
        }
        /// <summary>
        /// Called back by a CtxTraceListener to narrow or widen what this source emits at run time.
        /// </summary>
        private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            // With a provider, the new filter can never enable a level the switch disables.
            // Without one, the filter is taken as given, even beyond the switch.
            if (provider != null)
            {
                // For example, a switch allowing Warning and above combined with a filter of
                // Information and above leaves only Warning and above.
                m_categoryFilter = (TraceCategoryIds)Switch.Level & categoryFilter;
                // set up to display critical error in any case
                if ((Switch.Level & SourceLevels.Critical) != 0)
                    m_categoryFilter |= TraceCategoryIds.Critical;
                // In-memory capture is turned on for any non-empty filter and off only when the
                // filter is None.
                InMemoryTracing.SetTraceInMemory(provider, categoryFilter != TraceCategoryIds.None);
            }
            else
            {
                m_categoryFilter = categoryFilter;
            }
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The name of the trace event.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(string message)
        {
            // Events that pass the filter go to the listeners. Events that fail it go to the
            // in-memory ring only while capture is on, otherwise they are dropped.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                TraceEvent(TraceEventType.Verbose, 0, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // A local copy of the buffer keeps the Records array and the Slot counter from the
                // same instance even if s_buffer is replaced meanwhile.
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                // Interlocked.Increment gives each concurrent caller its own slot. The modulo
                // wraps the index, so the oldest records are overwritten; with a size of 4, the
                // increments 1, 2, 3, 4, 5 land in slots 1, 2, 3, 0, 1.
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, message, null);
            }
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(string format, params object[] arguments)
        {
            // Same routing as the single-message overload; the arguments are stored unformatted
            // when buffered, not formatted here.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                TraceEvent(TraceEventType.Verbose, 0, format, arguments);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, format, arguments);
            }
        }
        /// <summary>
        /// Calls the Information method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The name of the trace event.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceInformation(string message)
        {
            // Same filter-or-buffer routing, keyed on the Information bit.
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                TraceEvent(TraceEventType.Information, 0, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Information, message, null);
            }
        }
        /// <summary>
        /// Calls the Information method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceInformation(string format, params object[] arguments)
        {
            // Same filter-or-buffer routing, keyed on the Information bit, with the arguments kept
            // unformatted.
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                TraceEvent(TraceEventType.Information, 0, format, arguments);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Information, format, arguments);
            }
        }
        /// <summary>
        /// Calls the Warning method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The name of the trace event.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceWarning(string message)
        {
            // Same filter-or-buffer routing, keyed on the Warning bit.
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                TraceEvent(TraceEventType.Warning, 0, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Warning, message, null);
            }
        }
        /// <summary>
        /// Calls the Warning method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceWarning(string format, params object[] arguments)
        {
            // Same filter-or-buffer routing, keyed on the Warning bit, with the arguments kept
            // unformatted.
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                TraceEvent(TraceEventType.Warning, 0, format, arguments);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Warning, format, arguments);
            }
        }
        /// <summary>
        /// Calls the Error method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The name of the trace event.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceError(string message)
        {
            // Same filter-or-buffer routing, keyed on the Error bit.
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                TraceEvent(TraceEventType.Error, 0, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Error, message, null);
            }
        }
        /// <summary>
        /// Calls the Error method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceError(string format, params object[] arguments)
        {
            // Same filter-or-buffer routing, keyed on the Error bit, with the arguments kept
            // unformatted.
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                TraceEvent(TraceEventType.Error, 0, format, arguments);
            }
            else if (InMemoryTracing.s_isOn)
            {
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Error, format, arguments);
            }
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The calling member name of this trace event.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceEntryExit TraceEntryExit([CallerMemberName] string message = "")
        {
            // if verbose trace is off, no trace at all for entry and exit
            if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
                return null;
            // Callers must allow for a null result, for example by disposing through a using
            // statement, which skips null.
            return new TraceSourceEntryExit(this, message);
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceEntryExit TraceEntryExit(string format, params object[] arguments)
        {
            // if verbose trace is off, no trace at all for entry and exit
            if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
                return null;
            // The scope formats the message once, when it is created, and reuses that text for
            // both the entry and exit lines.
            return new TraceSourceEntryExit(this, format, arguments);
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The message to write.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(string message)
        {
            // if verbose trace is off, no performance trace at all
            if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
                return null;
            // The returned scope is null whenever Verbose is filtered out, so callers must not
            // dereference it unchecked.
            return new TraceSourceStopwatch(this, message);
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(string format, params object[] arguments)
        {
            // if verbose trace is off, no performance trace at all
            if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
                return null;
            // As with the other overload, a null is returned when Verbose is filtered out.
            return new TraceSourceStopwatch(this, format, arguments);
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="postStopAction">Post action to do when its disposed</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(TraceSourcePostStopAction postStopAction)
        {
            // if verbose trace is off, no performance trace at all
            if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
                return null;
            // The post-stop action only ever runs if Verbose is enabled when this is called;
            // otherwise no scope exists to run it.
            return new TraceSourceStopwatch(this, postStopAction);
        }
    }
}
