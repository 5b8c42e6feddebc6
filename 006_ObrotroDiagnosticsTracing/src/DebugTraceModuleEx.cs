/*
 * Sends categorized trace messages (verbose, information, warning, error, entry/exit) from call
 * sites either to a replaceable trace provider or, when the category is filtered out, to a shared
 * in-memory ring buffer. Each trace method tests its category bit against the module's category
 * filter. On a pass it forwards the message to the current provider; otherwise, if in-memory
 * tracing is switched on, it writes the message into the next slot of the shared buffer. On both
 * paths the trace context first goes through the current TC modifier. All trace calls share the
 * provider and modifier fields, which are replaced through their property setters.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    public class DebugTraceModuleEx
    {
        /// <summary>
        /// Starts as TraceCategoryIds.All; each trace method ANDs its own category bit against this
        /// value to choose between the provider path and the in-memory path.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;
        /// <summary>
        /// Starts as a NullProvider, so trace calls and the provider-info cast have a non-null
        /// target before any provider is assigned.
        /// </summary>
        private ITraceProvider m_provider = new NullProvider();
        private string m_moduleName;
        private string m_moduleGuid;
        /// <summary>
        /// Readonly and set only by the constructors that take a SettingGetter; it is handed to
        /// TraceProviderFactory when the provider is reset to null.
        /// </summary>
        private readonly SettingGetter m_settingGetter;
        /// <summary>
        /// Kept non-null (the initializer and the setter both fall back to the shared null
        /// modifier), so trace methods call ModifyTc without a null check.
        /// </summary>
        private ITcModifier m_tcModifier = NullTcModifier.Singleton;

        /// <summary>
        /// Get the category filter.
        ///
        /// This filter is use to filter out categories at the trace callsite so that no TC object has to be allocated.
        ///
        /// Traces that pass this filter are forwarded onto the trace provider for processing.
        /// Traces that do not pass any trace filters but do pass the category filter may still be recorded if the in-memory
        /// tracing is turned on and the category flag is set in the in-memory tracing filter.
        /// </summary>
        public TraceCategoryIds CategoryFilter => m_categoryFilter;

        public ITcModifier TcModifier
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_tcModifier;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_tcModifier = value == null ? (ITcModifier)NullTcModifier.Singleton : value;
        }

        /// <summary>
        /// Set/get the trace provider.
        /// </summary>
        public ITraceProvider TraceProvider
        {
            get => m_provider;
            set
            {
                // A null assignment does not clear the provider; it builds a default one from the
                // module's name, guid and setting getter.
                if (value == null)
                {
                    // The factory receives ChangeCategoryFilter as its callback, so a provider
                    // built here needs no listener wiring below.
                    var newProvider = TraceProviderFactory.CreateProvider(m_moduleName, m_moduleGuid, ChangeCategoryFilter, m_settingGetter, null);

                    // Interlocked.Exchange publishes the new reference atomically, so a concurrent
                    // trace call sees either the old or the new provider, never a torn value.
                    Interlocked.Exchange(ref m_provider, newProvider);

                    // Returning here skips the listener callback wiring, which only applies to
                    // providers supplied by the caller.
                    return;
                }

                // If we used to be a listener, tell us to detach callback as we're not gonna use it.
                if (m_provider as CtxTraceListener is CtxTraceListener oldListener)
                {
                    // Detaching the old listener's callback first stops a replaced provider from
                    // still pushing filter changes into this module.
                    oldListener.SetChangeCategoryFilterCallback(null);
                }

                // If we're going to be using a listener, attach a callback so that we notice when we need to change our filter.
                if (value as CtxTraceListener is CtxTraceListener newListener)
                {
                    // Attaching happens before the swap below, so the new listener can report
                    // filter changes from the moment it becomes the active provider.
                    newListener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
                }

                // Only after both callback steps is the provider reference swapped, keeping
                // detach, attach, publish in that order.
                Interlocked.Exchange(ref m_provider, value);
            }
        }

        /// <summary>
        /// Raised when the trace provider's category filter changes to indicate that this module has changed its category filter to reflect the change.
        /// </summary>
        public event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        public DebugTraceModuleEx()
        {
            m_moduleGuid = null;
            m_moduleName = null;
        }

        public DebugTraceModuleEx(Type traceModuleInstallerType)
        {
        }

        public DebugTraceModuleEx(Type traceModuleInstallerType, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModuleEx(string moduleName)
        {
        }

        public DebugTraceModuleEx(string moduleName, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModuleEx(string moduleName, string moduleGuid)
        {
        }

        public DebugTraceModuleEx(string moduleName, string moduleGuid, SettingGetter settingGetter)
        {
            m_settingGetter = settingGetter;
        }

        public DebugTraceModuleEx(ITraceProvider provider)
        {
        }

        public ITraceProvider NewAppDomainForwarder() => new NullProvider();

        private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
        }

        /// <summary>
        /// The null-conditional invoke makes the event safe to raise with no subscribers; derived
        /// classes can override this to react before or instead of raising it.
        /// </summary>
        protected virtual void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter) =>
            CategoryFilterChanged?.Invoke(this, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));

        /// <summary>
        /// Conditional("DEBUG") removes every call to this method from callers compiled without
        /// DEBUG, including evaluation of its arguments; the same holds for all Trace* methods
        /// below that carry the attribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(TC traceContext, string message)
        {
            // Example: with a filter of Warning|Error the Verbose bit ANDs to 0, so the message
            // skips the provider and is kept only if in-memory tracing is on.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(m_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                // Reading s_buffer once into a local makes the slot counter and the record array
                // come from the same buffer even if the static is replaced mid-call.
                var buffer = InMemoryTracing.s_buffer;
                // Interlocked.Increment hands each concurrent caller its own slot number, and the
                // modulo wraps it into the array; with a size of 8, a counter moving from 7 to 8
                // writes index 0 and overwrites the oldest record.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Verbose, m_tcModifier.ModifyTc(traceContext), message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                // The format and args are passed through unformatted, so the cost of formatting
                // falls on the provider.
                m_provider.TraceVerbose(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                // Unlike the message overload, args is stored with the record, leaving formatting
                // to whoever reads the buffer.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Verbose, m_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(m_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Information, m_tcModifier.ModifyTc(traceContext), message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                m_provider.TraceInformation(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Information, m_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                // Warnings follow the same filter-then-buffer rule as every other category; no
                // category bypasses the filter.
                m_provider.TraceWarning(m_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Warning, m_tcModifier.ModifyTc(traceContext), message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                m_provider.TraceWarning(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Warning, m_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(m_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Error, m_tcModifier.ModifyTc(traceContext), message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                m_provider.TraceError(m_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.Error, m_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        /// <summary>
        /// CallerMemberName makes the default message the calling member's name, so TraceEntry(tc)
        /// from a method named Load records "Enter: Load".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Entry and exit both use the EntryExit category and provider method and are told
                // apart only by the "Enter: " or "Exit: " prefix.
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                // The prefixed string is built on this path too, so buffered records carry the
                // same text the provider would have received.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Enter: " + message, null);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The prefix is joined onto the format string, not the output; "Enter: {0}" is
                // still formatted with the unchanged args.
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Unlike TraceEntry, this overload has no caller-name default, so the caller must
                // supply the exit message.
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Exit: " + message, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        public void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // As with TraceEntry, the prefix goes in front of the format string and the args
                // are forwarded unchanged.
                m_provider.TraceEntryExit(m_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load((ITraceProviderInfo)m_provider, TraceCategory.EntryExit, m_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, [CallerMemberName] string message = "") => null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args) => null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string message) => null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args) => null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction) => null;
    }
}
