/*
 * Routes Verbose, Information, Warning, Error and entry/exit messages, with or without a trace
 * context, to a single ITraceProvider. Each void trace method tests its category bit in
 * m_categoryFilter. A set bit forwards the call to m_provider. A cleared bit records the message
 * in the shared InMemoryTracing ring buffer when that buffer is switched on, and drops it
 * otherwise. The provider starts as a NullProvider and is replaced through the TraceProvider
 * setter, which either builds one with TraceProviderFactory (on null) or moves the
 * ChangeCategoryFilter callback between CtxTraceListener instances. The void methods are marked
 * Conditional("DEBUG"), so their calls vanish from callers compiled without DEBUG, while the
 * tracker-returning methods stay in every build and return null.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Instances write to the static InMemoryTracing buffer shared with every other instance, so
    /// records from different modules interleave in one ring.
    /// </summary>
    public class DebugTraceModule
    {
        /// <summary>
        /// Bit mask of enabled categories, starting at All. Each void trace method ANDs it with one
        /// TraceCategoryIds flag and forwards only on a non-zero result; for example, a mask
        /// holding only Error lets TraceError through and diverts TraceWarning.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;
        /// <summary>
        /// Starts as a NullProvider so that trace calls made before any provider is assigned still
        /// have a target; the TraceProvider setter replaces it.
        /// </summary>
        private ITraceProvider m_provider = new NullProvider();
        /// <summary>
        /// Handed, together with m_moduleGuid, to TraceProviderFactory.CreateProvider when
        /// TraceProvider is assigned null.
        /// </summary>
        private string m_moduleName = null;
        private string m_moduleGuid = null;
        /// <summary>
        /// Assigned only by the constructors that take a SettingGetter and null otherwise. It is
        /// passed to the factory when TraceProvider is set to null, so a module built without one
        /// gives the factory a null getter.
        /// </summary>
        private readonly SettingGetter m_settingGetter;

        #region Constructor

        /// <summary>
        /// Sets name and guid to null, the same values the field initializers already gave them,
        /// and leaves the NullProvider and the All mask in place.
        /// </summary>
        public DebugTraceModule()
        {
            this.m_moduleGuid = null;
            this.m_moduleName = null;
        }

        public DebugTraceModule(Type traceModuleInstallerType)
        {
        }


        /// <summary>
        /// Keeps the setting getter so that a later TraceProvider = null can pass it to
        /// TraceProviderFactory; until then the provider remains a NullProvider.
        /// </summary>
        public DebugTraceModule(Type traceModuleInstallerType, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModule(string moduleName)
        {
        }

        /// <summary>
        /// Stores settingGetter for the factory path of the TraceProvider setter; the provider
        /// remains a NullProvider.
        /// </summary>
        public DebugTraceModule(string moduleName, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModule(string moduleName, string moduleGuid)
        {
        }

        /// <summary>
        /// As with the other SettingGetter overloads, the getter kept here is the value the
        /// TraceProvider setter later reads.
        /// </summary>
        public DebugTraceModule(string moduleName, string moduleGuid, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModule(ITraceProvider provider)
        {
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Read-only view of the mask the trace methods test; there is no setter, so callers cannot
        /// change the mask through this property.
        /// </summary>
        public TraceCategoryIds CategoryFilter { get { return m_categoryFilter; } }
        /// <summary>
        /// Assigning null asks TraceProviderFactory for a new provider. Assigning an object
        /// installs it directly and moves the ChangeCategoryFilter callback from the old
        /// CtxTraceListener, if any, to the new one.
        /// </summary>
        public ITraceProvider TraceProvider
        {
            get
            {
                return m_provider;
            }
            set
            {
                // A null value is never stored; it triggers creation of a provider from the stored
                // module name, guid and setting getter.
                if (value == null)
                {
                    /// Since the debug module object only have one trace provider, 
                    /// there is no need for InitCategoryFilter.
                    /// It's called here for simplicity
                    ITraceProvider newTraceProvider =
                            TraceProviderFactory.CreateProvider(this.m_moduleName,
                                                                this.m_moduleGuid,
                                                                this.InitCategoryFilter,
                                                                this.ChangeCategoryFilter,
                                                                m_settingGetter, null);
                    // Interlocked.Exchange acts as a full memory barrier, so a thread tracing
                    // concurrently reads either the old provider or the new one.
                    System.Threading.Interlocked.Exchange(ref m_provider, newTraceProvider);
                }
                else
                {
                    // The old listener is detached first so it stops calling back into this module
                    // once it is no longer m_provider. A provider that is not a CtxTraceListener
                    // has no callback to clear.
                    CtxTraceListener currentCtxTraceListener = m_provider as CtxTraceListener;
                    if (currentCtxTraceListener != null)
                    {
                        currentCtxTraceListener.SetChangeCategoryFilterCallback(null);
                    }
                    CtxTraceListener newCtxTraceListener = value as CtxTraceListener;
                    if (newCtxTraceListener != null)
                    {
                        // Only CtxTraceListener providers receive the callback; other
                        // ITraceProvider types are installed without one.
                        newCtxTraceListener.SetChangeCategoryFilterCallback(this.ChangeCategoryFilter);
                    }
                    // Assigned after the callback wiring, so the new provider already holds its
                    // callback when trace calls reach it. Reassigning the same listener first
                    // clears and then restores its callback.
                    m_provider = value;
                }
            }
        }

        /// <summary>
        /// Raised through OnCategoryFilterChanged with the old and new masks.
        /// </summary>
        public event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        /// <summary>
        /// Returns a fresh NullProvider on each call rather than an object tied to m_provider.
        /// </summary>
        public ITraceProvider NewAppDomainForwarder()
        {
            return new NullProvider();
        }
        #endregion Properties

        #region Virtual Method
        /// This function set the category filter right after creating the trace listener.
        /// Right now since the debug module object will only have one listener, there is 
        /// no need of using this callback. It's only here for simplicity.
        private void InitCategoryFilter(TraceCategoryIds categoryFilter)
        {
        }

        /// This function gets called whenever we need to change the category filter.
        /// Right now since the debug module object will only have one trace provider,
        /// there is no need of using this callback.
        private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
        }

        /// <summary>
        /// Derived classes can override this to react to or suppress the event. The ?. operator
        /// reads the delegate once, so a handler removed on another thread between the check and
        /// the call cannot cause a NullReferenceException; with no subscribers nothing happens.
        /// </summary>
        protected virtual void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            CategoryFilterChanged?.Invoke(this, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
        }
        #endregion Virtual Method

        #region Tracing Methods

        #region Tracing Methods, no Context

        // Note: The calling of any Trace* should never throw an excpetion. All exceptions are swallowed within
        //       ITraceProvider.Trace* interface.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(string message)
        {
            // Only the Verbose bit matters here. Because of [Conditional], callers compiled
            // without DEBUG also skip evaluating the message argument, so side effects inside that
            // argument do not run there.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                // Forwarding and in-memory recording are exclusive: a message that passes the
                // filter is not also written to the ring buffer.
                m_provider.TraceVerbose(message);
            }
            else
            {
                // Messages the filter rejects are still captured while InMemoryTracing is on; when
                // it is off they are dropped.
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    // Increment returns the new Slot value. With s_bufferSize 8 and Slot at 8,
                    // this caller gets 9 and writes Records[1], overwriting the record left there
                    // on an earlier pass around the ring. Indices stay within 0 to s_bufferSize -
                    // 1 while Slot is non-negative.
                    buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Verbose, message);
                }
            }
        }

        /// <summary>
        /// Format and args travel separately to the provider and to the record. Nothing is
        /// formatted in this method, so formatting cost and any format error belong to whatever
        /// formats them later.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    // Claims a slot exactly as the message overload does; only the Load overload
                    // differs.
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Verbose, format, args);
                }
            }
        }

        /// <summary>
        /// Same flow as TraceVerbose with the Information bit and category. For example, with a
        /// mask holding Verbose but not Information, this call goes to the ring buffer (when on)
        /// instead of the provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Information, message);
                }
            }
        }

        /// <summary>
        /// A call such as TraceInformation("{0} items", n) packs n into args at the call site, and
        /// Conditional removes that packing together with the call when DEBUG is undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Information, format, args);
                }
            }
        }

        /// <summary>
        /// The flag tested is TraceCategoryIds.Warning, but Load receives TraceCategory.Warning, a
        /// different type. The two must be kept matched by hand in every method.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Warning, message);
                }
            }
        }

        /// <summary>
        /// AggressiveInlining asks the JIT to inline the filter test into the caller, keeping the
        /// disabled-category path short.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Warning, format, args);
                }
            }
        }

        /// <summary>
        /// Error messages follow the same mask as every other category: clearing the Error bit
        /// diverts them to the ring buffer or drops them, with no special case for severity.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Error, message);
                }
            }
        }

        /// <summary>
        /// The caller allocates the params array before the filter is checked, even when the
        /// message ends up filtered out.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Error, format, args);
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills message with the calling member's name when it is omitted, so
        /// TraceEntry() inside Save sends "Enter: Save". A single explicit string binds here rather
        /// than to the params overload because no array is needed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry([System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The "Enter: " prefix is concatenated only on the branch actually taken, and both
                // branches produce identical text.
                m_provider.TraceEntryExit("Enter: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, "Enter: " + message);
                }
            }
        }

        /// <summary>
        /// Here the prefix joins the format string. TraceEntry("{0} of {1}", 3, 7) yields the
        /// format "Enter: {0} of {1}", with placeholders still filled from args in order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit("Enter: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, "Enter: " + format, args);
                }
            }
        }

        /// <summary>
        /// Unlike TraceEntry, message has no CallerMemberName default and must be supplied; the
        /// text becomes "Exit: " followed by it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit("Exit: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, "Exit: " + message);
                }
            }
        }

        /// <summary>
        /// Exit counterpart of the formatted TraceEntry. Entry and exit share the EntryExit bit, so
        /// one flag switches both on or off together.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit("Exit: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, "Exit: " + format, args);
                }
            }
        }

        /// <summary>
        /// Returns a tracker type, so it cannot carry [Conditional], which requires a void method,
        /// and its call stays in every build. It returns null, so callers must not dereference the
        /// result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit([CallerMemberName] string message = "")
        {
            return null;
        }

        /// <summary>
        /// Same null result as the CallerMemberName overload, in every build.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(string format, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Returns null in every build; a caller that would use the tracker must guard against
        /// null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(string message)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(string format, params object[] args)
        {
            return null;
        }

#pragma warning disable 1591

        /// <summary>
        /// Takes a PostStopAction instead of a message, yet returns null like the other
        /// TracePerformance overloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(PostStopAction postStopAction)
        {
            return null;
        }
        #endregion Tracing Methods, no Context

        #region Tracing Methods, with Context

        // Note: The calling of any Trace* should never throw an excpetion. All exceptions are swallowed within
        //       ITraceProvider.Trace* interface.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(TC traceContext, string message)
        {
            // Mirrors the context-free overloads, passing traceContext as the first argument to
            // both the provider call and Load. The filter still depends only on the category bit,
            // never on the context.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(traceContext, message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    // The context is stored in the record alongside the provider, category and
                    // message.
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Verbose, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Passes traceContext, format and args on in that order; a null traceContext is not
        /// checked here and is handed on as is.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(traceContext, format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Verbose, traceContext, format, args);
                }
            }
        }

        /// <summary>
        /// A call whose first argument is a TC binds here, while a plain string first argument
        /// binds to the context-free TraceInformation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(traceContext, message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Information, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Called with no trailing arguments, args is an empty array; passing null explicitly gives
        /// null, and either value is handed on unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(traceContext, format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Information, traceContext, format, args);
                }
            }
        }

        /// <summary>
        /// In non-DEBUG callers the whole call disappears, including any expression that builds the
        /// context argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(traceContext, message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Warning, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Like every void method here it returns nothing, so callers cannot tell whether the
        /// message was forwarded, buffered or dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(traceContext, format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Warning, traceContext, format, args);
                }
            }
        }

        /// <summary>
        /// When InMemoryTracing is off and Error is masked out, both the message and the context
        /// are discarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(traceContext, message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Error, traceContext, message);
                }
            }
        }

        /// <summary>
        /// The slot is claimed with a single Interlocked.Increment, so concurrent callers get
        /// distinct indices until the counter has advanced a full s_bufferSize past a slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(traceContext, format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.Error, traceContext, format, args);
                }
            }
        }

        /// <summary>
        /// The context comes first and message last so CallerMemberName can still supply the
        /// default. TraceEntry(ctx) inside Open sends "Enter: Open" with ctx.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry(TC traceContext, [System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + message);
                }
            }
        }

        /// <summary>
        /// The prefix goes in front of the format string, not into args, so placeholder numbering
        /// in format is unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Enter: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + format, args);
                }
            }
        }

        /// <summary>
        /// As in the context-free TraceExit, the message must be given explicitly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Exit: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, traceContext, "Exit: " + message);
                }
            }
        }

        /// <summary>
        /// Shares the EntryExit bit and category with the three other entry and exit methods in
        /// this region.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Exit: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // atomically save the buffer in case InMemoryTracing.s_buffer is swapped
                    InMemoryTracingBuffer buffer = (InMemoryTracing.s_buffer);
                    buffer.Records[
                        System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                          .Load(m_provider, TraceCategory.EntryExit, traceContext, "Exit: " + format, args);
                }
            }
        }

        /// <summary>
        /// Context form of TraceEntryExit. It returns null and consults neither the mask nor the
        /// ring buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Returns null and reads neither the filter nor the provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string message)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
        {
            return null;
        }

#pragma warning disable 1591

        /// <summary>
        /// Context plus PostStopAction overload; like the other tracker methods, it returns null in
        /// every build.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            return null;
        }
        #endregion Tracing Methods, with Context
        #endregion Tracing Methods
    }
}
