using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;


namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Specifies a splunk trace listener to write to a Splunk HTTP Event Collector (HEC).
    /// </summary>
    /// <threadsafety static="true" instance="true" />

    public class SplunkProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {

        private const string SplunkIndexAttribute = "splunkIndex";
        private const string SplunkTokenAttribute = "splunkToken";
        private const string SplunkHttpEventCollectorUriAttribute = "splunkHttpEventCollectorUri";
        private const string SplunkSourceTypeAttribute = "splunkSourceType";
        private const string SplunkVersionAttribute = "splunkVersion";
        private const string DisposeSplunkSenderAttribute = "disposeSplunkSender";


        private SplunkSender m_splunkSender = null;
        private bool m_disposeSplunkSender = false;

        #region ImplementationOf_ITraceProvider

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            Write(TraceCategory.Verbose, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            Write(TraceCategory.Verbose, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            Write(TraceCategory.Information, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            Write(TraceCategory.Information, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            Write(TraceCategory.Warning, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            Write(TraceCategory.Warning, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            Write(TraceCategory.Error, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            Write(TraceCategory.Error, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            Write(TraceCategory.EntryExit, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            Write(TraceCategory.EntryExit, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            Write(TraceCategory.Performance, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            Write(TraceCategory.Performance, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            Write(TraceCategory.Verbose, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.Verbose, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            Write(TraceCategory.Information, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.Information, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            Write(TraceCategory.Warning, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.Warning, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            Write(TraceCategory.Error, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.Error, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            Write(TraceCategory.EntryExit, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.EntryExit, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            Write(TraceCategory.Performance, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            Write(TraceCategory.Performance, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }
        #endregion

        #region TraceListenerMemberOverride

        //
        // Trace listener properties and methods
        //

        /// <summary>
        /// Gets whether this listener is thread safe
        /// </summary>
        /// <remarks>
        ///   The base trace listener uses a locking object to serialize access to this method.
        ///   Since the Splunk Sender is thread safe, concurrent calls from different threads are
        ///   allowed, so the ThreadSafe flag here is TRUE.
        /// </remarks>
        public override bool IsThreadSafe { get { return true; } }

        /// <summary>
        /// Trace the specified message
        /// </summary>
        public override void ListenerWrite(
            TraceEventCache eventCache,
            string source,
            TraceCategory traceCategory,
            string message)
        {
            InitializeListenerIfNeeded();

            Write(traceCategory, message);
        }

        /// <summary>
        /// Writes a trace message to the Splunk Provider.
        /// </summary>
        /// <param name="traceCategory">The trace category which applies to the trace message.</param>
        /// <param name="message">The message to be traced.</param>
        ///
        public void Write(TraceCategory traceCategory, string message)
        {

            m_splunkSender.Send(
                new SplunkTrace(DateTime.UtcNow,
                                ModuleName,
                                new TC { { "TraceCategory", traceCategory.Name } },
                                message));

        }

        /// <summary>
        /// Writes a tracecontext-based trace message to the Splunk Provider.
        /// </summary>
        /// <param name="traceCategory">The trace category which applies to the trace message.</param>
        /// <param name="traceContext"> The context to be traced.</param>
        /// <param name="message">The detailed message to be traced.</param>
        ///
        public void Write(TraceCategory traceCategory,
                          TC traceContext,
                          string message)
        {

            traceContext.Add("TraceCategory", traceCategory.Name);
            m_splunkSender.Send(new SplunkTrace(ModuleName, traceContext, message));
        }
        /// <summary>
        /// Flushes the output buffer.
        /// </summary>
        public override void Flush()
        {
            m_splunkSender.Flush();
        }

        #endregion

        #region ImplementationOf_ICdfProviderBackend

        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            m_splunkSender.Send(new SplunkTrace(ModuleName, traceContext, message));
        }

        #endregion

        /// <summary>
        /// Returns the underlying (singleton) Splunk sender. 
        /// </summary>
        /// <threadsafety static="true" instance="true" />

        public SplunkSender Sender
        {
            get
            {
                return m_splunkSender;
            }
        }

        #region Static ProviderCreation

        /// <summary>
        ///  Static provider instance creation for a Core Diagnostic Framework (CDF) client over an existing Splunk Sender.
        /// </summary>
        /// <param name="name">The CDF name of the client. May not be null or empty.</param>
        /// <param name="splunkSender">The Splunk Sender instance to connect this provider to.</param>
        /// <param name="disposeSplunkSender">Indicates whether the Splunk sender instance will be disposed when this Splunk provider goes down.</param>
        public static SplunkProvider Create(
            string name,
            SplunkSender splunkSender,
            bool disposeSplunkSender = true
            )
        {
            if (splunkSender == null)
            {
                throw new ArgumentNullException("splunkSender");
            }

            CtxTraceListener cdfListener;
            if (LookupInstance(name, out cdfListener))
            {
                return (SplunkProvider)cdfListener;
            }
            var instance = new SplunkProvider(name)
            {
                m_splunkSender = splunkSender,
                m_disposeSplunkSender = disposeSplunkSender
            };

            instance.InitializeProvider(
                (obj, key) => DisposeSplunkSenderAttribute.Equals(key, StringComparison.OrdinalIgnoreCase)
                    ? disposeSplunkSender.ToString()
                    : null,
                false);
            return instance;

        }


        /// <summary>
        ///  Static provider instance creation for a Core Diagnostic Framework (CDF) client.
        /// </summary>
        /// <param name="name">The CDF name of the client. May not be null or empty.</param>
        /// <param name="splunkIndex">The target Splunk index. When null, Splunk will default to using the "main" index.</param>
        /// <param name="splunkToken">The token string identifying the HTTP Event Collector (HEC) input in Splunk. May not be null or empty.</param>
        /// <param name="httpEventCollectorUri">Specify the Uri of the Splunk HTTP Event Collector (HEC), which
        /// is the target of the Http Post requests.</param>
        /// <param name="splunkSourceType">The optional source type attribute for the HEC. When left empty, Splunk will infer the source type automatically.</param>
        /// <param name="splunkVersion">An optional version attribute of the event, that Splunk is able to interpet.
        /// When left empty, the version of the Splunk Sender library is used.</param>
        /// <param name="disposeSplunkSender">Indicates whether the Splunk sender instance will be disposed when this Splunk provider goes down.</param>
        /// <returns>A Splunk provider instance</returns>
        public static SplunkProvider Create(
            string name,
            string splunkIndex,
            string splunkToken,
            Uri httpEventCollectorUri,
            string splunkSourceType,
            string splunkVersion,
            bool disposeSplunkSender = true
            )
        {
            if (splunkToken == null)
            {
                throw new ArgumentNullException(SplunkTokenAttribute);
            }
            if (httpEventCollectorUri == null)
            {
                throw new ArgumentNullException("httpEventCollectorUri");
            }

            CtxTraceListener cdfListener;
            if (LookupInstance(name, out cdfListener))
            {
                return (SplunkProvider)cdfListener;
            }
            var instance = new SplunkProvider(name)
            {
                m_disposeSplunkSender = disposeSplunkSender
            };

            instance.InitializeProvider(
                (obj, key) =>
                {

                    if (SplunkIndexAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return splunkIndex;

                    if (SplunkTokenAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return splunkToken;

                    if (SplunkHttpEventCollectorUriAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return httpEventCollectorUri.AbsoluteUri;

                    if (SplunkSourceTypeAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return splunkSourceType;

                    if (SplunkVersionAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return splunkVersion;

                    if (DisposeSplunkSenderAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return disposeSplunkSender.ToString();

                    return null;
                }, false);

            return instance;

        }

        #endregion

        #region PublicInstanceConstructor

        /// <summary>
        /// Creates a new trace provider instance. This is the default constructor for a trace provider instance,
        /// which needs to be initialized later.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     If instantiated directly, the <see cref="InitializeProvider(SettingGetter, bool)"/> method needs
        ///     to be called to finish off the initialization.
        ///   </para>
        ///   <para>
        ///     This contructor called without any parameters is not expected to have an individual
        ///     - if a named provider is required, then the named instance should be the one to create a named instance.
        ///   </para>
        /// </remarks>
        public SplunkProvider() : base()
        {
        }

        /// <summary>
        ///   Creates a new named trace provider instance.
        /// </summary>
        public SplunkProvider(string name) : base(name)
        {
        }

        #endregion

        #region ProviderInitalization

        protected override string[] GetSupportedAttributes()
        {
            return new[]
            {
                EnabledAttribute,
                SplunkIndexAttribute,
                SplunkTokenAttribute,
                SplunkHttpEventCollectorUriAttribute,
            };

        }

        protected internal override CtxTraceListener InitializeProvider(SettingGetter settingGetter, bool isListener)
        {
            if (settingGetter == null)
            {
                settingGetter = delegate(SettingGetterContext obj, string name) { return null; };
            }

            base.InitializeProvider(settingGetter, isListener);

            var context = new SettingGetterContext() { Provider = this };

            var disposeSender = settingGetter(context, DisposeSplunkSenderAttribute);
            m_disposeSplunkSender = (disposeSender == null) || bool.Parse(disposeSender);

            if (m_splunkSender == null)
            {
                m_splunkSender = SplunkSender.GetInstance(
                     settingGetter(context, SplunkIndexAttribute),
                     settingGetter(context, SplunkTokenAttribute),
                     new Uri(settingGetter(context, SplunkHttpEventCollectorUriAttribute)),
                     null);
            }

            var splunkSourceType = settingGetter(context, SplunkSourceTypeAttribute);
            if (splunkSourceType != null)
            {
                m_splunkSender.SourceType = splunkSourceType;
            }

            var splunkVersion = settingGetter(context, SplunkVersionAttribute);
            if (splunkVersion != null)
            {
                m_splunkSender.Version = splunkVersion;
            }

            return this;
        }
        #endregion


        /// <summary>
        /// Free resources
        /// 
        /// When disposing the derived objects resources, NOTIFY the base class by
        ///       calling base.Dispose( bDisposing ).
        /// 
        ///  When being finalized ( ~Destructor ), FREE allocated resources only.
        /// 
        /// </summary>
        /// <param name="disposing">TRUE = being called by Dispose();
        ///                         FALSE  = being called through the finalizer (destructor)</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (m_splunkSender != null))
            {
                try
                {
                    if (m_disposeSplunkSender)
                    {
                        m_splunkSender.Dispose();
                    }
                    m_splunkSender = null;
                }
                catch (Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                }
            }
            base.Dispose(disposing);
        }

    }
}
