#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Obrotro.Diagnostics.Tracing.Statistics;
using System.Runtime.CompilerServices;


namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Provides tracing in memory.
    /// </summary>
    /// <remarks>
    /// This class is static since it users <see cref="TraceModules.InMemoryTracing"/> which only keeps one instance of itself.
    /// </remarks>
    public static class InMemoryTracing
    {
        /// <summary>
        /// Module names.
        /// </summary>
        public const string ModuleName = "Diagnostics.Tracing.InMemory";
        /// <summary>
        /// Module GUID.
        /// </summary>
        public const string ModuleGuid = "d69f5129-ac3b-5800-fbf9-570be5f6f5cd";

        /// <summary>
        /// The default for whether or not tracing in memory is enabled.
        /// </summary>
        /// <value>
        /// It is false since tracing in memory should <i>only</i> be enabled when you are trying to debug... Otherwise you will be consuming memory for no good reason.
        /// </value>
        public const bool DefaultEnabled = false;
        /// <summary>
        /// The default record buffer size
        /// </summary>
        public const int DefaultBufferSize = 20000;
        /// <summary>
        /// The default for whether or not to include automatically included entry/exit records by API's that wrap other API's.
        /// </summary>
        /// <value>
        /// It is true since generally you want to have entry/exit tracing on.
        /// </value>
        public const bool DefaultIncludeAutoEntryExit = true;

        /// <summary>
        /// The default for whether or not to include automatically included performance records by API's that wrap other API's.
        /// </summary>
        /// <value>
        /// It is true since generally you want to have performance records tracing on.
        /// </value>
        public const bool DefaultIncludeAutoPerformance = true;

        /// <summary>
        /// Default maximum number of buffers to flush when...
        /// </summary>
        /// <value>
        /// Default is 2 to over come issues where a trace was messing up by using the same buffer while we were flushing.
        /// </value>
        public const int DefaultMaxBuffersToFlush = 2;

        internal static volatile bool s_isOn; // indicates if recording or not... Exposed to inline within the fast trace code below.
        internal static volatile bool s_isOnWithEntryExit;
        internal static volatile bool s_isOnWithPerformance;
        internal static volatile InMemoryTracingBuffer s_buffer = null!; // current buffer.
        internal static int s_bufferSize = InMemoryTracing.DefaultBufferSize;
        private static ITraceProvider s_provider = null!;
        private static TraceModule s_traceModule = null!;
        private static bool s_enabled = InMemoryTracing.DefaultEnabled;
        private static bool s_includeAutoEntryExit = InMemoryTracing.DefaultIncludeAutoEntryExit;
        private static bool s_includeAutoPerformance = InMemoryTracing.DefaultIncludeAutoPerformance;
        private static readonly int s_currentSessionId = 0;

        private static readonly object s_lock = new object();


        // these two fields for flushing
        private static int s_flushSentinel = 0; // atomization for flush entry.
        private static IInMemoryTracingRecordWriter s_recordWriter = null!; // for testing only

        /// <summary>
        /// Gets or sets whether or not tracing is enabled.
        /// </summary>
        /// <value>
        /// Defaults to <see cref="InMemoryTracing.DefaultEnabled"/>
        /// </value>
        /// <remarks>
        /// <para>
        /// You can disable in-memory tracing to save a little processing and memory (not much if any really). If you see tracing in the trace files, then your program wants to see it!
        /// </para>
        /// </remarks>
        public static bool Enabled
        {
            get
            {
                return InMemoryTracing.s_enabled;
            }
            set
            {
                lock (s_lock)
                {
                    if (value)
                    {
                        // force it to be inited.
                        InitTraceProvider(null);

                        // Each enable starts with a fresh, empty buffer, so records captured
                        // before an earlier disable are not seen by the next Flush.
                        Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(InMemoryTracing.s_bufferSize));
                    }


                    InMemoryTracing.s_enabled = value;
                    // Recording needs all three: the enabled flag, a provider from
                    // InitTraceProvider, and a category filter that lets at least one category
                    // through.
                    s_isOn = s_enabled && (s_provider != null) && s_traceModule.CategoryFilter != TraceCategories.None;
                    // The entry/exit and performance flags are derived from s_isOn, so they are
                    // recomputed every time s_isOn changes.
                    s_isOnWithEntryExit = s_isOn && s_includeAutoEntryExit;
                    s_isOnWithPerformance = s_isOn && s_includeAutoPerformance;

                    if (!s_isOn)
                    {
                        // The buffer is captured now, so the delayed cleanup only clears this
                        // exact buffer. If another buffer has been swapped in meanwhile, the
                        // CompareExchange leaves it alone.
                        InMemoryTracingBuffer buffer = s_buffer; // with thread pool... I don't want to create object on this thread...
                        ThreadPool.QueueUserWorkItem(delegate (object state)
                                                     {
                                                         // let last threads finish...
                                                         Thread.Sleep(10000);
                                                         lock (s_lock)
                                                         {
                                                             // The check is repeated under the lock because
                                                             // tracing may have been switched back on during the
                                                             // 10 second wait.
                                                             if (!s_isOn)
                                                             {
                                                                 // still disabled so trash things - it is all. buffer has just the indexes... really.
                                                                 Interlocked.CompareExchange(ref s_buffer, null, buffer);
                                                             }
                                                         }
                                                     }); // spin off MTS task to cleanup. No need to await this.
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of records to keep in memory.
        /// </summary>
        /// <value>
        /// Defaults to <see cref="InMemoryTracing.DefaultBufferSize"/>
        /// </value>
        /// <remarks>
        /// <para>
        /// If you want to capture 32 recrods followed by 32 more, and repeat until you turn off tracing or you shutdown this program or computer, use this method to specify 32 and call <see cref="Flush(int, IInMemoryTracingRecordWriter)"/> after each "period".
        /// </para>
        /// <para>
        /// If you need more tracing to happen after your program shuts down, you can do so by creating a task to handle futher tracing for you. For example:
        /// <code>
        ///    // using Obrotro.Diagnostics.Tracing;
        ///    //
        ///    InMemoryTracing.BufferSize = 256;
        ///
        ///    // the rest of your code and traces here
        ///
        ///    // be sure to not use this with Entry Exit as scores will want to include this into their results
        ///    InMemoryTracing.IncludeAutoEntryExit = false; // don't trace entry/exit from this function.
        ///
        ///    Task.Run( delegate {
        ///                   // wait a little to give other threads a chance to finish
        ///                   Thread.Sleep(500);
        ///                   InMemoryTracing.Flush();
        ///    });
        ///
        ///    // for this to work, you need to have your program delay exiting. For example:
        ///    Thread.Sleep( 500 );
        /// </code>
        /// </para>
        /// </remarks>
        public static int BufferSize
        {
            get
            {
                return s_bufferSize;
            }
            set
            {
                // Zero is accepted and gives a buffer with no records. Only negative sizes are
                // rejected.
                if (value < 0)
                {
                    throw new ArgumentException(nameof(value));
                }

                lock (s_lock)
                {
                    // While the new buffer is being swapped in, s_bufferSize is held at 1, so any
                    // slot computed modulo the size lands at index 0, which every buffer of size
                    // one or more has.
                    s_bufferSize = 1;
                    Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(value)); // immediately make it usable
                    s_bufferSize = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets whether or not to include automatically included entry/exit records.
        /// </summary>
        /// <value>
        /// Defaults to <see cref="InMemoryTracing.DefaultIncludeAutoEntryExit"/>
        /// </value>
        /// <remarks>
        /// <para>
        /// Generally you want to set this to fale when using a flush job.
        /// </para>
        /// </remarks>
        public static bool IncludeAutoEntryExit
        {
            get
            {
                return InMemoryTracing.s_includeAutoEntryExit;
            }

            set
            {
                InMemoryTracing.s_includeAutoEntryExit = value;
                s_isOnWithEntryExit = s_isOn && value;
            }
        }
        /// <summary>
        /// Gets or sets whether or not to include automatically included performance records by API's that wrap other API's.
        /// </summary>
        /// <value>
        /// Defaults to <see cref="InMemoryTracing.DefaultIncludeAutoPerformance"/>
        /// </value>
        public static bool IncludeAutoPerformance
        {
            get
            {
                return InMemoryTracing.s_includeAutoPerformance;
            }

            set
            {
                InMemoryTracing.s_includeAutoPerformance = value;
                s_isOnWithPerformance = s_isOn && value;
            }
        }

        /// <summary>
        /// Gets the current session id.
        /// </summary>
        public static int CurrentSessionId
        {
            get => s_currentSessionId;
        }

        /// <summary>
        /// Gets the trace module of in-memory tracing - being sure that it is initilized.
        /// </summary>
        public static TraceModule TraceModule
        {
            get => s_traceModule;
        }

        /// <summary>
        /// Gets or sets the record writer.
        /// </summary>
        /// <value>Defaults to null, which uses the trace provider</value>
        /// <remarks>
        /// <para>
        /// For testing/debugging use - set default to null...
        /// </para>
        /// </remarks>
        public static IInMemoryTracingRecordWriter RecordWriter { get => s_recordWriter; set => s_recordWriter = value; }

        /// <summary>
        /// Flushes the current records out to the provider in send.
        /// </summary>
        /// <param name="maxBuffersToFlush">
        /// The maximum number of buffers to flush before stopping - this isolates from when other threads keep "enquing" faster than this thread dequeues...
        /// </param>
        /// <param name="recordWriter">
        /// The record writer - if not null, then this is where the records go - used for testing / debugging only... Normally it goes
        /// to <see cref="InMemoryTraceProvider"/> to processes as the other providers do.
        /// </param>
        /// <remarks>
        /// <para>
        /// This retrieves all of the current buffers before retriving any new buffers for tracing.
        /// </para>
        /// </remarks>
        public static int Flush(int maxBuffersToFlush = InMemoryTracing.DefaultMaxBuffersToFlush, IInMemoryTracingRecordWriter recordWriter = null!)
        {
            // no instance - or not turned on? Don't do work... Return nothing..
            if (null == s_traceModule || s_traceModule.CategoryFilter == TraceCategories.None)
            {
                // A missing module, or a filter that lets no category through, returns 0 without
                // disposing any writer the caller passed in.
                return 0;
            }

            bool disposeWriter = true;
            try
            {
                if (recordWriter == null)
                {
                    // get out here now if it is null - otherwise we get conflicting capture... 
                    if (s_recordWriter != null)
                    {
                        recordWriter = s_recordWriter;
                        disposeWriter = false;
                    }
                    else
                    {
                        // default is to use the trace provider
                        // note if there is another module that is a trace provider with TraceModules.InMemoryTraceModuleInstaller..., then
                        // you will need to use the trace provider model vs this default behavior.
                        if (s_provider is IHaveInMemoryTracingRecordWriter haveProvider)
                        {
                            recordWriter = haveProvider.GetRecordWriter();
                        }

                        if (recordWriter == null)
                        {
                            recordWriter = new InMemoryTracingRecordWriter(s_provider);
                        }
                    }
                }

                // count them
                int tracedCount = 0;
                int filteredOutCount = 0;
                using (PerformanceTracker? tracker = s_traceModule.TracePerformance(
                    (PerformanceTracker sw2) => string.Format(CultureInfo.InvariantCulture, "Logged {0} entries, filtered out {1} entries. Took {2}.", tracedCount, filteredOutCount, sw2.Elapsed)))
                {                    
                    // report the items...
                    s_traceModule.TraceInformation("Flush...");
                    foreach (InMemoryTracingRecord r in InMemoryTracing.GetRecords(maxBuffersToFlush))
                    {
                        // CategoryFilter is a bit mask. A record is written only when its category
                        // id shares at least one bit with the filter.
                        if ((s_traceModule.CategoryFilter & r.Category.CategoryId) != 0)
                        {
                            tracedCount++;
                            try
                            {
                                // One failing record is reported through the system module and
                                // skipped, so the rest of the flush still goes out.
                                recordWriter.WriteRecord(r);
                            }
                            catch (Exception ee)
                            {
                                // shouldn't be exceptions - but handle it...
                                TraceModules.System.TraceError(ee.ToString());
                            }
                        }
                        else
                        {
                            filteredOutCount++;
                        }

                        // keep this defensive against piggy flush... Let/cause others to get access to buffers...
#pragma warning disable AsyncFixer01
                        tracker?.Stop();
                        Thread.Sleep(0);
                        tracker?.Start();
#pragma warning restore AsyncFixer01
                    }
                }
                return tracedCount;
            }
            finally
            {
                // The writer is disposed on every path, including a caller-supplied writer, but not
                // the long-lived one set through RecordWriter.
                if (recordWriter != null && disposeWriter)
                {
                    try
                    {
                        recordWriter.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }

                    recordWriter = null!;
                }
            }
        }

        /// <summary>
        /// Gets the records to write out.
        /// </summary>
        /// <param name="maxBuffersToFlush">
        /// The maximum number of buffers to flush before stopping - this isolates from when other threads keep "enquing" faster than this thread dequeues...
        /// </param>
        /// <returns>A set of records.</returns>
        public static IEnumerable<InMemoryTracingRecord> GetRecords(int maxBuffersToFlush = InMemoryTracing.DefaultMaxBuffersToFlush)
        {
            try
            {
                // This sentinel lets only one enumeration run at a time. A second caller gets an
                // empty sequence instead of waiting. The finally block undoes the increment on
                // every path, including this early exit and a consumer that stops enumerating
                // partway.
                if (Interlocked.Increment(ref s_flushSentinel) != 1)
                {
                    // not re-entrant !!
                    yield break;
                }

                int bufferCount = 0;

                // the lock here is to keep inmemory trace from messing us up... With the exchange trace will use the
                // new buffer vs adding to this one...
                while (bufferCount < maxBuffersToFlush)
                {
                    InMemoryTracingBuffer buffer;
                    // The swap runs under s_lock so it cannot interleave with Enabled, BufferSize
                    // or SetTraceInMemory replacing the buffer.
                    lock (s_lock)
                    {
                        buffer = s_buffer;
                        if (buffer == null)
                        {
                            break;
                        }

                        // if no records exist...
                        if (buffer.Slot == InMemoryTracingBuffer.InvalidSlot)
                        {
                            break;
                        }

                        // we now need entries not available - this is the 2nd check, so this instance took over...
                        if (buffer != Interlocked.CompareExchange(ref s_buffer, new InMemoryTracingBuffer(s_bufferSize), buffer))
                        {
                            break; // someone else got to this buffer...
                        }
                    }

                    // this array is shared with other threads... race is why InMemoryTracingRecord is structured rather carefully.

                    // the records make sense only between 0 (nothing is ahead of you) and size - e.g. it is not a ring buffers when flushing... 

                    //
                    // start at the end retriving the records for the items (the first),
                    // then continue retrieving items while until we wrap around to the first non-null item.
                    // note the items may be added to the list by another thread asynchronously...
                    // but that doesn't matter really since items can be shadowed (e.g. changing the number of entries can cause this to happen).
                    //
                    //    size = 6 as well as the buffer, for example
                    //
                    //    buffer @ 2:        comparison to limits on init:
                    //                       start = -1
                    //                       end = -2 -> so skip the "second" block
                    //
                    //    index:        (we output in this order)
                    // 0   X
                    // 1   X
                    // 2   X      <= start (slot)
                    // 3   x
                    // 4   x      <= end
                    // 5   x
                    //
                    //    buffer @ 5:
                    //                       start = 4
                    //                       end = 5 -> so skip the "second" block
                    //
                    //    index:        (we output in this order)
                    // 0   x
                    // 1   x
                    // 2   x
                    // 3   x
                    // 4   x      <= end
                    // 5   x      <= start (slot)
                    //
                    //    buffer @ 6:
                    //                       start = 5
                    //                       end = 0 -> so take the "second" block
                    //
                    //    index:        (we output in this order)
                    // 0   x
                    // 1   x
                    // 2   x
                    // 3   x
                    // 4   x
                    // 5   x        <= start (slot)
                    //
                    //    buffer @ 7:
                    //                       start = 0
                    //                       end = 1 -> so take the "second" block
                    //
                    //    index:        (we output in this order)
                    // 0   X        <= start (slot)
                    // 1   x
                    // 2   x
                    // 3   x
                    // 4   x
                    // 5   x


                    int slot = buffer.Slot % s_bufferSize;
                    // slot is the last written index, so end is the oldest surviving record once
                    // the buffer has wrapped. With size 6 and Slot 7, slot is 1 and end is 2, so
                    // indexes 2..5 go out before 0..1.
                    int end = (slot + 1) % s_bufferSize;
                    // is there a "second" block?
                    if (end > 0 && buffer.Records![end].Provider != null) // then yes, output it now
                    {
                        int i;
                        for (i = end; i < buffer.Records.Length; i++)
                        {
                            yield return buffer.Records[i]!;
                        }
                    }

                    // output the first block now...
                    for (int i = 0; i <= slot; i++)
                    {
                        yield return buffer.Records[i]!;
                    }

                    // maxBuffersToFlush caps the number of buffer swaps. Without it, writers that
                    // fill a new buffer faster than it is drained would keep this loop running
                    // forever.
                    bufferCount++;
                }
            }
            finally
            {
                Interlocked.Decrement(ref s_flushSentinel);
            }
        }

        internal static void InitTraceProvider(ITraceProvider? provider)
        {
            TraceModuleAttribute info = TraceProviderFactory.GetTraceModuleAttribute(typeof(InMemoryTraceModuleInstaller));

            // same means same fully qualified assembly name...
            if (provider == null || provider.ModuleName != info.ModuleName && provider.ModuleGuid != info.ModuleGuid)
            {
                ITraceProvider? priorProvider = s_provider;
                // Setup runs only while no provider is set yet. Later calls with a foreign
                // provider change nothing.
                if (null == priorProvider)
                {
                    s_traceModule = new TraceModule(typeof(InMemoryTraceModuleInstaller));
                    _ = Interlocked.CompareExchange(ref s_provider, s_traceModule.TraceProvider, priorProvider!);

                    // sets (thread safe) sInMemory w/valid...
                    SetTraceInMemory(s_traceModule.TraceProvider, s_traceModule.CategoryFilter != TraceCategories.None);
                }
            }
        }

        internal static void SetTraceInMemory(ITraceProvider provider, bool isLogging)
        {
            // Notifications about other providers are ignored. Only the provider this class
            // created can switch recording on or off.
            if (provider != s_provider)
            {
                return; // if it isn't ours... ignore it.
            }

            if (s_enabled && (s_provider != null) && isLogging)
            {
                lock (s_lock)
                {
                    // Turning recording on always replaces the buffer, so records from a prior
                    // session are dropped.
                    Interlocked.Exchange(ref s_buffer, new InMemoryTracingBuffer(s_bufferSize));
                    s_isOn = true;
                }
            }
            else
            {
                // s_isOn is cleared before the delayed cleanup is queued, so writers stop at once
                // and the cleanup's own check sees the disabled state.
                s_isOn = false;
                InMemoryTracingBuffer buffer = s_buffer; // with thread pool... I don't want to create object on this thread...
                ThreadPool.QueueUserWorkItem(delegate (object state)
                                             {
                                                 // let last threads finish...
                                                 Thread.Sleep(10000);
                                                 lock (s_lock)
                                                 {
                                                     if (!s_isOn)
                                                     {
                                                         // still disabled so trash things - it is all. buffer hangs on to the records.
                                                         _ = Interlocked.CompareExchange(ref s_buffer, null!, buffer);
                                                     }
                                                 }
                                             }); // spin off MTS task to cleanup. No need to await this.
            }

            s_isOnWithEntryExit = s_isOn && s_includeAutoEntryExit;
            s_isOnWithPerformance = s_isOn && s_includeAutoPerformance;
        }
        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter
        {
            public InMemoryTracingRecordWriter(ITraceProvider provider)
            {
                m_provider = provider;
            }

            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                // Records are routed by category. A category matching none of these six is dropped
                // without output.
                if (traceRecord.Category == TraceCategory.Information)
                {
                    m_provider.TraceInformation(traceRecord.ToString());
                    return;
                }

                if (traceRecord.Category == TraceCategory.Verbose)
                {
                    m_provider.TraceVerbose(traceRecord.ToString());
                    return;
                }

                if (traceRecord.Category == TraceCategory.EntryExit)
                {
                    m_provider.TraceEntryExit(traceRecord.ToString());
                    return;
                }

                if (traceRecord.Category == TraceCategory.Performance)
                {
                    m_provider.TracePerformance(traceRecord.ToString());
                    return;
                }

                if (traceRecord.Category == TraceCategory.Warning)
                {
                    m_provider.TraceWarning(traceRecord.ToString());
                    return;
                }

                if (traceRecord.Category == TraceCategory.Error)
                {
                    m_provider.TraceError(traceRecord.ToString());
                    return;
                }

                // unknown... ignore...
            }
            public void Dispose()
            {
            }

            private readonly ITraceProvider m_provider = null!;
        }
    }
}
