using System;
using System.Globalization;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Trace provider that sends logs to Splunk instance.
    /// </summary>
    public class SplunkProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        /// <summary>
        /// Name of the configuration attribute that specify Splunk index.
        /// </summary>
        public const string SplunkIndexAttribute = "splunkIndex";

        /// <summary>
        /// Name of the configuration attribute that specify Splunk token.
        /// </summary>
        public const string SplunkTokenAttribute = "splunkToken";

        /// <summary>
        /// Name of the configuration attribute that specify Splunk HTTP event collector URI.
        /// </summary>
        public const string SplunkHttpEventCollectorUriAttribute = "splunkHttpEventCollectorUri";

        /// <summary>
        /// Name of the configuration attribute that specify Splunk sourcetype.
        /// </summary>
        public const string SplunkSourceTypeAttribute = "splunkSourceType";

        /// <summary>
        /// Name of the configuration attribute that specify Splunk version.
        /// </summary>
        public const string SplunkVersionAttribute = "splunkVersion";

        /// <summary>
        /// Name of the configuration attribute that specify the priority of the logging thread.
        /// </summary>
        public const string SplunkThreadPriorityAttribute = "splunkThreadPriority";

        /// <summary>
        /// Name of the configuration attribute that specify the wrapper of the 'properties' within an event, if necessary.
        /// </summary>
        public const string SplunkPropertiesWrapperAttribute = "splunkPropertiesWrapper";

        /// <summary>
        /// Name of the configuration attribute that specify the wrapper on which to exclude the wrapping.
        /// </summary>
        public const string SplunkPropertiesWrapperExcludeAttribute = "splunkPropertiesWrapperExclude";

        /// <summary>
        /// Name of the configuration attribute that specify the properties to exclude from Splunk events.
        /// </summary>
        public const string SplunkExcludedPropertiesAttribute = "splunkExcludedProperties";

        /// <summary>
        /// Name of the configuration attribute that specify whether Splunk events should always contain JSON structure in the "properties" stanza.
        /// </summary>
        public const string SplunkEmbedJsonAlwaysAttribute = "splunkEmbedJsonAlways";

        /// <summary>
        /// Name of the configuration attribute that specify whether on shutdown listeners should synchronously flush (sending events) before terminating.
        /// </summary>
        public const string SplunkFlushOnShutdownAttribute = "splunkFlushOnShutdown";

        /// <summary>
        /// Name of the configuration attribute that specify whether the provider should dispose the underlying sender when disposed itself.
        /// </summary>
        public const string DisposeSplunkSenderAttribute = "disposeSplunkSender";

        private SplunkSender m_splunkSender;
        private bool m_disposeSplunkSender;

#region - info -

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message) => Write(TraceCategory.Verbose, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args) => Write(TraceCategory.Verbose, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message) => Write(TraceCategory.Information, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args) => Write(TraceCategory.Information, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message) => Write(TraceCategory.Warning, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args) => Write(TraceCategory.Warning, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message) => Write(TraceCategory.Error, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args) => Write(TraceCategory.Error, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([System.Runtime.CompilerServices.CallerMemberName] string message = "") => Write(TraceCategory.EntryExit, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args) => Write(TraceCategory.EntryExit, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message) => Write(TraceCategory.Performance, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args) => Write(TraceCategory.Performance, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message) => Write(TraceCategory.Verbose, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args) => Write(TraceCategory.Verbose, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message) => Write(TraceCategory.Information, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args) => Write(TraceCategory.Information, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message) => Write(TraceCategory.Warning, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args) => Write(TraceCategory.Warning, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message) => Write(TraceCategory.Error, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args) => Write(TraceCategory.Error, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [System.Runtime.CompilerServices.CallerMemberName] string message = "") => Write(TraceCategory.EntryExit, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args) => Write(TraceCategory.EntryExit, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message) => Write(TraceCategory.Performance, traceContext, message);

        /// <inheritdoc/>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args) => Write(TraceCategory.Performance, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));

#endregion

        /// <summary>
        /// Messages are handed to the sender, and the listener framework relies on this value to
        /// decide whether it may call in from several threads at once.
        /// </summary>
        public override bool IsThreadSafe => true;

        /// <summary>
        /// Trace to listener.
        /// </summary>
        public override void ListenerWrite(System.Diagnostics.TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            // A provider created as a listener from configuration may reach this before it is set
            // up, so initialization has to run before the sender is used.
            InitializeListenerIfNeeded();
            Write(traceCategory, message);
        }

        /// <inheritdoc/>
        public void Write(TraceCategory traceCategory, string message) => m_splunkSender.Send(new SplunkTrace(DateTime.UtcNow, ModuleName, new TC() { { "TraceCategory", traceCategory.Name } }, message));

        /// <inheritdoc/>
        public void Write(TraceCategory traceCategory, TC traceContext, string message)
        {
            // The caller's context object is changed here and not copied. Passing the same context
            // twice, or one that already holds "TraceCategory", depends on how TC.Add treats a
            // duplicate key.
            traceContext.Add("TraceCategory", traceCategory.Name);
            // Unlike the overload above, the time is taken inside SplunkTrace, which also uses the
            // present time in UTC.
            m_splunkSender.Send(new SplunkTrace(ModuleName, traceContext, message));
        }

        /// <inheritdoc/>
        public override void Flush() => m_splunkSender.Flush();

        /// <inheritdoc/>
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment) => m_splunkSender.Send(new SplunkTrace(traceContext.m_moduleName, traceContext, message));

        /// <summary>
        /// The underlying Splunk sender.
        /// </summary>
        public SplunkSender Sender => m_splunkSender;

        /// <summary>
        /// Create a new instance of a Splunk trace provider.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        /// <param name="splunkSender">The Splunk sender.</param>
        /// <param name="splunkFlushOnShutdown">Whether listeners should synchronously flush before terminating.</param>
        /// <param name="disposeSplunkSender">Whether the provider should dispose the underlying sender when disposed itself.</param>
        public static SplunkProvider Create(string name, SplunkSender splunkSender, bool splunkFlushOnShutdown = true, bool disposeSplunkSender = true)
        {
            // This is checked before the name lookup, so a null sender throws even when a provider
            // with this name already exists.
            if (splunkSender == null)
            {
                throw new ArgumentNullException(nameof(splunkSender));
            }

            // Lookup Splunk provider with name

            if (LookupInstance(name, out CtxTraceListener splunkProvider))
            {
                return (SplunkProvider)splunkProvider;
            }

            // Create Splunk provider

            var newProvider = new SplunkProvider(name)
            {
                m_splunkSender = splunkSender,
                m_disposeSplunkSender = disposeSplunkSender
            };

            // Initialize Splunk provider

            var context = new SettingGetterContext(newProvider,
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With((SettingGetter)null, DisposeSplunkSenderAttribute, disposeSplunkSender.ToString(CultureInfo.InvariantCulture)),
                SplunkIndexAttribute, splunkSender.SplunkIndex),
                SplunkTokenAttribute, splunkSender.SplunkToken),
                SplunkHttpEventCollectorUriAttribute, splunkSender.HttpEventCollectorUri.ToString()),
                SplunkSourceTypeAttribute, splunkSender.SourceType),
                SplunkVersionAttribute, splunkSender.Version),
                SplunkFlushOnShutdownAttribute, splunkFlushOnShutdown.ToString(CultureInfo.InvariantCulture))
                );
            // false marks this as a provider built in code, not a listener read from
            // configuration.
            newProvider.InitializeProvider(context, false);
            return newProvider;
        }

        /// <summary>
        /// Create a new instance of a Splunk trace provider.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        /// <param name="splunkIndex">The Splunk index.</param>
        /// <param name="splunkToken">The Splunk token.</param>
        /// <param name="httpEventCollectorUri">The Splunk HTTP event collector URI.</param>
        /// <param name="splunkSourceType">The Splunk sourcetype to use for the process that uses the provider.</param>
        /// <param name="splunkVersion">The version of the process that uses the provider.</param>
        /// <param name="splunkFlushOnShutdown">Whether listeners should synchronously flush before terminating.</param>
        /// <param name="disposeSplunkSender">Whether the provider should dispose the underlying sender when disposed itself.</param>
        public static SplunkProvider Create(string name, string splunkIndex, string splunkToken, Uri httpEventCollectorUri, string splunkSourceType, string splunkVersion, bool splunkFlushOnShutdown = true, bool disposeSplunkSender = true)
        {
            // The attribute name is used as the parameter name, so the exception names the
            // configuration key.
            if (splunkToken == null)
            {
                throw new ArgumentNullException(SplunkTokenAttribute);
            }

            if (httpEventCollectorUri == null)
            {
                throw new ArgumentNullException(nameof(httpEventCollectorUri));
            }

            // Lookup Splunk provider with name

            if (LookupInstance(name, out CtxTraceListener splunkProvider))
            {
                return (SplunkProvider)splunkProvider;
            }

            // Create Splunk provider

            var newProvider = new SplunkProvider(name)
            {
                m_disposeSplunkSender = disposeSplunkSender
            };

            // Initialize Splunk provider

            var context = new SettingGetterContext(newProvider,
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With(
                SettingGetterExtension.With((SettingGetter)null, DisposeSplunkSenderAttribute, disposeSplunkSender.ToString(CultureInfo.InvariantCulture)),
                SplunkIndexAttribute, splunkIndex),
                SplunkTokenAttribute, splunkToken),
                SplunkHttpEventCollectorUriAttribute, httpEventCollectorUri.AbsoluteUri),
                SplunkSourceTypeAttribute, splunkSourceType),
                SplunkVersionAttribute, splunkVersion),
                SplunkFlushOnShutdownAttribute, splunkFlushOnShutdown.ToString(CultureInfo.InvariantCulture))
                );
            newProvider.InitializeProvider(context, false);
            return newProvider;
        }

        /// <summary>
        /// SplunkProvider constructor.
        /// </summary>
        public SplunkProvider()
        {
        }

        /// <summary>
        /// SplunkProvider constructor.
        /// </summary>
        /// <param name="name">Name of the provider.</param>
        public SplunkProvider(string name)
            : base(name)
        {
        }

        /// <inheritdoc/>
        protected override string[] GetSupportedAttributes() => new string[] { EnabledAttribute, SplunkIndexAttribute, SplunkTokenAttribute, SplunkHttpEventCollectorUriAttribute };

        /// <inheritdoc/>
        protected internal override CtxTraceListener InitializeProvider(SettingGetterContext context, bool isListener)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Initialize base

            base.InitializeProvider(context, isListener);

            // Parse Splunk attributes

            var attr = context.GetAttribute(DisposeSplunkSenderAttribute);
            // A missing attribute means the sender is disposed with the provider; a value other
            // than "True" or "False" (any case) makes bool.Parse throw and stops initialization
            // here.
            m_disposeSplunkSender = attr == null || bool.Parse(attr);

            // Instantiate Splunk sender if it isn't yet instantiated

            m_splunkSender = SplunkSender.GetInstance(
                context.GetAttribute(SplunkIndexAttribute),
                context.GetAttribute(SplunkTokenAttribute),
                new Uri(context.GetAttribute(SplunkHttpEventCollectorUriAttribute)));

            // Initialize Splunk sender if it hasn't been done yet

            if (m_splunkSender.RefCount == 1)
            {
                attr = context.GetAttribute(SplunkThreadPriorityAttribute);
                if (attr != null)
                {
                    // The value must name a ThreadPriority member or parse as a number; anything
                    // else makes Enum.Parse throw.
                    m_splunkSender.Priority = (ThreadPriority)Enum.Parse(typeof(ThreadPriority), attr);
                }

                attr = context.GetAttribute(SplunkFlushOnShutdownAttribute);
                // Flushing on shutdown is on unless the attribute says otherwise, which matches
                // the default of the Create overloads.
                m_splunkSender.FlushOnShutdown = attr == null || bool.Parse(attr);

                attr = context.GetAttribute(SplunkSourceTypeAttribute);
                if (attr != null)
                {
                    m_splunkSender.SourceType = attr;
                }

                attr = context.GetAttribute(SplunkVersionAttribute);
                if (attr != null)
                {
                    m_splunkSender.Version = attr;
                }

                attr = context.GetAttribute(SplunkPropertiesWrapperAttribute);
                if (attr != null)
                {
                    m_splunkSender.PropertiesWrapper = attr;
                }

                attr = context.GetAttribute(SplunkPropertiesWrapperExcludeAttribute);
                if (attr != null)
                {
                    // Names are separated by single spaces, and empty entries are dropped, so "a
                    // b" gives two names and a value of only spaces gives an empty list.
                    m_splunkSender.PropertiesWrapperExclude = attr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }

                attr = context.GetAttribute(SplunkExcludedPropertiesAttribute);
                if (attr != null)
                {
                    // Same space-separated form as the wrapper exclusions above.
                    m_splunkSender.ExcludedProperties = attr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }

                attr = context.GetAttribute(SplunkEmbedJsonAlwaysAttribute);
                if (attr != null)
                {
                    // Only set when present, so the sender keeps its own default otherwise; a
                    // value bool.Parse cannot read throws.
                    m_splunkSender.EmbedJsonAlways = bool.Parse(attr);
                }
            }

            return this;
        }

        /// <summary>
        /// Release unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && m_splunkSender != null)
            {
                try
                {
                    // When the sender is shared with other providers, disposing it here affects
                    // them too, which is why this flag can turn it off.
                    if (m_disposeSplunkSender)
                    {
                        m_splunkSender.Dispose();
                    }

                    // Cleared whether or not the sender was disposed, so this provider never sends
                    // again and a second dispose does nothing.
                    m_splunkSender = null;
                }
                catch (Exception e)
                {
                    // An error while disposing is logged through the system trace module, and the
                    // base class is still disposed below.
                    TraceModules.System.TraceError(e.ToString());
                }
            }

            base.Dispose(disposing);
        }
    }
}
