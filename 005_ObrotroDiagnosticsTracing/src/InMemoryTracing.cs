using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// This class stores trace messages in memory, providing fast, low-overhead tracing, until they are
    /// flushed to a record writer.
    /// </summary>
    public static class InMemoryTracing
    {
        /// <summary> Forced to be const so the value can be baked into modules for validation </summary>
        public const string ModuleName = "Diagnostics.Tracing.InMemory";

        /// <summary> Forced to be const so the value can be baked into modules for validation </summary>
        public const string ModuleGuid = "d69f5129-ac3b-5800-fbf9-570be5f6f5cd";

        /// <summary>
        /// Indicates whether tracing is captured and stored until flush.  Default is false.
        /// NOTE - some organizations want this disabled for performance impact.
        /// </summary>
        public const bool DefaultEnabled = false;

        /// <summary>
        /// Indicates the size of in-memory buffer for tracing requests.  Default value is 20,000.
        /// </summary>
        public const int DefaultBufferSize = 20000;

        /// <summary>
        /// Some traces occur at many ticks per second.  If that is left on, then the in memory buffer will contain
        /// exclusively the coming and going of those traces.  This allows those to be left out.
        /// </summary>
        public const bool DefaultIncludeAutoEntryExit = true;

        /// <summary>
        /// Some traces occur at many ticks per second.  If that is left on, then the in memory buffer will contain
        /// exclusively the coming and going of those traces.  This allows those to be left out.
        /// </summary>
        public const bool DefaultIncludeAutoPerformance = true;

        /// <summary>
        /// The number of buffers to flush.  This number can be passed in by the caller.
        /// </summary>
        public const int DefaultMaxBuffersToFlush = 2;

        /// <summary>
        /// True when trace messages are being stored in memory.
        /// </summary>
        internal static bool s_isOn = false;

        /// <summary>
        /// True when auto entry/exit trace messages are being stored in memory.
        /// </summary>
        internal static bool s_isOnWithEntryExit = false;

        /// <summary>
        /// True when performance trace messages are being stored in memory.
        /// </summary>
        internal static bool s_isOnWithPerformance = false;

        /// <summary>
        /// Internal value tracking the size of the buffer; cannot change once created, so that a new
        /// value will create a new container.
        /// </summary>
        internal static int s_bufferSize = DefaultBufferSize;

        /// <summary>
        /// Tracing will not be stored until this value is Enabled.  It is off by default to not impact performance.
        /// </summary>
        private static bool s_enabled = DefaultEnabled;

        /// <summary>
        /// Internal value; default for auto entry/exit traces.
        /// </summary>
        private static bool s_includeAutoEntryExit = DefaultIncludeAutoEntryExit;

        /// <summary>
        /// Internal value; default for performance traces.
        /// </summary>
        private static bool s_includeAutoPerformance = DefaultIncludeAutoPerformance;

        /// <summary>
        /// Stores the current session ID, since that is just a fetch away.
        /// </summary>
        private static int s_currentSessionId = GetCurrentSessionId();

        /// <summary>
        /// Guards changes to the buffer and the on flags, so that swapping or releasing a buffer
        /// does not interleave with another change.
        /// </summary>
        private static object s_lock = new object();

        /// <summary>
        /// Set once, by the first InitTraceProvider call that finds it null; later calls leave it
        /// in place.
        /// </summary>
        private static ITraceProvider s_provider;

        private static TraceModule s_traceModule;

        /// <summary>
        /// This buffer stores a set of trace records in memory to be collected later.
        /// The buffer is captured when a flush occurs and is started clean from that point.
        /// </summary>
        internal static InMemoryTracingBuffer s_buffer = null;

        /// <summary>
        /// Track if someone is executing the flush (only one allowed).
        /// </summary>
        private static int s_flushSentinel;

        /// <summary>
        /// Allows for the record writer to be configured differently from Flush
        /// </summary>
        private static IInMemoryTracingRecordWriter s_recordWriter;

        /// <summary>
        /// Indicates whether tracing is captured and stored until flush.  Default is false.
        /// NOTE - some organizations want this disabled for performance impact.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return s_enabled;
            }
            set
            {
                lock (s_lock)
                {
                    // A fresh buffer on every enable, so records kept before an earlier disable
                    // are never mixed with new ones.
                    if (value == true)
                    {
                        InitTraceProvider(null);
                        Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(s_bufferSize));
                    }

                    s_enabled = value;
                    // Storage needs all three: the switch, a provider, and a module filter that
                    // lets at least one category through.
                    s_isOn = s_enabled && (s_provider != null && s_traceModule.CategoryFilter != 0);
                    // The entry/exit and performance flags are derived from s_isOn, so they can
                    // never be true while it is false.
                    s_isOnWithEntryExit = s_isOn && s_includeAutoEntryExit;
                    s_isOnWithPerformance = s_isOn && s_includeAutoPerformance;

                    if (s_isOn == false)
                    {
                        // The current buffer is captured now; after 10 seconds it is released only
                        // if it is still the live buffer and storage is still off. Records remain
                        // readable by a flush during the delay.
                        InMemoryTracingBuffer buffer = s_buffer;
                        ThreadPool.QueueUserWorkItem(state =>
                        {
                            Thread.Sleep(10 * 1000);
                            lock (s_lock)
                            {
                                if (s_isOn == false)
                                {
                                    Interlocked.CompareExchange(ref s_buffer, null, buffer);
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Indicates the size of in-memory buffer for tracing requests.  Default value is 20,000.
        /// </summary>
        public static int BufferSize
        {
            get
            {
                return s_bufferSize;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("value");
                }

                lock (s_lock)
                {
                    // The size is set to 1 while the new buffer goes in, so any code computing a
                    // slot modulo the size sees a small, in-range value rather than the old size
                    // against the new array. A size of zero is accepted by the check above, and
                    // the modulo in GetRecords then divides by zero.
                    s_bufferSize = 1;
                    Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(value));
                    s_bufferSize = value;
                }
            }
        }

        /// <summary>
        /// Some traces occur at many ticks per second.  If that is left on, then the in memory buffer will contain
        /// exclusively the coming and going of those traces.  This allows those to be left out.
        /// </summary>
        public static bool IncludeAutoEntryExit
        {
            get
            {
                return s_includeAutoEntryExit;
            }
            set
            {
                s_includeAutoEntryExit = value;
                s_isOnWithEntryExit = s_isOn && value;
            }
        }

        /// <summary>
        /// Some traces occur at many ticks per second.  If that is left on, then the in memory buffer will contain
        /// exclusively the coming and going of those traces.  This allows those to be left out.
        /// </summary>
        public static bool IncludeAutoPerformance
        {
            get
            {
                return s_includeAutoPerformance;
            }
            set
            {
                s_includeAutoPerformance = value;
                s_isOnWithPerformance = s_isOn && value;
            }
        }

        /// <summary>
        /// The current session ID.
        /// </summary>
        public static int CurrentSessionId
        {
            get
            {
                return s_currentSessionId;
            }
        }

        public static TraceModule TraceModule
        {
            get
            {
                return s_traceModule;
            }
        }

        /// <summary>
        /// Allows a named writer to be passed through configuration or dependency injection, instead of being
        /// explicitly passed to the Flush method. Default is null, implying use of a writer from the trace provider.
        /// </summary>
        public static IInMemoryTracingRecordWriter RecordWriter
        {
            get
            {
                return s_recordWriter;
            }
            set
            {
                s_recordWriter = value;
            }
        }


        /// <summary>
        /// This performs all the heavy lifting to walk the buffer and write trace information to the record writer.
        /// </summary>
        /// <returns>Count of entries written to the recordWriter</returns>
        public static int Flush(int maxBuffersToFlush = DefaultMaxBuffersToFlush, IInMemoryTracingRecordWriter recordWriter = null)
        {
            // No module, or a filter that blocks every category, means nothing could be written,
            // so the buffer is left alone and 0 is returned.
            if (s_traceModule == null || s_traceModule.CategoryFilter == 0)
            {
                return 0;
            }

            bool disposeWriter = true;
            try
            {
                // Writer order: the argument, then the configured RecordWriter, then one supplied
                // by the provider, and finally a writer that replays records through the provider.
                if (recordWriter == null)
                {
                    if (s_recordWriter != null)
                    {
                        recordWriter = s_recordWriter;
                        disposeWriter = false;
                    }
                    else
                    {
                        // Either use the ITraceProvider, or creates one of its own using ITraceProvider directly
                        IHaveInMemoryTracingRecordWriter customWriter = s_provider as IHaveInMemoryTracingRecordWriter;
                        if (customWriter != null)
                        {
                            recordWriter = customWriter.GetRecordWriter();
                        }
                        if (recordWriter == null)
                        {
                            recordWriter = new InMemoryTracingRecordWriter(s_provider);
                        }
                    }
                }

                int tracedCount = 0;
                int filteredOutCount = 0;

                // The performance trace reads the counters when it is disposed, so its message
                // reports the totals counted in the loop.
                using (PerformanceTracker tracker = s_traceModule.TracePerformance(new TC(), 
                        (sw2) => { return string.Format(CultureInfo.InvariantCulture, "Logged {0} entries, filtered out {1} entries. Took {2}.", tracedCount, filteredOutCount, sw2.Elapsed); }))
                {
                    try
                    {
                        s_traceModule.TraceInformation(new TC(), "Flush...");

                        foreach (InMemoryTracingRecord traceRecord in GetRecords(maxBuffersToFlush))
                        {
                            // Only actually display entries for the categories that we're configured to
                            // listen to
                            if ((s_traceModule.CategoryFilter & traceRecord.Category.CategoryId) != 0)
                            {
                                tracedCount++;
                                try
                                {
                                    recordWriter.WriteRecord(traceRecord);
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one record is reported and the loop goes on, so
                                    // one bad record does not stop the rest.
                                    TraceModules.System.TraceError(ex.ToString());
                                }
                            }
                            else
                            {
                                filteredOutCount++;
                            }

                            // Control our performance trace behavior so that we don't treat flush as an enormous
                            // chunk of time spent doing work
                            tracker?.Stop();
                            // The tracker is paused around a yield of the thread's time slice, so
                            // time given to other threads is not charged to the flush.
                            Thread.Sleep(0);
                            tracker?.Start();
                        }
                    }
                    finally
                    {
                        try
                        {
                            // The writer, unless it is the configured RecordWriter, is disposed here
                            // and then set to null, so the outer finally does not dispose it a second
                            // time. The outer finally only disposes it when an exception left before this point.
                            if (disposeWriter)
                            {
                                recordWriter.Dispose();
                            }
                        }
                        catch
                        { }
                        recordWriter = null;
                    }
                }

                return tracedCount;
            }
            finally
            {
                if (recordWriter != null && disposeWriter)
                {
                    try
                    {
                        recordWriter.Dispose();
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// This walks the buffers and returns the records they hold.
        /// </summary>
        /// <returns>The records from the flushed buffers</returns>
        public static IEnumerable<InMemoryTracingRecord> GetRecords(int maxBuffersToFlush = DefaultMaxBuffersToFlush)
        {
            try
            {
                // Only the caller that takes the counter from 0 to 1 reads buffers; every other
                // caller still decrements in the finally, so the count returns to 0 once all of
                // them finish.
                if (Interlocked.Increment(ref s_flushSentinel) != 1)
                {
                    // If we're not the one who incremented to 1, we're not the only Flush
                    // operation running, we bail 
                    yield break;
                }

                int bufferCount = 0;

                // Spin through all buffers that we can find that haven't been written.
                while (bufferCount++ < maxBuffersToFlush)
                {
                    InMemoryTracingBuffer buffer = null;

                    lock (s_lock)
                    {
                        buffer = s_buffer;

                        // Mostly a race condition - Flush invoked before Enabled was turned on, or
                        // called multiple times.
                        if (buffer == null || buffer.Slot == -1)
                        {
                            break;
                        }

                        // Another Flush invocation may have swapped out the buffer while we were acquiring the lock. If so,
                        // stop here.
                        if (buffer != Interlocked.CompareExchange(ref s_buffer, new InMemoryTracingBuffer(s_bufferSize), buffer))
                        {
                            break;
                        }
                    }

                    // Slot keeps counting past the array size; the modulo gives the array index.
                    // For example, with size 20000 and Slot 20005, headSlot is 5 and start is 6.
                    int headSlot = buffer.Slot % s_bufferSize;
                    int start = (headSlot + 1) % s_bufferSize;

                    // A filled slot after the head shows that the ring has wrapped, so the older
                    // records from start to the end come out first. Without that, only index 0
                    // through the head is returned.
                    if (start > 0 && buffer.Records[start].Provider != null)
                    {
                        // The buffer has wrapped; return the older records after the head slot first
                        for (int i = start; i < buffer.Records.Length; ++i)
                        {
                            yield return buffer.Records[i];
                        }
                    }

                    // Flush from the start of the array up to the head slot
                    for (int i = 0; i <= headSlot; ++i)
                    {
                        yield return buffer.Records[i];
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref s_flushSentinel);
            }
        }

        internal static void InitTraceProvider(ITraceProvider provider)
        {
            var traceModuleAttribute = TraceProviderFactory.GetTraceModuleAttribute(typeof(InMemoryTraceModuleInstaller));
            // The in-memory module's own provider is skipped, so its traces are not stored back
            // into the buffer they come from.
            if (provider == null || (provider.ModuleName != traceModuleAttribute.ModuleName && provider.ModuleGuid != traceModuleAttribute.ModuleGuid))
            {
                var localProvider = s_provider;
                if (localProvider == null)
                {
                    s_traceModule = new TraceModule(typeof(InMemoryTraceModuleInstaller));
                    // The module is built before the compare-exchange. When two threads race, only
                    // the first sets s_provider, but s_traceModule keeps the last value written.
                    Interlocked.CompareExchange(ref s_provider, s_traceModule.TraceProvider, localProvider);

                    SetTraceInMemory(s_traceModule.TraceProvider, s_traceModule.CategoryFilter != 0);
                }
            }
        }

        internal static void SetTraceInMemory(ITraceProvider provider, bool isLogging)
        {
            // Only the provider this class uses may switch storage on or off; calls for other
            // providers are ignored.
            if (provider != s_provider)
            {
                return;
            }

            if (s_enabled == true && s_provider != null && isLogging == true)
            {
                lock (s_lock)
                {
                    // Each switch-on starts with an empty buffer, so records kept under an earlier
                    // filter are dropped.
                    Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(s_bufferSize));
                    s_isOn = true;
                }
            }
            else
            {
                // Turn off storing and release the buffer after a delay, unless storing was turned on again meanwhile.
                s_isOn = false;
                InMemoryTracingBuffer buffer = s_buffer;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    Thread.Sleep(10 * 1000);
                    lock (s_lock)
                    {
                        if (s_isOn == false)
                        {
                            Interlocked.CompareExchange(ref s_buffer, null, buffer);
                        }
                    }
                });
            }
            s_isOnWithEntryExit = s_isOn && s_includeAutoEntryExit;
            s_isOnWithPerformance = s_isOn && s_includeAutoPerformance;
        }

        private static int GetCurrentSessionId()
        {
            // Always 0; every record therefore reports SessionId=0.
            return 0;
        }

        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter
        {
            private readonly ITraceProvider m_provider;

            public InMemoryTracingRecordWriter(ITraceProvider provider)
            {
                m_provider = provider;
            }

            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                // A category that is none of the six listed is skipped without a write.
                if (traceRecord.Category == TraceCategory.Information)
                {
                    m_provider.TraceInformation(traceRecord.ToString());
                }
                else if (traceRecord.Category == TraceCategory.Verbose)
                {
                    m_provider.TraceVerbose(traceRecord.ToString());
                }
                else if (traceRecord.Category == TraceCategory.EntryExit)
                {
                    m_provider.TraceEntryExit(traceRecord.ToString());
                }
                else if (traceRecord.Category == TraceCategory.Performance)
                {
                    m_provider.TracePerformance(traceRecord.ToString());
                }
                else if (traceRecord.Category == TraceCategory.Warning)
                {
                    m_provider.TraceWarning(traceRecord.ToString());
                }
                else if (traceRecord.Category == TraceCategory.Error)
                {
                    m_provider.TraceError(traceRecord.ToString());
                }
            }

            public void Dispose() { }
        }
    }



    /// <summary>
    /// Not really intended for external use. This is a fixed-size set of tracing records.
    /// When a flush takes the buffer, a new one replaces it.
    /// </summary>

    internal sealed class InMemoryTracingBuffer
    {
        /// <summary>
        /// Contains the buffer that we write to
        /// </summary>
        public InMemoryTracingRecord[] Records;

        /// <summary>
        /// The slot we're currently writing to, or -1 if nothing has been written yet.
        /// </summary>
        public int Slot = -1;

        /// <summary>
        /// Size must not be negative; the array is sized exactly to it, and Slot starts at -1 to
        /// mark a buffer that has never been written.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public InMemoryTracingBuffer(int size)
        {
            Records = new InMemoryTracingRecord[size];
        }
    }

    public struct InMemoryTracingRecord
    {
        public ITraceProviderInfo Provider;
        public TraceCategory Category;
        public TC TraceContext;
        public string Message;
        public object[] Args;
        public DateTime Timestamp;
        public int ThreadId;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal void Load(ITraceProviderInfo provider, TraceCategory category, string message, object[] args = null)
        {
            Provider = provider;
            Category = category;
            TraceContext = null;
            Message = message;
            Args = args;
            // Stored in UTC, so ordering stays correct across changes to local time.
            Timestamp = DateTime.UtcNow;
            ThreadId = AppDomain.GetCurrentThreadId();
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal void Load(ITraceProviderInfo provider, TraceCategory category, TC traceContext, string message, object[] args = null)
        {
            Provider = provider;
            Category = category;
            TraceContext = traceContext;
            Message = message;
            Args = args;
            Timestamp = DateTime.UtcNow;
            ThreadId = AppDomain.GetCurrentThreadId();
        }

        public int LogicalProcessorNumber
        {
            // Always 0; the CPU field in the output carries no information.
            get { return 0; }
        }

        public int PhysicalProcessorNumber
        {
            get { return 0; }
        }

        /// <summary>
        /// Provider must be set. An empty slot has a null Provider, so calling this on it throws.
        /// </summary>
        public override string ToString()
        {
            var sbLogMessage = ThreadStaticStringBuilder.GetLocal("[Time=", 512);
            // The timestamp uses seven fractional digits, the full tick precision of DateTime.
            sbLogMessage.Append(Timestamp.ToString("yyyy/M/d HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
            sbLogMessage.Append(", Module=");
            sbLogMessage.Append(Provider.ModuleName);
            sbLogMessage.Append(", SessionId=");
            sbLogMessage.Append(InMemoryTracing.CurrentSessionId);
            sbLogMessage.Append(", Category=");
            sbLogMessage.Append(Category.Name);
            sbLogMessage.Append(", ThreadId=");
            sbLogMessage.Append(ThreadId);
            sbLogMessage.Append(", CPU=");
            sbLogMessage.Append(LogicalProcessorNumber);
            sbLogMessage.Append("] ");

            if (Args == null)
            {
                sbLogMessage.Append(Message);
            }
            else
            {
                // Formatting happens only here, at flush time, so storing a record does not pay
                // the formatting cost. The null format provider means the current culture, unlike
                // the invariant culture used in DebugProvider.
                sbLogMessage.AppendFormat(null, Message, Args);
            }

            // A record stored without a context gets no trailing bracket block.
            if (TraceContext != null)
            {
                sbLogMessage.Append(" [");
                sbLogMessage.Append(TraceContext.ToString());
                sbLogMessage.Append(']');
            }

            return ThreadStaticStringBuilder.ReleaseLocalToString(sbLogMessage);
        }
    }
}
