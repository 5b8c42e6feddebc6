using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Static tracing methods for a trace module.
    /// </summary>
    [CLSCompliant(false)]
    public class TraceModule<TInstaller> where TInstaller : TraceModuleInstaller
    {
        /// <summary>
        /// This starts as All, so everything is traced until a provider calls InitCategoryFilter or
        /// ChangeCategoryFilter. Reads on the hot path are unsynchronized, so a change may take
        /// effect on other threads only after a short delay.
        /// </summary>
        private static TraceCategoryIds s_categoryFilter = TraceCategoryIds.All;

        private static ITraceProvider s_provider;
        /// <summary>
        /// The name and GUID are cached from the first provider. That lets the setter rebuild a
        /// default provider when it is assigned null.
        /// </summary>
        private static string s_moduleName;
        private static string s_moduleGuid;

        /// <summary>
        /// Category filter for this process.
        /// </summary>
        public static TraceCategoryIds CategoryFilter
        {
            get
            {
                return s_categoryFilter;
            }
        }

        /// <summary>
        /// Trace provider for this process.
        /// </summary>
        public static ITraceProvider TraceProvider
        {
            get
            {
                return s_provider;
            }

            set
            {
                ITraceProvider newProvider;

                //Trace module using the default trace provider.
                if(value == null)
                {
                    newProvider = TraceProviderFactory.CreateProvider(s_moduleName, s_moduleGuid, InitCategoryFilter, ChangeCategoryFilter, null, null);  
                    if(!ReferenceEquals(s_provider, newProvider))
                        (s_provider as CtxTraceListener)?.SetChangeCategoryFilterCallback(null);
                    // The new reference is published with Interlocked.Exchange so that concurrent
                    // tracers see either the old provider or the new one, never a torn value.
                    Interlocked.Exchange(ref s_provider,  newProvider);
                    return;
                }

                // The previous listener's filter callback is detached first. Without this, a
                // replaced CtxTraceListener could still change this module's filter after it has
                // stopped being the provider.
                ITraceProvider previousProvider = s_provider;
                if(previousProvider != null)
                {
                    CtxTraceListener previousCtxTraceListener = previousProvider as CtxTraceListener;
                    if(previousCtxTraceListener != null)
                    {
                        previousCtxTraceListener.SetChangeCategoryFilterCallback(null);
                    }
                }

                // Only a CtxTraceListener is wired to drive the category filter. Other providers
                // leave the filter where it was.
                CtxTraceListener ctxTraceListener = value as CtxTraceListener;
                if(ctxTraceListener != null)
                {
                    ctxTraceListener.SetChangeCategoryFilterCallback(new ChangeCategoryFilter(ChangeCategoryFilter));
                }

                // The provider is stored after the callback is attached, so a filter change raised
                // by the new listener is already routed here.
                s_provider = value;
            }
        }

        /// <summary>
        /// Creates an AppDomain forwarder.
        /// </summary>
        public static ITraceProvider NewAppDomainForwarder()
        {
            // The forwarder captures the provider that is current at the time of the call. A later
            // assignment to TraceProvider does not retarget forwarders that already exist.
            return new AppDomainForwarder(s_provider);
        }

        protected TraceModule() { }

        /// <summary>
        /// This runs once for each closed TInstaller type. Each module therefore has its own
        /// provider, filter and CategoryFilterChanged event.
        /// </summary>
        static TraceModule()
        {
            // The provider factory receives both callbacks. InitCategoryFilter sets the starting
            // filter without raising the event, and ChangeCategoryFilter handles later changes.
            ITraceProvider provider = TraceProviderFactory.CreateProvider(typeof(TInstaller), InitCategoryFilter, ChangeCategoryFilter, null, null);
            // This must run before anything reads s_moduleName or s_moduleGuid, because the null
            // branch of the TraceProvider setter depends on them.
            SetProvider(provider);
        }

        private static void SetProvider(ITraceProvider provider)
        {
            s_provider = provider;
            s_moduleName = s_provider.ModuleName;
            s_moduleGuid = s_provider.ModuleGuid;
        }

        /// <summary>
        /// This sets only the initial filter. It does not raise CategoryFilterChanged and does not
        /// touch in-memory tracing.
        /// </summary>
        private static void InitCategoryFilter(TraceCategoryIds categoryFilter)
        {
            s_categoryFilter = categoryFilter;
        }

        private static void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            // The old value is captured before it is overwritten so that the event can report both
            // the old and the new filter.
            TraceCategoryIds prevFilter = s_categoryFilter;
            s_categoryFilter = categoryFilter;

            // In-memory tracing is switched on whenever any category bit is set, and off when the
            // filter is zero. The filter is stored first, so tracers that see the ring enabled
            // also see the new filter.
            InMemoryTracing.SetTraceInMemory(provider, (uint)categoryFilter != 0);
            OnCategoryFilterChanged(prevFilter, categoryFilter);
        }

        /// <summary>
        /// Event signaled every time category filter changes.
        /// </summary>
        public static event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        private static void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            // The event is static, so the sender is null. The null-conditional invoke reads the
            // delegate once, which avoids a race with handlers unsubscribing concurrently.
            CategoryFilterChanged?.Invoke(null, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
        }

        /// <summary>
        /// Traces a Verbose message.
        /// </summary>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(string message)
        {
            // A message goes either to the provider or to the in-memory ring, never to both. The
            // ring only takes messages whose category is filtered out, and only while in-memory
            // tracing is on.
            if (0 != (s_categoryFilter & TraceCategoryIds.Verbose))
            {
                s_provider.TraceVerbose(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // The buffer reference is read once into a local so that the slot counter and the
                // Records array used for this write come from the same buffer instance.
                var buffer = InMemoryTracing.s_buffer;
                // The slot counter is advanced with Interlocked.Increment so that concurrent
                // writers each get their own index without a lock. The modulo wraps it into the
                // ring, so the newest record overwrites the oldest once the buffer is full. For
                // example, with a buffer size of 4, counter values 5 and 9 both land on index 1.
                // Because the counter is incremented before it is used, each write takes the value
                // after the increment.
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                // No formatting happens here. The message and its arguments are handed to the
                // record as they are, which keeps this disabled-category path cheap.
                record.Load(s_provider, TraceCategory.Verbose, message, null);
            }
        }

        /// <summary>
        /// Traces a Verbose message.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Verbose))
            {
                s_provider.TraceVerbose(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Verbose, format, args);
            }
        }

        /// <summary>
        /// Traces an information tracing message.
        /// </summary>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(string message)
        {
            if(0 != (s_categoryFilter & TraceCategoryIds.Information))
            {
                s_provider.TraceInformation(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Information, message, null);
            }
        }

        /// <summary>
        /// Traces an information tracing message.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Information))
            {
                s_provider.TraceInformation(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Information, format, args);
            }
        }

        /// <summary>
        /// Traces an warning tracing message.
        /// </summary>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(string message)
        {
            if(0 != (s_categoryFilter & TraceCategoryIds.Warning))
            {
                s_provider.TraceWarning(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Warning, message, null);
            }
        }

        /// <summary>
        /// Traces a warning tracing message.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Warning))
            {
                s_provider.TraceWarning(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Warning, format, args);
            }
        }

        /// <summary>
        /// Traces an error tracing messages.
        /// </summary>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(string message)
        {
            if(0 != (s_categoryFilter & TraceCategoryIds.Error))
            {
                s_provider.TraceError(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Error, message, null);
            }
        }

        /// <summary>
        /// Traces an error tracing messages.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Error))
            {
                s_provider.TraceError(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Error, format, args);
            }
        }

        /// <summary>
        /// TraceVerbose entry to a function.
        /// </summary>
        /// <param name="message">Message to trace.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry([CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Entry and exit records share the EntryExit category and are told apart only by
                // the "Enter: " or "Exit: " prefix.
                s_provider.TraceEntryExit("Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, "Enter: " + message, null);
            }
        }

        /// <summary>
        /// TraceVerbose entry to a function.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The "Enter: " prefix is put in front of the format string itself. Because the
                // prefix contains no braces, the placeholder indexes in the format are unaffected.
                s_provider.TraceEntryExit("Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, "Enter: " + format, args);
            }
        }

        /// <summary>
        /// TraceVerbose return of function.
        /// </summary>
        /// <param name="message">Message to trace.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit("Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, "Exit: " + message, null);
            }
        }

        /// <summary>
        /// TraceVerbose return of function.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit("Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, "Exit: " + format, args);
            }
        }

        /// <summary>
        /// Creates a performance tracker for EntryExit tracing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit([CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The entry line is written right away. The returned tracker is given the bare
                // message without the prefix, presumably for its exit record.
                s_provider.TraceEntryExit("Enter: " + message);
                return new TraceProviderEntryExit(s_provider, message);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(s_provider, message);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker for EntryExit tracing.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // When the provider is active, the message is formatted once here with the
                // invariant culture, so the entry text and the tracker share the same string
                // regardless of thread culture. A malformed format throws FormatException at this
                // point.
                var formattedMessage = string.Format(CultureInfo.InvariantCulture, format, args);

                s_provider.TraceEntryExit("Enter: " + formattedMessage);
                return new TraceProviderEntryExit(s_provider, formattedMessage);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                // The in-memory path keeps format and args unformatted, so nothing is formatted
                // while the category is filtered out.
                return new InMemoryEntryExit(s_provider, format, args);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker.
        /// </summary>
        /// <param name="message">Message to be written on completion.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, message);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, message);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker.
        /// </summary>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, format, args);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, format, args);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker.
        /// </summary>
        /// <param name="postStopAction">Postaction to be called upon stopping the performance tracker.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(PostStopAction postStopAction)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, postStopAction);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, postStopAction);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Traces a Verbose message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(TC traceContext, string message)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Verbose))
            {
                s_provider.TraceVerbose(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Verbose, traceContext, message, null);
            }
        }

        /// <summary>
        /// Traces a Verbose message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Verbose))
            {
                s_provider.TraceVerbose(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Verbose, traceContext, format, args);
            }
        }

        /// <summary>
        /// Traces an information tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(TC traceContext, string message)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Information))
            {
                s_provider.TraceInformation(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Information, traceContext, message, null);
            }
        }

        /// <summary>
        /// Traces an information tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Information))
            {
                s_provider.TraceInformation(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Information, traceContext, format, args);
            }
        }

        /// <summary>
        /// Traces a warning tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(TC traceContext, string message)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Warning))
            {
                s_provider.TraceWarning(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Warning, traceContext, message, null);
            }
        }

        /// <summary>
        /// Traces a warning tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Warning))
            {
                s_provider.TraceWarning(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Warning, traceContext, format, args);
            }
        }

        /// <summary>
        /// Traces an error tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to traced.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(TC traceContext, string message)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Error))
            {
                s_provider.TraceError(traceContext, message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Error, traceContext, message, null);
            }
        }

        /// <summary>
        /// Traces an error tracing message within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(TC traceContext, string format, params object[] args)
        {
            if (0 != (s_categoryFilter & TraceCategoryIds.Error))
            {
                s_provider.TraceError(traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.Error, traceContext, format, args);
            }
        }

        /// <summary>
        /// TraceVerbose entry to a function within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to trace.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(traceContext, "Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, traceContext, "Enter: " + message, null);
            }
        }

        /// <summary>
        /// TraceVerbose entry to a function within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(traceContext, "Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, traceContext, "Enter: " + format, args);
            }
        }

        /// <summary>
        /// TraceVerbose return of function within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to trace.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(traceContext, "Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, traceContext, "Exit: " + message, null);
            }
        }

        /// <summary>
        /// TraceVerbose return of function within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(traceContext, "Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                var record = buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize];
                record.Load(s_provider, TraceCategory.EntryExit, traceContext, "Exit: " + format, args);
            }
        }

        /// <summary>
        /// Creates a performance tracker for EntryExit tracing within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to trace.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(traceContext, "Enter: " + message);
                return new TraceProviderEntryExit(s_provider, traceContext, message);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(s_provider, traceContext, message);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker for EntryExit tracing within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The same invariant-culture eager formatting applies here as in the overload
                // without a context.
                var formattedMessage = string.Format(CultureInfo.InvariantCulture, format, args);

                s_provider.TraceEntryExit(traceContext, "Enter: " + formattedMessage);
                return new TraceProviderEntryExit(s_provider, traceContext, formattedMessage);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(s_provider, traceContext, format, args);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="message">Message to be written on completion.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, traceContext, message);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, traceContext, message);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="format">Formatted message to be traced.</param>
        /// <param name="args">Parameters required by the format.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, traceContext, format, args);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, traceContext, format, args);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a performance tracker within a trace context.
        /// </summary>
        /// <param name="traceContext">Trace context.</param>
        /// <param name="postStopAction">Postaction to be called upon stopping the performance tracker.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(s_provider, traceContext, postStopAction);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, traceContext, postStopAction);
            }
            else
            {
                return null;
            }
        }
    } //end class TraceModule
} //end namespace Obrotro.Diagnostics.Tracing
