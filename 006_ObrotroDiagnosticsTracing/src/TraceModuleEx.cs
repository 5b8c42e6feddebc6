/*
 * TraceModuleEx sits between callers and an ITraceProvider. It keeps a category bitmask that
 * decides, for each call, whether a trace is forwarded to the provider or, when in-memory tracing
 * is switched on, written into a shared ring buffer instead. Providers built by
 * TraceProviderFactory get ChangeCategoryFilter as their callback. That callback updates the mask,
 * turns in-memory tracing for the provider on or off, and raises CategoryFilterChanged. Every
 * forwarded or buffered call first passes its context through the current TcModifier. The
 * entry/exit and performance methods return a tracker object, or null when nothing would record
 * it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using Galretia.DiagnosticsBase.Tracing.DotNetCore;

namespace Obrotro.Diagnostics.Tracing
{
    public class TraceModuleEx
    {
        /// <summary>
        /// Destination of every forwarded trace. SetProvider sets it in the constructors, and the
        /// TraceProvider setter swaps it later.
        /// </summary>
        private ITraceProvider m_provider;

        /// <summary>
        /// Copied from the provider by SetProvider. They are read only when TraceProvider is
        /// assigned null, to build a replacement. The setter's non-null path does not refresh them,
        /// so they keep the values from construction.
        /// </summary>
        private string m_moduleName, m_moduleGuid;

        /// <summary>
        /// Starts as All, so every category is forwarded until a provider callback narrows it. Each
        /// trace method tests a single flag with a bitwise AND, and a zero mask sends everything to
        /// the in-memory path.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;
        public TraceCategoryIds CategoryFilter
        {
            get { return m_categoryFilter; }
        }

        public ITraceProvider TraceProvider
        {
            get
            {
                return m_provider;
            }
            set
            {
                if (value == null)
                {
                    // Assigning null does not clear the provider. It builds a new one from the
                    // stored module name and guid, the change callback and the setting getter. The
                    // replacement gets the callback from the factory; the old provider's callback
                    // is detached unless the factory handed back the same provider.
                    ITraceProvider createdTraceProvider = TraceProviderFactory.CreateProvider(m_moduleName, m_moduleGuid, new ChangeCategoryFilter(ChangeCategoryFilter), m_settingGetter);
                    if (!ReferenceEquals(m_provider, createdTraceProvider))
                        (m_provider as GalretiaTraceListener)?.SetChangeCategoryFilterCallback(null);
                    // Publishes the new provider with an atomic write. A trace call that read
                    // m_provider before this point still completes against the old provider.
                    Interlocked.Exchange(ref m_provider, createdTraceProvider);
                    return;
                }

                // Detaching first means the outgoing listener can no longer rewrite this module's
                // filter. If value is the current listener, it is detached here and reattached
                // just below.
                if (m_provider is GalretiaTraceListener oldTraceProvider)
                {
                    oldTraceProvider.SetChangeCategoryFilterCallback(null);
                }

                // Only a GalretiaTraceListener is wired to push filter changes. Any other provider
                // leaves CategoryFilter at its current value until something calls
                // ChangeCategoryFilter.
                if (value is GalretiaTraceListener newTraceProvider)
                {
                    newTraceProvider.SetChangeCategoryFilterCallback(new ChangeCategoryFilter(ChangeCategoryFilter));
                }

                // Atomic publish of the caller's provider. m_moduleName and m_moduleGuid still
                // hold the values SetProvider recorded.
                Interlocked.Exchange(ref m_provider, value);
            }
        }

        /// <summary>
        /// Set only by the constructors that take a SettingGetter, and null otherwise. It is handed
        /// to the factory when the provider is rebuilt through a null assignment.
        /// </summary>
        private readonly SettingGetter m_settingGetter;

        /// <summary>
        /// Never null, because the setter falls back to NullTcModifier.Singleton. The trace methods
        /// can therefore call ModifyTc without checking.
        /// </summary>
        private ITcModifier m_tcModifier = NullTcModifier.Singleton;
        public ITcModifier TcModifier
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_tcModifier;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_tcModifier = value ?? NullTcModifier.Singleton;
            }
        }

        /// <summary>
        /// Raised only from ChangeCategoryFilter's non-null-provider branch, through
        /// OnCategoryFilterChanged.
        /// </summary>
        public event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        /// <summary>
        /// Wraps whichever provider is current at the time of the call. Later changes to
        /// TraceProvider do not reach the returned forwarder.
        /// </summary>
        public ITraceProvider NewAppDomainForwarder()
        {
            return new AppDomainForwarder(m_provider);
        }

        /// <summary>
        /// Delegates to the provider constructor, so SetProvider records the NullProvider's name
        /// and guid. No filter callback is wired, so CategoryFilter stays All.
        /// </summary>
        public TraceModuleEx()
            : this(new NullProvider())
        {
        }

        public TraceModuleEx(Type traceModuleInstallerType)
        {
            // The method group ChangeCategoryFilter becomes the factory callback. m_settingGetter
            // stays null for this constructor.
            SetProvider(TraceProviderFactory.CreateProvider(traceModuleInstallerType, ChangeCategoryFilter));
        }

        public TraceModuleEx(Type traceModuleInstallerType, SettingGetter settingGetter)
        {
            // The getter goes straight to the factory and is also stored for later rebuilds.
            SetProvider(TraceProviderFactory.CreateProvider(traceModuleInstallerType, ChangeCategoryFilter, settingGetter));
            m_settingGetter = settingGetter;
        }

        public TraceModuleEx(string moduleName)
        {
            // Passes a null guid. SetProvider then stores whatever guid the created provider
            // reports.
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, null, ChangeCategoryFilter));
        }

        public TraceModuleEx(string moduleName, SettingGetter settingGetter)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, null, ChangeCategoryFilter, settingGetter));
            m_settingGetter = settingGetter;
        }

        public TraceModuleEx(string moduleName, string moduleGuid)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, moduleGuid, ChangeCategoryFilter));
        }

        public TraceModuleEx(string moduleName, string moduleGuid, SettingGetter settingGetter)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, moduleGuid, ChangeCategoryFilter, settingGetter));
            m_settingGetter = settingGetter;
        }

        /// <summary>
        /// Uses the provider exactly as given. Unlike the TraceProvider setter, this does not
        /// attach a filter callback even to a GalretiaTraceListener, so the filter stays All unless
        /// something else calls ChangeCategoryFilter.
        /// </summary>
        public TraceModuleEx(ITraceProvider provider)
        {
            SetProvider(provider);
        }

        /// <summary>
        /// Rejects null and records the provider's name and guid for later null-assignment
        /// rebuilds. It does not touch callbacks or the filter.
        /// </summary>
        protected void SetProvider(ITraceProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            m_provider = provider;
            m_moduleName = m_provider.ModuleName;
            m_moduleGuid = m_provider.ModuleGuid;
        }

        /// <summary>
        /// Filter-change callback. With a provider, it stores the mask, then passes true to
        /// SetTraceInMemory when any bit is set and false when the mask is zero (for example
        /// Verbose|Error gives true, 0 gives false), then raises the event with the old and new
        /// masks. With a null provider, the mask is stored silently, with no event and no in-memory
        /// change.
        /// </summary>
        protected void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            if (provider != null)
            {
                TraceCategoryIds oldCategoryFilter = m_categoryFilter;
                m_categoryFilter = categoryFilter;

                InMemoryTracing.SetTraceInMemory(provider, categoryFilter != 0);

                OnCategoryFilterChanged(oldCategoryFilter, categoryFilter);
            }
            else
            {
                m_categoryFilter = categoryFilter;
            }
        }

        /// <summary>
        /// Virtual hook. An override that skips the base call stops the event. The null-conditional
        /// invoke makes the no-subscriber case a no-op, and handlers run on whatever thread invoked
        /// the callback.
        /// </summary>
        protected virtual void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            CategoryFilterChanged?.Invoke(this, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
        }

        #region Trace Traffic

        /// <summary>
        /// Pattern shared by every plain trace method below. Because of Conditional("TRACE"), calls
        /// and their argument evaluation vanish from builds without the TRACE symbol. If the
        /// category bit is set, the call is forwarded. Otherwise it is buffered only if in-memory
        /// tracing is on, and dropped if not.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(m_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    // Reading s_buffer once into a local keeps Records and Slot from the same
                    // buffer even if the static is replaced mid-call.
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    // Interlocked.Increment gives concurrent callers distinct counter values, and
                    // the modulo wraps them into the buffer so the oldest records are overwritten.
                    // With a buffer size of 1024, the first write lands in slot 1 and the 1025th
                    // in slot 1 again.
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Verbose, m_tcModifier.ModifyTc(traceContext), message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            // Format and args travel unformatted, so formatting cost falls on the provider or on
            // the record's Load, not on the caller.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Verbose, m_tcModifier.ModifyTc(traceContext), format, args);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceInformation(TC traceContext, string message)
        {
            // Same forward-or-buffer path as TraceVerbose, gated by the Information flag.
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(m_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Information, m_tcModifier.ModifyTc(traceContext), message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Information, m_tcModifier.ModifyTc(traceContext), format, args);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceWarning(TC traceContext, string message)
        {
            // Same path, gated by the Warning flag.
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(m_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Warning, m_tcModifier.ModifyTc(traceContext), message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Warning, m_tcModifier.ModifyTc(traceContext), format, args);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceError(TC traceContext, string message)
        {
            // Same path, gated by the Error flag, so errors are dropped too when their bit is
            // clear and in-memory tracing is off.
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(m_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Error, m_tcModifier.ModifyTc(traceContext), message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.Error, m_tcModifier.ModifyTc(traceContext), format, args);
                }
            }
        }

        #endregion

        #region EntryExit

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceEntry(TC traceContext,
            [System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            // CallerMemberName fills message with the calling member's name when it is omitted, so
            // TraceEntry(tc) produces "Enter: " followed by that name.
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Enter: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Enter: " + message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The prefix is joined to the format string, not to the formatted result. The args
                // are applied afterwards by the provider or the buffered record.
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceExit(TC traceContext, string message)
        {
            // Uses the same EntryExit flag as TraceEntry, so paired entry and exit lines are
            // either both forwarded or both diverted.
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Exit: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Exit: " + message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    InMemoryTracingBuffer records = InMemoryTracing.s_buffer;
                    records.Records[Interlocked.Increment(ref records.Slot) % InMemoryTracing.s_bufferSize]
                        .Load(m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
                }
            }
        }

        /// <summary>
        /// Not conditional, because it returns a value. The entry line is written immediately, and
        /// the returned tracker carries the provider, context and message for the exit side.
        /// Callers must tolerate a null result when neither the filter nor in-memory entry/exit
        /// tracing is on.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext,
            [System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The modified context is computed once and shared by the entry line and the
                // tracker, so both sides report the same context.
                traceContext = m_tcModifier.ModifyTc(traceContext);
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
                return new TraceProviderEntryExit(m_provider, traceContext, message);
            }
            // Gated by s_isOnWithEntryExit, a separate switch from the s_isOn flag the plain trace
            // methods use. Nothing is written at this point, and the in-memory tracker receives
            // the raw message.
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(m_provider, m_tcModifier.ModifyTc(traceContext), message);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Formats eagerly with the invariant culture so the entry line and the tracker
                // share one string. The in-memory branch below passes format and args unformatted
                // instead.
                string message = string.Format(CultureInfo.InvariantCulture, format, args);
                traceContext = m_tcModifier.ModifyTc(traceContext);
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
                return new TraceProviderEntryExit(m_provider, traceContext, message);
            }
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(m_provider, m_tcModifier.ModifyTc(traceContext), format, args);
            }
            return null;
        }

        #endregion

        #region Performance
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string message)
        {
            // No line is written here. The provider branch only creates a stopwatch tracker bound
            // to the provider and the modified context.
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), message);
            }
            // Falls back to an in-memory stopwatch only when s_isOnWithPerformance is set.
            // Otherwise it returns null, which callers must handle.
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), message);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
        {
            // Same choice as the message overload, with format and args handed to the stopwatch
            // unformatted.
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), format, args);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), format, args);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            // Passes a PostStopAction where the other overloads pass message text. What runs after
            // the stop is left to the stopwatch, and the filter and in-memory gates are the same
            // as in the other overloads.
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), postStopAction);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, m_tcModifier.ModifyTc(traceContext), postStopAction);
            }
            return null;
        }

        #endregion
    }
}
