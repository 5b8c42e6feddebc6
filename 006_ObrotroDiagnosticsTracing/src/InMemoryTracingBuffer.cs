#nullable enable

using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    internal sealed class InMemoryTracingBuffer
    {
        /// <summary>
        /// -1 marks a buffer that has not been written to. The first writer presumably advances it
        /// to 0.
        /// </summary>
        internal const int InvalidSlot = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public InMemoryTracingBuffer(int size)
        {
            // we set at size as we make our own bufferz
            Records = new InMemoryTracingRecord[size];
        }

        public InMemoryTracingRecord[] Records = null!;

        /// <summary>
        /// Slot can keep growing past the array length. Readers reduce it modulo the buffer size,
        /// so for example 7 in a buffer of 6 means index 1.
        /// </summary>
        public int Slot = InMemoryTracingBuffer.InvalidSlot; // last used slot for this buffer
    }

    /// <summary>
    /// In memory tracing record.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The use of a <see cref="ITraceProviderInfo"/> )and not <see cref="TraceModule"/>) is to support utilitities that use the In Memory Tracing Module, but then also
    /// process the same trace distributions (e.g. cdf_moxy / cdf_microsoft -
    /// as these take the records from <see cref="InMemoryTracing.Flush" /> and re-record them as if they were
    /// being originantally traced through ObrotroTraceModules...</para>
    /// </remarks>
    public struct InMemoryTracingRecord
    {
        /// <summary>
        /// The trace provider to use...
        /// </summary>
        public ITraceProviderInfo Provider;

        /// <summary>
        /// The Trace Category.
        /// </summary>
        public TraceCategory Category;

        /// <summary>
        /// The trace context - which may provide file name, line number, function and other identifiers.
        /// </summary>
        public TC TraceContext;

        /// <summary>
        /// The message format.
        /// </summary>
        public string? Message;

        /// <summary>
        /// The parameters to the message format.
        /// </summary>
        public object?[]? Args;

        /// <summary>
        /// The UTC time when the record was loaded.
        /// </summary>
        public DateTime Timestamp;


        /// <summary>
        /// The thread number that caused the trace to happen.
        /// </summary>
        public int ThreadId;

        /// <summary>
        /// CPU's aren't used any longer for tracing and this always returns 0.
        /// </summary>
        public int LogicalProcessorNumber => 0;

        /// <summary>
        /// CPU's aren't used any longer for tracing and this always returns 0.
        /// </summary>
        public int PhysicalProcessorNumber => 0;

        #region Implementation
        /// <summary>
        /// Records are reused in place. The overload without a trace context clears TraceContext, so
        /// no value from an earlier Load of the same slot remains.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Load(ITraceProviderInfo provider, TraceCategory category, string? message, object?[]? args)
        {
            this.Provider = provider;
            this.Category = category;
            this.TraceContext = default!;
            this.Message = message;
            this.Args = args;
            this.Timestamp = DateTime.UtcNow;
            this.ThreadId = AppDomain.GetCurrentThreadId();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Load(ITraceProviderInfo provider, TraceCategory category, TC traceContext, string? message, object?[]? args)
        {
            this.Provider = provider;
            this.Category = category;
            this.TraceContext = traceContext;
            this.Message = message;
            this.Args = args;
            this.Timestamp = DateTime.UtcNow;
            this.ThreadId = AppDomain.GetCurrentThreadId();
        }

        public override string ToString()
        {
            // The shared per-thread builder is returned through ReleaseLocalToString, which
            // returns the text built from the "[Time=" prefix onward.
            StringBuilder sb = ThreadStaticStringBuilder.GetLocal("[Time=", 512);

            sb.Append(this.Timestamp.ToString( "yyyy/M/d HH:mm:ss.fffffff", CultureInfo.InvariantCulture));

            sb.Append(", Module=");
            _ = sb.Append(Provider.ModuleName);

            sb.Append(", SessionId=");
            _ = sb.Append(InMemoryTracing.CurrentSessionId);

            sb.Append(", Category=");
            _ = sb.Append(Category.Name);

            sb.Append(", ThreadId=");
            _ = sb.Append(ThreadId);

            sb.Append(", CPU=");
            _ = sb.Append(LogicalProcessorNumber);

            if (Args == null)
            {
                _ = sb.Append("] ");
                _ = sb.Append(Message);
            }
            else
            {
                _ = sb.Append("] ");
                // When Args is present, Message is used as a composite format with the current
                // culture, since the provider is null. A format that does not match Args throws a
                // FormatException here.
                _ = sb.AppendFormat(null!, Message!, Args);
            }

            if (TraceContext != null)
            {
                _ = sb.Append(" [");
                _ = sb.Append(TraceContext.ToString());
                _ = sb.Append(']');
            }

            return ThreadStaticStringBuilder.ReleaseLocalToString(sb);
        }

        #endregion
    }
}
