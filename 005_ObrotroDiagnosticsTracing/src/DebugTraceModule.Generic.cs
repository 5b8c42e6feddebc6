/*
 * Holds the static tracing state shared by both partial halves of DebugTraceModule<TInstaller> and
 * routes the context-free trace calls. The static constructor asks TraceProviderFactory for a
 * provider keyed by TInstaller and hands it InitCategoryFilter and ChangeCategoryFilter, so the
 * provider can set the category filter; the module name and GUID are cached for later re-creation.
 * Each trace method tests its bit in s_categoryFilter and either calls the provider or, with the
 * bit clear and in-memory tracing on, writes a ring-buffer record. Filter changes also switch
 * in-memory tracing and raise CategoryFilterChanged. Statics belong to each closed generic type,
 * so every installer type gets its own provider and filter.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    [CLSCompliant(false)]
    public partial class DebugTraceModule<TInstaller> where TInstaller : DebugTraceModuleInstaller
    {
        /// <summary>
        /// Starts as All, so every category goes to the provider until a callback replaces it.
        /// Field initializers run before the static constructor body, so a value passed to
        /// InitCategoryFilter while the factory builds the provider overrides this one.
        /// </summary>
        private static TraceCategoryIds s_categoryFilter = TraceCategoryIds.All;
        private static ITraceProvider? s_provider; // initialized in clinit
        /// <summary>
        /// Copied from the first provider by SetProvider and read only when TraceProvider is set to
        /// null and a provider must be rebuilt.
        /// </summary>
        private static string? s_moduleName, s_moduleGuid;
        /// <summary>
        /// Raised with a null sender after every ChangeCategoryFilter call, including calls that
        /// pass the value already in effect.
        /// </summary>
        public static event EventHandler<CategoryFilterChangedEventArgs>? CategoryFilterChanged;

        /// <summary>
        /// Read-only from outside; within this code the filter changes only through the two
        /// callbacks handed to the provider.
        /// </summary>
        public static TraceCategoryIds CategoryFilter
        {
            get { return s_categoryFilter; }
        }

        public static ITraceProvider TraceProvider
        {
            get
            {
                return s_provider!;
            }
            set
            {
                // Assigning null does not turn tracing off: a fresh provider is built from the
                // cached name and GUID and installed with Interlocked.Exchange.
                if (value == null)
                {
                    ITraceProvider p = TraceProviderFactory.CreateProvider(s_moduleName, s_moduleGuid,
                        InitCategoryFilter, ChangeCategoryFilter);
                    Interlocked.Exchange(ref s_provider, p);
                    return;
                }
                // The outgoing listener's callback is detached first, so once replaced it can no
                // longer change this module's filter.
                if (s_provider != null && s_provider is CtxTraceListener)
                {
                    ((CtxTraceListener)s_provider).SetChangeCategoryFilterCallback(null);
                }
                // Only a CtxTraceListener is wired to push filter changes back; any other
                // provider leaves the filter as it is.
                if (value is CtxTraceListener)
                {
                    ((CtxTraceListener)value).SetChangeCategoryFilterCallback(ChangeCategoryFilter);
                }
                // The name and GUID caches are not refreshed from the new provider, so a later
                // null assignment rebuilds from the values captured at startup.
                s_provider = value;
            }
        }

        /// <summary>
        /// Wraps the provider current at call time; a later TraceProvider assignment does not
        /// change the instance already handed to the forwarder.
        /// </summary>
        public static ITraceProvider NewAppDomainForwarder()
        {
            return new AppDomainForwarder(s_provider!);
        }

        /// <summary>
        /// Runs once per closed generic type before any of its static members is used, which is
        /// what lets every trace method dereference s_provider with !.
        /// </summary>
        static DebugTraceModule()
        {
            // Both callbacks are handed over while the provider is being created, so the factory
            // can set the initial filter before SetProvider stores the result.
            SetProvider(TraceProviderFactory.CreateProvider(typeof(TInstaller), InitCategoryFilter, ChangeCategoryFilter));
        }

        /// <summary>
        /// Reads ModuleGuid and ModuleName from the provider immediately, so the factory must not
        /// return null here.
        /// </summary>
        private static void SetProvider(ITraceProvider provider)
        {
            s_provider = provider;
            s_moduleGuid = s_provider.ModuleGuid;
            s_moduleName = s_provider.ModuleName;
        }

        /// <summary>
        /// Sets the filter without touching in-memory tracing or raising CategoryFilterChanged,
        /// unlike ChangeCategoryFilter.
        /// </summary>
        private static void InitCategoryFilter(TraceCategoryIds categoryFilter)
        {
            s_categoryFilter = categoryFilter;
        }

        /// <summary>
        /// Called by the provider, and the order of steps matters. The old value is captured before
        /// it is overwritten so the event can report both values, and in-memory tracing is switched
        /// before any handler runs. Example: a change from All to 0 calls
        /// SetTraceInMemory(provider, false) and raises the event with (All, 0); any nonzero filter
        /// passes true.
        /// </summary>
        private static void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            TraceCategoryIds oldCategoryFilter = s_categoryFilter;
            s_categoryFilter = categoryFilter;
            
            // in-memory tracing or not
            InMemoryTracing.SetTraceInMemory(provider, categoryFilter != 0);
            
            // Raise the event that the tracing Category Filter changed
            OnCategoryFilterChanged(oldCategoryFilter, categoryFilter);
        }
        
        /// <summary>
        /// The ?. invocation reads the delegate once, so a handler removed on another thread
        /// between the test and the call cannot cause a null dereference.
        /// </summary>
        private static void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, 
                                                    TraceCategoryIds newCategoryFilter)
        {
            CategoryFilterChanged?.Invoke(null, new CategoryFilterChangedEventArgs(oldCategoryFilter,
                                                                                   newCategoryFilter));
        }

        /// <summary>
        /// Protected, so the type can be subclassed but not created directly; all tracing goes
        /// through its static members.
        /// </summary>
        protected DebugTraceModule() { }
            
        /// <summary>
        /// Same filter test and ring-buffer write as the context overloads, except that the record
        /// is loaded without a context argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceVerbose(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                s_provider!.TraceVerbose(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                // One slot counter and buffer serve all threads and categories, so records of
                // different levels interleave, and each write beyond s_bufferSize overwrites the
                // oldest record.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Verbose, message, null);
            }
        }

        /// <summary>
        /// The format string and arguments are passed on unformatted; this method does no
        /// formatting of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceVerbose(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                s_provider!.TraceVerbose(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Verbose, format, args);
            }
        }

        /// <summary>
        /// Keyed on the Information bit and stored under TraceCategory.Information when that bit is
        /// clear.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceInformation(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                s_provider!.TraceInformation(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Information, message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceInformation(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                s_provider!.TraceInformation(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Information, format, args);
            }
        }

        /// <summary>
        /// Keyed on the Warning bit; otherwise identical to TraceInformation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceWarning(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                s_provider!.TraceWarning(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Warning, message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceWarning(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                s_provider!.TraceWarning(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Warning, format, args);
            }
        }

        /// <summary>
        /// Keyed on the Error bit; with Error cleared and in-memory tracing off, the message is
        /// dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceError(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                s_provider!.TraceError(message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Error, message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceError(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                s_provider!.TraceError(format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.Error, format, args);
            }
        }

        /// <summary>
        /// When message is omitted, CallerMemberName fills it in, so TraceEntry() inside a method
        /// named Run traces "Enter: Run".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceEntry([CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit("Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, "Enter: " + message, null);
            }
        }

        /// <summary>
        /// Joins "Enter: " to the format string before routing; the args are not touched.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceEntry(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit("Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, "Enter: " + format, args);
            }
        }

        /// <summary>
        /// Needs an explicit name, because message has no CallerMemberName default; "Exit: " is
        /// prepended before routing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceExit(string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit("Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, "Exit: " + message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public static void TraceExit(string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider!.TraceEntryExit("Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Handle In-Memory Tracing
                InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                    .Load((ITraceProviderInfo)s_provider!, TraceCategory.EntryExit, "Exit: " + format, args);
            }
        }

        /// <summary>
        /// Returns null and has no Conditional attribute, so the call is compiled into every build.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker? TraceEntryExit([CallerMemberName] string message = "")
	    {
		    return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker? TraceEntryExit(string format, params object[] args)
	    {
		    return null;
	    }

        /// <summary>
        /// Returns null regardless of the message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(string message)
	        {
		        return null;
	        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(string format, params object[] args)
            {
                return null;
            }

        /// <summary>
        /// The postStopAction argument is ignored and null is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker? TracePerformance(PostStopAction postStopAction)
            {
                return null;
            }
    }
}
