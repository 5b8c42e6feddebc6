/*
 * Routes one module's trace calls to a shared ITraceProvider and gates them with a static category
 * bitmask; the module is identified by the TInstaller type argument. Each closed generic type has
 * its own provider, filter, modifier, module name and GUID. The static constructor either builds a
 * provider from the installer type or clears the filter until TraceProvider is assigned. Each
 * trace method tests its category bit, passes the context through the TC modifier and calls the
 * provider; when the bit is off but in-memory tracing is on, it writes into the shared ring buffer
 * instead. The provider reports filter changes back through ChangeCategoryFilter, which raises
 * CategoryFilterChanged.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Use the TraceModule class to trace a module as a single entity
    /// </summary>
    [CLSCompliant(false)]
    public class TraceModuleEx<TInstaller> where TInstaller : TraceModuleInstaller
    {
        /// <summary>
        /// Read-only to callers; the value changes only in the static constructor, in the
        /// TraceProvider setter, and in ChangeCategoryFilter when a provider calls it back.
        /// </summary>
        public static TraceCategoryIds CategoryFilter
        {
            get { return s_categoryFilter; }
        }

        /// <summary>
        /// Field initializers run before the static constructor body, so this All can still be
        /// replaced by 0 there when the factory flag is off.
        /// </summary>
        private static TraceCategoryIds s_categoryFilter = TraceCategoryIds.All;

        public static ITraceProvider TraceProvider
        {
            get
            {
                return s_provider;
            }
            set
            {
                // The static constructor cleared the filter for lack of a provider; it opens
                // again once a provider is assigned.
                if (s_provider == null)
                {
                    s_categoryFilter = TraceCategoryIds.All;
                }
                if (value == null)
                {
                    // A null assignment builds a default provider from the module name and GUID
                    // captured in SetProvider. If the static constructor never ran SetProvider,
                    // both values are still null when they reach the factory. The old provider's
                    // filter callback is detached unless the factory handed back the same provider.
                    var newProvider = TraceProviderFactory.CreateProvider(s_moduleName, s_moduleGuid, ChangeCategoryFilter, null, null);
                    if (!ReferenceEquals(s_provider, newProvider))
                        (s_provider as CtxTraceListener)?.SetChangeCategoryFilterCallback(null);
                    // Interlocked.Exchange swaps the reference atomically, so a concurrent trace
                    // call sees either the old provider or the new one and never a torn value.
                    Interlocked.Exchange(ref s_provider, newProvider);
                }
                else
                {
                    // Remove the category-filter change callback from the old provider.
                    if (s_provider is CtxTraceListener oldListener)
                    {
                        oldListener.SetChangeCategoryFilterCallback(null);
                    }

                    // If the new provider is a CtxTraceListener, set the category-filter change callback to be used.
                    if (value is CtxTraceListener listener)
                    {
                        // From here on, filter changes made on this listener reach this class
                        // through ChangeCategoryFilter. This branch leaves s_moduleName and
                        // s_moduleGuid unchanged.
                        listener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
                    }

                    Interlocked.Exchange(ref s_provider, value);
                }
            }
        }

        /// <summary>
        /// It stays null after the static constructor only when the factory flag is off, and in
        /// that case the filter has been cleared to 0. The trace methods read it without a null
        /// check.
        /// </summary>
        private static ITraceProvider s_provider;

        /// <remarks>
        /// s_tcModifier is never set to null even if there happens to be a null assigned
        /// via the modifier property. This is done so that call make consecutive NULL checks
        /// since this would slow down the calls for the majority of users who have not chosen
        /// to set a new Tc modifier.
        /// </remarks>
        public static ITcModifier TcModifier
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return s_tcModifier;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // A null is swapped for the shared no-op modifier, so every trace method can call
                // ModifyTc directly without checking for null.
                s_tcModifier = value ?? NullTcModifier.Singleton;
            }
        }
        private static ITcModifier s_tcModifier = NullTcModifier.Singleton;

        /// <summary>
        /// Raised with a null sender, and only when ChangeCategoryFilter receives a non-null
        /// provider.
        /// </summary>
        public static event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        #region Private data members

        /// <summary>
        /// Captured once by SetProvider from the first provider. The TraceProvider setter reuses it
        /// when null is assigned to build a default provider.
        /// </summary>
        private static string s_moduleName;
        private static string s_moduleGuid;

        #endregion

        #region Constructors

        /// <summary>
        /// Protected so that a module class can derive from this type; every member here is static,
        /// so no instance state exists.
        /// </summary>
        protected TraceModuleEx() { }

        /// <summary>
        /// Runs once per closed generic type, before the first access to any static member of that
        /// type.
        /// </summary>
        static TraceModuleEx()
        {
            // When the factory flag is off, no provider is created here and s_provider stays null
            // until TraceProvider is assigned; the filter is cleared, so trace calls do not go
            // to the provider before then.
            if (!TraceProviderFactory.InitStaticTraceModuleProviders)
            {
                s_categoryFilter = 0;
            }
            else
            {
                // The installer type is handed to the factory, and ChangeCategoryFilter is
                // registered so the new provider can push filter changes back.
                SetProvider(TraceProviderFactory.CreateProvider(typeof(TInstaller), ChangeCategoryFilter, null, null));
            }
        }

        #endregion

        /// <summary>
        /// If provider is null, reading ModuleName throws NullReferenceException after s_provider
        /// has already been set.
        /// </summary>
        private static void SetProvider(ITraceProvider provider)
        {
            s_provider = provider;
            s_moduleName = s_provider.ModuleName;
            s_moduleGuid = s_provider.ModuleGuid;
        }

        #region Public APIs

        /// <summary>
        /// Wraps whatever provider is current at the time of the call, which is null if the flag
        /// was off and nothing has been assigned.
        /// </summary>
        public static ITraceProvider NewAppDomainForwarder()
        {
            return new AppDomainForwarder(s_provider);
        }

        #endregion

        #region Internal APIs

        /// <summary>
        /// With a non-null provider, this stores the new filter, turns in-memory tracing for that
        /// provider on unless the filter is None, and raises CategoryFilterChanged. With a null
        /// provider, it only stores the filter. For example, going from All to Error|Warning calls
        /// SetTraceInMemory(provider, true) and raises the event with (All, Error|Warning).
        /// </summary>
        private static void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            if (provider != null)
            {
                // The old value is read before the overwrite so that the event can report both the
                // old and the new filter.
                var oldCategoryFilter = s_categoryFilter;
                s_categoryFilter = categoryFilter;

                InMemoryTracing.SetTraceInMemory(provider, categoryFilter != TraceCategoryIds.None);

                OnCategoryFilterChanged(oldCategoryFilter, categoryFilter);
            }
            else
            {
                s_categoryFilter = categoryFilter;
            }
        }

        private static void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            // The null-conditional invoke skips the call when there are no subscribers. The sender
            // is null because the event is static.
            CategoryFilterChanged?.Invoke(null, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
        }

        #endregion

        #region Diagnostics tracing

        #region TraceVerbose

        /// <summary>
        /// Because of Conditional("TRACE"), the compiler drops calls to this method from callers
        /// compiled without the TRACE symbol. Inlining keeps the cheap filter test at the call
        /// site.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(TC traceContext, string message)
        {
            // This is a bitwise test of a single category. A filter of Error|Warning yields 0
            // here, so control falls through to the in-memory check.
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                // Debug.Assert only fires in DEBUG builds; in other builds a null message goes to
                // the provider unchecked.
                Debug.Assert(message != null, "Unspecified argument message.");

                s_provider.TraceVerbose(s_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                // Interlocked.Increment gives each concurrent caller its own slot number, and the
                // modulo wraps that number into the ring, so new records overwrite the oldest. For
                // example, with s_bufferSize 1024, slot 1025 lands at index 1.
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Verbose, s_tcModifier.ModifyTc(traceContext), message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                // The format and args are passed on unformatted, so the provider does the
                // formatting. The in-memory record also stores both parts rather than a finished
                // string.
                s_provider.TraceVerbose(s_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Verbose, s_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        #endregion

        #region TraceInformation

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(TC traceContext, string message)
        {
            // This follows the Verbose pattern but tests the Information bit, so each category can
            // be enabled or disabled independently.
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                Debug.Assert(message != null, "Unspecified argument message.");

                s_provider.TraceInformation(s_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Information, s_tcModifier.ModifyTc(traceContext), message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceInformation(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
            {
                // Here too, the formatting is left to the provider.
                s_provider.TraceInformation(s_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Information, s_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        #endregion

        #region TraceWarning

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(TC traceContext, string message)
        {
            // This is the same pattern for the Warning bit. The buffered record is tagged
            // TraceCategory.Warning so that it can be told apart later.
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                Debug.Assert(message != null, "Unspecified argument message.");

                s_provider.TraceWarning(s_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Warning, s_tcModifier.ModifyTc(traceContext), message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceWarning(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
            {
                s_provider.TraceWarning(s_tcModifier.ModifyTc(traceContext), format, args);
            }
           else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Warning, s_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        #endregion

        #region TraceError

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(TC traceContext, string message)
        {
            // This is the same pattern for the Error bit. When Error is filtered out, errors still
            // reach the ring buffer if in-memory tracing is on.
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                Debug.Assert(message != null, "Unspecified argument message.");

                s_provider.TraceError(s_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Error, s_tcModifier.ModifyTc(traceContext), message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceError(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
            {
                s_provider.TraceError(s_tcModifier.ModifyTc(traceContext), format, args);
            }
           else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.Error, s_tcModifier.ModifyTc(traceContext), format, args);
            }
        }

        #endregion

        #region TraceEntry and TraceExit

        /// <summary>
        /// When message is omitted, CallerMemberName fills in the name of the calling member. A
        /// call from a method named Save therefore logs "Enter: Save".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Entry and exit share the single EntryExit category; only the "Enter: " or "Exit:
                // " prefix tells them apart.
                s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext),
                    "Enter: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext),
                    "Enter: " + message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceEntry(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The prefix is joined to the format string before formatting. Because the prefix
                // has no braces, the placeholder indexes in format still match args.
                s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext),
                    "Enter: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext),
                    "Enter: " + format, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Unlike TraceEntry, this overload has no CallerMemberName default, so the caller
                // must supply the text.
                s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext),
                    "Exit: " + message);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext),
                    "Exit: " + message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceExit(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext),
                    "Exit: " + format, args);
            }
            else if (InMemoryTracing.s_isOn)
            {
                var buffer = InMemoryTracing.s_buffer;
                buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize]
                      .Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext),
                    "Exit: " + format, args);
            }
        }

        /// <summary>
        /// This method has no Conditional attribute because it returns a value, and Conditional
        /// applies only to void methods. It returns null when neither the EntryExit bit nor
        /// in-memory entry/exit tracing is on, so callers must accept null; a using statement does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit(TC traceContext,
            [CallerMemberName] string message = "")
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The modified context is kept in traceContext so that the entry record and the
                // tracker share one ModifyTc result.
                traceContext = s_tcModifier.ModifyTc(traceContext);
                s_provider.TraceEntryExit(traceContext, "Enter: " + message);
                // The tracker gets the message without the "Enter: " prefix.
                return new TraceProviderEntryExit(s_provider, traceContext, message);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                // This branch is gated by s_isOnWithEntryExit, a separate flag from the s_isOn
                // flag that the void trace methods check.
                return new InMemoryEntryExit(s_provider, s_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The provider path formats once, eagerly, with the invariant culture, so the
                // tracker holds a finished string. A malformed format throws FormatException here.
                // The in-memory path keeps format and args unformatted.
                var message = string.Format(CultureInfo.InvariantCulture, format, args);
                traceContext = s_tcModifier.ModifyTc(traceContext);
                s_provider.TraceEntryExit(traceContext, "Enter: " + message);
                return new TraceProviderEntryExit(s_provider, traceContext, message);
            }
            else if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(s_provider, s_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region TracePerformance

        /// <summary>
        /// This returns a stopwatch tracker or null by the same three-way choice used for
        /// entry/exit, gated by the Performance bit and s_isOnWithPerformance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, string message)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                Debug.Assert(message != null, "Unspecified argument message.");

                return new TraceProviderStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext), message);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext), message);
            }
            else
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
        {
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                // Format and args go to the stopwatch unformatted; no string.Format happens on
                // this path.
                return new TraceProviderStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext), format, args);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext), format, args);
            }
            else
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            // This overload carries no message; the caller's PostStopAction is handed to the
            // tracker instead.
            if ((s_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return
                    new TraceProviderStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext),
                        postStopAction);
            }
            else if (InMemoryTracing.s_isOnWithPerformance)
            {
                return
                    new InMemoryStopwatch(s_provider, s_tcModifier.ModifyTc(traceContext),
                        postStopAction);
            }
            else
            {
                return null;
            }
        }

        #endregion

        #endregion
    }
}
