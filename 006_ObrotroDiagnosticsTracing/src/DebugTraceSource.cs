using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Debug trace source
    /// </summary>
    public class DebugTraceSource : System.Diagnostics.TraceSource, ITraceProviderInfo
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
            // Takes the GUID from the first CtxTraceListener; without one, a GUID is derived from
            // the name, so it stays stable for that name.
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
        /// Replaced by the switch level in Init during construction.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;
        /// <summary>
        /// Initializes a new instance of the name
        /// </summary>
        /// <param name="name">name of the trace source</param>
        public DebugTraceSource(string name) : base(name)
        {
            // Runs after the base constructor so that Switch and Listeners are available.
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the name with the specified source level.
        /// </summary>
        /// <param name="name">The name of the trace source.</param>
        /// <param name="defaultLevel">A bitwise combination of the enumeration values that specifies the source level to set.</param>
        public DebugTraceSource(string name, SourceLevels defaultLevel) : base(name, defaultLevel)
        {
            Init();
        }
        private void Init()
        {
            // Relies on TraceCategoryIds using the same bit values as SourceLevels.
            m_categoryFilter = (TraceCategoryIds)Switch.Level;
            // Only listeners attached at construction get the filter callback.
            foreach (var listener in Listeners)
            {
                if (listener is CtxTraceListener ctxTraceListener)
                    ctxTraceListener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
            }
        }
        /// <summary>
        /// With a provider, the filter is intersected with the switch level and Critical is kept
        /// whenever the switch allows it. Without a provider, the filter is used as given.
        /// </summary>
        private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            if (provider != null)
            {
                m_categoryFilter = (TraceCategoryIds)Switch.Level & categoryFilter;
                // set up to display critical error in any case
                if ((Switch.Level & SourceLevels.Critical) != 0)
                    m_categoryFilter |= TraceCategoryIds.Critical;
                // In-memory capture stays on for any filter other than None.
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
        [Conditional("DEBUG")]
        public void TraceVerbose(string message)
        {
            // All of these methods are compiled out of callers unless DEBUG is defined. When
            // compiled in, they route like the release source: the listeners if the filter passes,
            // otherwise the ring buffer when capture is on.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                TraceEvent(TraceEventType.Verbose, 0, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // A local reference keeps Records and Slot taken from the same buffer instance.
                InMemoryTracingBuffer inMemoryTracingBuffer = InMemoryTracing.s_buffer;
                // The atomic increment plus modulo gives each concurrent writer its own slot and
                // overwrites the oldest entry once the ring wraps.
                inMemoryTracingBuffer.Records[System.Threading.Interlocked.Increment(ref inMemoryTracingBuffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, message, null);
            }
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(string format, params object[] arguments)
        {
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
        [Conditional("DEBUG")]
        public void TraceInformation(string message)
        {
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
        [Conditional("DEBUG")]
        public void TraceInformation(string format, params object[] arguments)
        {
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
        [Conditional("DEBUG")]
        public void TraceWarning(string message)
        {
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
        [Conditional("DEBUG")]
        public void TraceWarning(string format, params object[] arguments)
        {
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
        [Conditional("DEBUG")]
        public void TraceError(string message)
        {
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
        [Conditional("DEBUG")]
        public void TraceError(string format, params object[] arguments)
        {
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
            // Always returns null, so entry and exit tracing never happens from this source; a
            // using statement on the result is a no-op.
            return null;
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceEntryExit TraceEntryExit(string format, params object[] arguments)
        {
            return null;
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The message to write.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(string message)
        {
            // Always returns null, so no performance scope is produced here.
            return null;
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(string format, params object[] arguments)
        {
            return null;
        }
        /// <summary>
        /// Calls the Verbose method on each of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="postStopAction">Post action to do when its disposed</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TraceSourceStopwatch TracePerformance(TraceSourcePostStopAction postStopAction)
        {
            // Always returns null, so postStopAction is never invoked.
            return null;
        }
    }
}
