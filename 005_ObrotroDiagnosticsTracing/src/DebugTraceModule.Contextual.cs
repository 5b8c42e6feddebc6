/*
 * Routes trace calls that carry a context argument either to the module's current trace provider
 * or to an in-memory ring buffer. Each method tests one category bit in the shared static filter.
 * When the bit is set, the message (or the format and arguments) goes straight to the provider
 * together with the context. When the bit is clear but in-memory tracing is on, the same data is
 * stored in the next buffer record instead. Entry and exit calls prefix their text with "Enter: "
 * or "Exit: ". Every void method is marked Conditional("DEBUG"), so a call compiled without DEBUG
 * defined is removed together with the evaluation of its arguments, while the tracker-returning
 * methods always return null.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    public partial class DebugTraceModule<TInstaller> where TInstaller : DebugTraceModuleInstaller
    {
        /// <summary>
        /// Uses the same filter test and buffer write as the context-free TraceVerbose(string); the
        /// only difference is that the context is passed to the provider and stored in the record.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceVerbose(TC traceContext, string message)
        {
            // The filter is a bit set. For example, after a filter change to Warning | Error, the
            // Verbose bit is clear, this test fails, and the call falls through to the in-memory
            // check.
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                // The null-forgiving operator relies on the static constructor having assigned
                // s_provider before any static member of this class could run.
                s_provider!.TraceVerbose(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                // Interlocked.Increment gives each concurrent caller its own counter value, and
                // the modulo wraps it into the buffer. With s_bufferSize 4 and Slot at 7, the
                // increment returns 8 and record 0 is overwritten, so only the most recent writes
                // survive. A non-null provider that does not implement ITraceProviderInfo makes
                // the cast throw InvalidCastException.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Verbose, traceContext, message, null);
            }
        }

        /// <summary>
        /// This method does no formatting itself; the format string and argument array go unchanged
        /// to the provider or into the record.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                s_provider!.TraceVerbose(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Verbose, traceContext, format, args);
            }
        }

        /// <summary>
        /// Same routing as TraceVerbose, keyed on the Information bit and stored under
        /// TraceCategory.Information.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceInformation(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                s_provider!.TraceInformation(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Information, traceContext, message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                s_provider!.TraceInformation(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Information, traceContext, format, args);
            }
        }

        /// <summary>
        /// Same routing, keyed on the Warning bit; a warning reaches the buffer only while Warning
        /// is absent from the filter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceWarning(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                s_provider!.TraceWarning(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Warning, traceContext, message, null);
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                s_provider!.TraceWarning(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Warning, traceContext, format, args);
            }
        }

        /// <summary>
        /// Same routing, keyed on the Error bit; clearing Error from the filter sends errors to the
        /// buffer only if in-memory tracing is on, and drops them otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceError(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                s_provider!.TraceError(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Error, traceContext, message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceError(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                s_provider!.TraceError(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Error, traceContext, format, args);
            }
        }

        /// <summary>
        /// CallerMemberName still applies after the context parameter, so TraceEntry(galretia) logs
        /// "Enter: " followed by the caller's name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
        {
            // Entry and exit share the single EntryExit bit, so both are enabled or disabled
            // together.
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The prefix is joined only on the branch actually taken, so a filtered-out call
                // with in-memory tracing off allocates no string.
                s_provider!.TraceEntryExit(traceContext, "Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, traceContext, "Enter: " + message, null);
            }
        }

        /// <summary>
        /// The prefix is joined to the format string, not to the formatted result: TraceEntry(ctx,
        /// "id {0}", 5) passes "Enter: id {0}" and [5].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit(traceContext, "Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, traceContext, "Enter: " + format, args);
            }
        }

        /// <summary>
        /// Unlike TraceEntry, message has no CallerMemberName default, so the caller must supply
        /// the name; with "Load" the text becomes "Exit: Load".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceExit(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit(traceContext, "Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, traceContext, "Exit: " + message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit(traceContext, "Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, traceContext, "Exit: " + format, args);
            }
        }

        /// <summary>
        /// Returns null whatever the arguments, and has no Conditional attribute, so the call stays
        /// in every build. A using statement over the result still compiles and simply skips
        /// Dispose because the value is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker? TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker? TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Also returns null for every argument, so no timing is recorded through this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(TC traceContext, string message)
	    {
		    return null;
	    }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(TC traceContext, string format, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// The postStopAction argument is ignored and null is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            return null;
        }
    }
}
