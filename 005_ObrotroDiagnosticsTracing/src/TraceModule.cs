using System.Runtime.CompilerServices;
using System.Diagnostics; // For Conditional attribute.
using System.Globalization; // For CultureInfo.InvariantCulture.
using System.Threading;
using System;

namespace Obrotro.Diagnostics.Tracing
{
   /// <summary>
   /// Encapsulates a trace provider, module name, module guid, and category filter.
   /// Provides methods for writing category based tracing.
   /// </summary>
    public class TraceModule
    {
        /// <summary>
        /// Starts as All, so every category is traced until the provider sets an initial filter
        /// through InitCategoryFilter.
        /// </summary>
        private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;

        /// <summary>
        /// The Category Filter
        /// </summary>
        public TraceCategoryIds CategoryFilter { get { return m_categoryFilter; } }

        /// <summary>
        /// Readonly and set only by the constructors that take a getter. Other constructors leave
        /// it null, and a null TraceProvider reset then passes null to the factory.
        /// </summary>
        private readonly SettingGetter m_settingGetter;
        /// <summary>
        /// The trace provider
        /// </summary>
        private ITraceProvider m_provider;
        /// <summary>
        /// The trace provider
        /// </summary>
        public ITraceProvider TraceProvider
        {
            get
            {
                return m_provider;
            }
            set
            {
                if (value == null)   // Reset to default configured TraceProvider.
                {
                    // A null value rebuilds the provider from configuration, using the name and
                    // guid captured by SetProvider and the setting getter. The factory is passed
                    // this module's filter callbacks, so a rebuilt provider can set and change
                    // this module's filter again.
                    ITraceProvider newProvider = TraceProviderFactory.CreateProvider(m_moduleName, m_moduleGuid, InitCategoryFilter, ChangeCategoryFilter, m_settingGetter);
                    if (!ReferenceEquals(m_provider, newProvider))
                        (m_provider as CtxTraceListener)?.SetChangeCategoryFilterCallback(null);
                    Interlocked.Exchange(ref m_provider, newProvider);
                }
                else
                {
                    // The outgoing CtxTraceListener has its callback cleared first, so a provider
                    // this module no longer uses cannot change this module's filter.
                    if (m_provider != null && m_provider as CtxTraceListener != null)
                        ((CtxTraceListener)m_provider).SetChangeCategoryFilterCallback(null);

                    // Only a CtxTraceListener is given the change callback. Other provider types
                    // leave the filter where it currently stands.
                    if (value as CtxTraceListener != null)
                        ((CtxTraceListener)value).SetChangeCategoryFilterCallback(ChangeCategoryFilter);

                    // Unlike SetProvider, this assignment does not refresh m_moduleName or
                    // m_moduleGuid. A later reset to null therefore recreates the provider with
                    // the name and guid that were captured at construction.
                    m_provider = value;
                }
            }
        }

        /// <summary>
        /// The built-in module name.
        /// </summary>
        private string m_moduleName;

        /// <summary>
        /// The built-in module guid.
        /// </summary>
        private string m_moduleGuid;

        /// <summary>
        /// Callback that informs program the category filter has changed.
        /// </summary>
        public event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

        /// <summary>
        /// Create a new ITraceProvider that will instantiate a forwarder in the caller's AppDomain suitable for marshalling over 
        /// an AppDomain boundary that is loaded with this provider. This should be used as the default method to instantiate a
        /// tracing provider in a child AppDomain.
        /// </summary>
        /// <returns>A new ITraceProvider suitable for marshalling into a child AppDomain.</returns>
        public ITraceProvider NewAppDomainForwarder()
        {
            // The forwarder wraps whichever provider is current at the time of the call. Replacing
            // TraceProvider later does not redirect forwarders created before the change.
            return new AppDomainForwarder(m_provider);
        }
        
        #region Constructors

        /// <summary>
        /// A null module.
        /// </summary>
        public TraceModule() : this ( new NullProvider() )
        {
        }

        /// <summary>
        /// The default constructor. The module name, and guid are determined by the specified type. 
        /// Module info type in non-DLL assemblies. Define the module name and guid based
        /// on the specified type without appending a "Test" to the name (as is done for DLL).
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "this.GetType()". The module guid is defined by an intance of
        /// ModuleInfo in this type.
        /// </summary>
        /// <param name="traceModuleInstallerType">
        /// The type is used to determine the module name and guid. The type must
        /// define ModuleInfo.
        /// </param>
        public TraceModule(Type traceModuleInstallerType)
        {
            // The factory may call InitCategoryFilter during CreateProvider, before SetProvider
            // runs, so the filter can be set before any trace call reads it.
            SetProvider(TraceProviderFactory.CreateProvider(traceModuleInstallerType, InitCategoryFilter, ChangeCategoryFilter, null));
        }

        /// <summary>
        /// The default constructor. The module name, and guid are determined by the specified type. 
        /// Module info type in non-DLL assemblies. Define the module name and guid based
        /// on the specified type without appending a "Test" to the name (as is done for DLL).
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "this.GetType()". The module guid is defined by an intance of
        /// ModuleInfo in this type.
        /// </summary>
        /// <param name="traceModuleInstallerType">
        /// The type is used to determine the module name and guid. The type must
        /// define ModuleInfo.
        /// </param>
        /// <param name="settingGetter">A callback that returns program configuration settings.</param>
        public TraceModule(Type traceModuleInstallerType, SettingGetter settingGetter)
        {
            // m_settingGetter is assigned only after the provider is created, so it is not yet set
            // while the factory runs. The getter reaches the factory through the argument instead.
            SetProvider(TraceProviderFactory.CreateProvider(traceModuleInstallerType, InitCategoryFilter, ChangeCategoryFilter, settingGetter));
            m_settingGetter = settingGetter;
        }

        /// <summary>
        /// The default constructor. The module name, and guid are provided as arguments.
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "0a71bc5f-49f8-44fa-8c10-50b776bdbd67"
        /// </summary>
        /// <param name="moduleName">The name of the module.</param>
        public TraceModule(string moduleName)
        {
            // A null guid is passed, leaving the guid for the factory to decide.
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, null, InitCategoryFilter, ChangeCategoryFilter, null));
        }

        /// <summary>
        /// The default constructor. The module name, and guid are provided as arguments.
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "0a71bc5f-49f8-44fa-8c10-50b776bdbd67"
        /// </summary>
        /// <param name="moduleName">The name of the module.</param>
        public TraceModule(string moduleName, SettingGetter settingGetter)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, null, InitCategoryFilter, ChangeCategoryFilter, settingGetter));
        m_settingGetter = settingGetter;
        }

        /// <summary>
        /// The default constructor. The module name, and guid are provided as arguments.
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "0a71bc5f-49f8-44fa-8c10-50b776bdbd67"
        /// </summary>
        /// <param name="moduleName">
        /// The name of the module.
        /// </param>
        /// <param name="moduleGuid">
        /// The guid of the module.
        /// </param>
        public TraceModule(string moduleName, string moduleGuid)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, moduleGuid, InitCategoryFilter, ChangeCategoryFilter, null));
        }

        /// <summary>
        /// The default constructor. The module name, and guid are provided as arguments.
        /// Guid must be in standard format (32 hex-decimal digits with hyphen separators) and no curly braces
        /// For example, "0a71bc5f-49f8-44fa-8c10-50b776bdbd67"
        /// </summary>
        /// <param name="moduleName">
        /// The name of the module.
        /// </param>
        /// <param name="moduleGuid">
        /// The guid of the module.
        /// </param>
        /// <param name="settingGetter">A callback that returns program configuration settings.</param>
        public TraceModule(string moduleName, string moduleGuid, SettingGetter settingGetter)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, moduleGuid, InitCategoryFilter, ChangeCategoryFilter, settingGetter));
            m_settingGetter = settingGetter;
        }

        /// <summary>
        /// Specify the trace provider.
        /// </summary>
        /// <param name="provider">
        /// The (perhaps custom) provider.
        /// </param>
        public TraceModule(ITraceProvider provider)
        {
            SetProvider(provider);
        }
        #endregion

        /// <summary>
        /// The set provider function.
        /// </summary>
        /// <param name="provider">The trace provider to set.</param>
        protected void SetProvider(ITraceProvider provider)
        {
            // Every trace method dereferences m_provider without a null check, so a null provider
            // is rejected at this point rather than at the first trace call.
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            m_provider = provider;
            // The name and guid are cached from the provider so that the TraceProvider setter can
            // rebuild an equivalent provider when it is given null.
            m_moduleName = m_provider.ModuleName;
            m_moduleGuid = m_provider.ModuleGuid;
        }

        /// <summary>
        /// Set up the initial category filter, before anyone can request it.
        /// </summary>
        /// <param name="categoryFilter">
        /// The trace filter to which to set the trace provider.
        /// </param>
        protected void InitCategoryFilter(TraceCategoryIds categoryFilter)
        {
            // This only stores the value. It raises no CategoryFilterChanged event and leaves
            // in-memory tracing untouched, unlike ChangeCategoryFilter.
            m_categoryFilter = categoryFilter;
        }

        /// <summary>
        /// Allows the shared TraceProvider and TraceModule to be filtered if desired.
        /// </summary>
        /// <param name="provider">The TraceProvider</param>
        /// <param name="categoryFilter">
        /// The trace filter to which to set the trace provider.
        /// </param>
        protected void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
        {
            // The old value is captured before the overwrite so the event can report both the
            // previous and the new filter.
            TraceCategoryIds oldCategoryFilter = m_categoryFilter;
            // The field is written without locking or a memory barrier. Trace calls on other
            // threads can keep reading the previous mask for a short time after the change.
            m_categoryFilter = categoryFilter;

            // InMemoryTracing is dependent on the trace settings put in place by XenTrace.  Since we don't want
            // to keep hitting the class variable in the InMemoryTracing class, easiest thing to do is to create
            // the static classes variable here.  When ChangeCategoryFilter gets called (the presumption is that it
            // only happens for a specific purpose) we want to allow InMemoryTracing to be turned off as well.  If
            // someone wants in-memory tracing on they now have to configure the trace categories before calling
            // SetTraceInMemory.
            InMemoryTracing.SetTraceInMemory(provider, (categoryFilter != TraceCategoryIds.None));

            // Raise event that the category filter has changed.
            OnCategoryFilterChanged(oldCategoryFilter, categoryFilter);
        }

        /// <summary>
        /// Function called to raise the CategoryFilterChanged event.
        /// </summary>
        /// <param name="oldCategoryFilter">The old tracing filter.</param>
        /// <param name="newCategoryFilter">The new tracing category filter.</param>
        protected virtual void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            // The ?. operator reads the delegate once, so a handler that unsubscribes concurrently
            // cannot cause a null dereference between the check and the invoke. Handlers run
            // synchronously on the thread that changed the filter.
            CategoryFilterChanged?.Invoke(this, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
        }

        #region OPT_TRACE_METHODS
        #region Verbose method
        /// <summary>
        /// Traces a verbose information message.
        /// </summary>
        /// <param name="message">Text for verbose message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(string message)
        {
            // The filter is a bit mask. A category passes when its bit is set, so
            // TraceCategoryIds.None blocks every category and All, the initial value, lets every
            // category through.
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(message);
            }
            else
            {
                // This branch runs only for messages the category filter dropped. A message sent
                // to the provider is never also copied into the ring buffer.
                if (InMemoryTracing.s_isOn)
                {
                    // The buffer reference is taken only after s_isOn was seen true, so a buffer
                    // that is switched off between the check and the write still receives this one
                    // record.
                    var buffer = InMemoryTracing.s_buffer;
                    // The slot is claimed with Interlocked.Increment so concurrent writers each
                    // get a distinct number, and the modulo wraps it into the ring. For example,
                    // with a buffer size of 8, an increment that returns 10 writes to record 2,
                    // overwriting whatever was there. Reading s_buffer once into a local keeps the
                    // record array and the counter from the same buffer even if the static field
                    // is replaced mid-call.
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Verbose, message);
                }
            }
        }

        /// <summary>
        /// Traces a verbose information message.
        /// </summary>
        /// <param name="format">Text for verbose message.</param>
        /// <param name="args">Text formatting arguments</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Verbose, format, args);
                }
            }
        }
        #endregion

        #region Information method
        /// <summary>
        /// Traces a information information message.
        /// </summary>
        /// <param name="message">Text for information message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Information, message);
                }
            }
        }

        /// <summary>
        /// Traces a information information message.
        /// </summary>
        /// <param name="format">Text for information message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Information, format, args);
                }
            }
        }
        #endregion

        #region Warning method
        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="message">Text for warning message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Warning, message);
                }
            }
        }

        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="format">Text for warning message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Warning, format, args);
                }
            }
        }
        #endregion

        #region Error method
        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="message">Text for error message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Error, message);
                }
            }
        }

        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="format">Text for error message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Error, format, args);
                }
            }
        }
        #endregion

        #region Entry mothod
        /// <summary>
        /// Traces a public method entry event.
        /// </summary>
        /// <param name="message">Name of method or other context string.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceEntry([CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The "Enter: " prefix is added here and not by the provider, so entry and exit
                // lines share the single provider method TraceEntryExit.
                m_provider.TraceEntryExit("Enter: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Enter: " + message);
                }
            }
        }

        /// <summary>
        /// Traces a public method entry event.
        /// </summary>
        /// <param name="format">Text format for entry message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceEntry(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The prefix is joined to the format string itself, not to the formatted result.
                // The prefix contains no braces, so the placeholder numbering in format stays the
                // same.
                m_provider.TraceEntryExit("Enter: " + format, args);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Enter: " + format, args);
                }
            }
        }
        #endregion

        #region Exit method
        /// <summary>
        /// Traces a public method exit event.
        /// </summary>
        /// <param name="message">Name of method or other context string.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceExit(string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The "Exit: " prefix marks this as the closing half of a manual
                // TraceEntry/TraceExit pair. No tracker object is involved in this pairing.
                m_provider.TraceEntryExit("Exit: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Exit: " + message);
                }
            }
        }

        /// <summary>
        /// Traces a public method exit event.
        /// </summary>
        /// <param name="format">Text for message exit.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, "Exit: " + format, args);
                }
            }
        }
        #endregion

        #region Entry and exit method
        /// <summary>
        /// The method actually traces entry and returns an entry/exit object, but appears like a void method
        /// (returned object remains unnamed). Sorry about the weirdness. Basically it allows syntax such as:
        /// <br />
        /// using (traceModule.TraceEntryExit(format, args));
        /// </summary>
        /// <param name="message">Message to write at entry, included in exit as well.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit([CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit("Enter: " + message);
                // Returning a tracker here lets a using block write the matching exit line when it
                // is disposed. The message passed on is the bare text without the "Enter: "
                // prefix, so the tracker can build its own exit text.
                return new TraceProviderEntryExit(m_provider, message);
            }
            // This path traces nothing on entry. It relies on s_isOnWithEntryExit rather than
            // s_isOn, so in-memory entry/exit capture is switched separately from plain messages.
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(m_provider, message);
            }
            // Returning null is deliberate. A using statement skips Dispose on a null resource, so
            // callers can always write using (module.TraceEntryExit()) without checking the
            // filter.
            return null;
        }

        /// <summary>
        /// The method actually traces entry and returns an entry/exit object, but appears like a void method
        /// (returned object remains unnamed). Sorry about the weirdness. Basically it allows syntax such as:
        /// <br />
        /// using (traceModule.TraceEntryExit(format, args));
        /// </summary>
        /// <param name="format">Formatted message.</param>
        /// <param name="args">Message arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // The text is formatted once with the invariant culture and the result is reused
                // for both the entry line and the tracker. A format string that does not match
                // args throws FormatException here, inside the caller's using expression.
                string message = string.Format(CultureInfo.InvariantCulture, format, args);
                m_provider.TraceEntryExit("Enter: " + message);
                return new TraceProviderEntryExit(m_provider, message);
            }
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                // The in-memory tracker receives the raw format and args rather than a formatted
                // string, so no formatting cost is paid at this point.
                return new InMemoryEntryExit(m_provider, format, args);
            }
            return null;
        }
        #endregion

        #region Performance tracker
        /// <summary>
        /// The method actually traces stopwatch and returns a PerformanceTracker object,
        /// but appears like a void method (returned object remains unnamed). Sorry about the weirdness.
        /// Basically it allows syntax such as:
        /// <br />
        /// using (TraceModule.TracePerformance(Formatted string args));
        /// </summary>
        /// <param name="message">Formatted message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(string message)
        {
            // Unlike entry/exit, nothing is written at this point. The stopwatch object itself
            // produces the timing output, so a caller that discards the result without disposing
            // it loses the measurement.
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, message);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, message);
            }
            // Null when neither the filter nor in-memory performance capture is on. A using block
            // accepts this and skips Dispose.
            return null;
        }

        /// <summary>
        /// The method actually traces stopwatch and returns a PerformanceTracker object,
        /// but appears like a void method (returned object remains unnamed). Sorry about the weirdness.
        /// Basically it allows syntax such as:
        /// <br />
        /// using (TraceModule.TracePerformance(Formatted string args));
        /// </summary>
        /// <param name="format">Formatted message.</param>
        /// <param name="args">Message arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                // The format and args go to the stopwatch unformatted, so formatting cost is left
                // to the stopwatch rather than paid here.
                return new TraceProviderStopwatch(m_provider, format, args);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, format, args);
            }
            return null;
        }

        /// <summary>
        /// Specifies the name of a function to call at the "stop" event of the stopwatch.
        /// The function is expected to do additional handling of the current stopwatch values.
        /// </summary>
        /// <param name="postStopAction">
        /// A delegate that specifies the function to call at the "stop" event.
        /// </param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(PostStopAction postStopAction)
        {
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                // The delegate is handed to the stopwatch, which calls it at the stop event with
                // the current stopwatch values.
                return new TraceProviderStopwatch(m_provider, postStopAction);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, postStopAction);
            }
            return null;
        }
        #endregion
        #endregion // OPT_TRACE_METHODS

        #region OPT_TRACE_METHODS_TC
        #region Verbose method
        /// <summary>
        /// Traces a verbose information message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Text for verbose message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceVerbose(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
            {
                m_provider.TraceVerbose(traceContext, message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Verbose, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Traces a verbose information message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text for verbose message.</param>
        /// <param name="args">Text formatting arguments</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Verbose, traceContext, format, args);
                }
            }
        }
        #endregion

        #region Information method
        /// <summary>
        /// Traces a information information message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Text for information message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Information, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Traces a information information message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text for information message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Information, traceContext, format, args);
                }
            }
        }
        #endregion

        #region Warning method
        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Text for warning message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Warning, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text for warning message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Warning, traceContext, format, args);
                }
            }
        }
        #endregion

        #region Error method
        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Text for error message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Error, traceContext, message);
                }
            }
        }

        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text for error message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.Error, traceContext, format, args);
                }
            }
        }
        #endregion

        #region Entry mothod
        /// <summary>
        /// Traces a public method entry event.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Name of method or other context string.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
            }
            else
            {
                if (InMemoryTracing.s_isOn)
                {
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + message);
                }
            }
        }

        /// <summary>
        /// Traces a public method entry event.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text format for entry message.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + format, args);
                }
            }
        }
        #endregion

        #region Exit method
        /// <summary>
        /// Traces a public method exit event.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Name of method or other context string.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Exit: " + message);
                }
            }
        }

        /// <summary>
        /// Traces a public method exit event.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Text for message exit.</param>
        /// <param name="args">Text formatting arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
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
                    var buffer = InMemoryTracing.s_buffer;
                    buffer.Records[(Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize)].Load(m_provider, TraceCategory.EntryExit, traceContext, "Exit: " + format, args);
                }
            }
        }
        #endregion

        #region Entry and exit method
        /// <summary>
        /// The method actually traces entry and returns an entry/exit object, but appears like a void method
        /// (returned object remains unnamed). Sorry about the weirdness. Basically it allows syntax such as:
        /// <br />
        /// using (traceModule.TraceEntryExit(traceContext, format, args));
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Message to write at entry, included in exit as well.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
                // The trace context is given to both the entry line and the tracker, so the exit
                // line can carry the same correlation.
                return new TraceProviderEntryExit(m_provider, traceContext, message);
            }
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(m_provider, traceContext, message);
            }
            return null;
        }

        /// <summary>
        /// The method actually traces entry and returns an entry/exit object, but appears like a void method
        /// (returned object remains unnamed). Sorry about the weirdness. Basically it allows syntax such as:
        /// <br />
        /// using (traceModule.TraceEntryExit(traceContext, format, args));
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Formatted message.</param>
        /// <param name="args">Message arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.EntryExit) != 0)
            {
                // Formatting happens once here, and the result is shared by the entry line and the
                // exit tracker, as in the overload without a context.
                string message = string.Format(CultureInfo.InvariantCulture, format, args);
                m_provider.TraceEntryExit(traceContext, "Enter: " + message);
                return new TraceProviderEntryExit(m_provider, traceContext, message);
            }
            if (InMemoryTracing.s_isOnWithEntryExit)
            {
                return new InMemoryEntryExit(m_provider, traceContext, format, args);
            }
            // Null lets a using block skip disposal when neither the filter nor in-memory
            // entry/exit capture is on.
            return null;
        }
        #endregion

        #region Performance tracker
        /// <summary>
        /// The method actually traces stopwatch and returns a PerformanceTracker object,
        /// but appears like a void method (returned object remains unnamed). Sorry about the weirdness.
        /// Basically it allows syntax such as:
        /// <br />
        /// using (TraceModule.TracePerformance(traceContext, Formatted string args));
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="message">Formatted message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string message)
        {
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                // Same choice as the overload without a context, with the context passed through
                // to the stopwatch.
                return new TraceProviderStopwatch(m_provider, traceContext, message);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, traceContext, message);
            }
            return null;
        }

        /// <summary>
        /// The method actually traces stopwatch and returns a PerformanceTracker object,
        /// but appears like a void method (returned object remains unnamed). Sorry about the weirdness.
        /// Basically it allows syntax such as:
        /// <br />
        /// using (TraceModule.TracePerformance(traceContext, Formatted string args));
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="format">Formatted message.</param>
        /// <param name="args">Message arguments.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
        {
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, traceContext, format, args);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, traceContext, format, args);
            }
            return null;
        }

        /// <summary>
        /// Specifies the name of a function to call at the "stop" event of the stopwatch.
        /// The function is expected to do additional handling of the current stopwatch values.
        /// </summary>
        /// <param name="traceContext">Optional object providing contextual correlation.</param>
        /// <param name="postStopAction">
        /// A delegate that specifies the function to call at the "stop" event.
        /// </param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
        {
            if ((m_categoryFilter & TraceCategoryIds.Performance) != 0)
            {
                return new TraceProviderStopwatch(m_provider, traceContext, postStopAction);
            }
            if (InMemoryTracing.s_isOnWithPerformance)
            {
                return new InMemoryStopwatch(m_provider, traceContext, postStopAction);
            }
            return null;
        }
        #endregion
        #endregion // OPT_TRACE_METHODS_TC
    }
}
