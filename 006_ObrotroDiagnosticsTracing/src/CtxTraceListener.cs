/*
 * Base TraceListener for the providers, mapping the standard Write, WriteLine, TraceEvent and
 * TraceData calls onto one abstract ListenerWrite that takes a TraceCategory. Each of these calls
 * first consults the optional Filter, and the data forms format their payload into a string. A
 * static, lock-guarded dictionary maps module names to weak references of instances;
 * InitializeListenerIfNeeded uses it so a listener created from configuration can copy the state
 * of a registered provider of the same type, or else configure itself through InitializeProvider.
 * Dispose removes the name from that dictionary.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    public abstract class CtxTraceListener : TraceListener, ITraceProviderInfo
    {
        #region Configuration Attributes

        /// <summary>
        /// Both attribute names are read through SettingGetterContext.GetAttribute in
        /// InitializeProvider.
        /// </summary>
        public const string EnabledAttribute = "enabled";
        public const string ModuleGuidAttribute = "moduleGuid";

        #endregion

        /// <summary>
        /// Set by InitializeProvider; InitializeListenerIfNeeded reads it once without the lock and
        /// again inside it.
        /// </summary>
        protected bool m_initialized;
        /// <summary>
        /// Key into s_instances; CsvProvider's in-memory record writer also overwrites it
        /// temporarily.
        /// </summary>
        protected internal string m_moduleName;
        protected string m_moduleGuid;
        private bool m_isDisposed;
        /// <summary>
        /// Starts as All and is passed to the callback in SetChangeCategoryFilterCallback.
        /// </summary>
        protected internal TraceCategoryIds CategoryFilter { get; set; } = TraceCategoryIds.All;
        /// <summary>
        /// File name of the running process's main module, used as the source for every Write and
        /// WriteLine call.
        /// </summary>
        private readonly string m_source = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        /// <summary>
        /// Substituted for a null args array in the formatted TraceEvent overload.
        /// </summary>
        private readonly object[] EmptyArgs = new object[0];

        /// <summary>
        /// Guards lazy initialization and disposal; the field copy in InitializeListenerIfNeeded
        /// replaces it with the registered instance's object.
        /// </summary>
        protected internal readonly object SyncRoot = new object();

        /// <summary>
        /// Single sink for all standard listener calls after filtering; derived classes turn it
        /// into their own output.
        /// </summary>
        public abstract void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory,
            string message);

        protected CtxTraceListener()
        {
        }

        /// <summary>
        /// Registers the instance under name at construction unless another instance already holds
        /// that name.
        /// </summary>
        protected CtxTraceListener(string name)
            : base(name)
        {
            SetModuleName(name);
        }

        protected override string[] GetSupportedAttributes()
        {
            return new[] { EnabledAttribute };
        }

        internal string[] InternalGetSupportedAttributes()
        {
            return GetSupportedAttributes();
        }

        /// <summary>
        /// Registration and the module guid come first, m_initialized is set before Enabled is
        /// read, and the exit subscription comes last. Example: enabled="no" does not parse as a
        /// bool, so Enabled stays true, while "FALSE" parses case-insensitively and turns it off.
        /// </summary>
        protected internal virtual CtxTraceListener InitializeProvider(SettingGetterContext context, bool isListener)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            // Registers under the current Name; an existing entry for that name is kept, so the
            // first registered instance wins.
            SetModuleName(Name);

            // Initialize the module guid to its default, then allow overriding it from config.
            var attrVal = context.GetAttribute(ModuleGuidAttribute);
            // A configured moduleGuid is taken as given; otherwise Rfc4122.GenerateGuidFromName
            // computes one from Name.
            if (attrVal != null)
                m_moduleGuid = attrVal;
            else
                m_moduleGuid = Rfc4122.GenerateGuidFromName(Name).ToString();

            m_initialized = true;

            attrVal = context.GetAttribute(EnabledAttribute);
            if (attrVal == null)
                Enabled = true;
            else
            {
                if (bool.TryParse(attrVal, out var isEnabled))
                    Enabled = isEnabled;
                else
                    Enabled = true;
            }


            // Only the exact text "False" (ordinal comparison) stops the exit subscription;
            // "false", a missing attribute or any other value subscribes, and each subscribing
            // call adds another set of handlers.
            if (!string.Equals(context.GetAttribute("DisposeOnExit"), bool.FalseString, StringComparison.Ordinal))
                SubscribeDisposeOnExit();

            return this;
        }

        /// <summary>
        /// The unlocked check keeps the already-initialized path cheap, and the second check inside
        /// the lock stops two threads from both initializing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected internal void InitializeListenerIfNeeded()
        {
            if (m_initialized)
                return;

            lock (SyncRoot)
            {
                if (m_initialized)
                    return;

                try
                {
                    // The runtime type is compared exactly, so a registered instance of a base or
                    // derived type does not count. When another instance of this type holds the
                    // name, every instance field declared from this type up to but not including
                    // TraceListener is copied from it, private and readonly ones included, such as
                    // m_initialized, m_isDisposed, SyncRoot and the Enabled backing field.
                    var derivedType = GetType();
                    // If a provider of exactly the same type is already registered under this
                    // name, this listener takes over its state by copying fields. A listener that
                    // finds only itself registered initializes from its own configuration.
                    if (LookupInstance(Name, out CtxTraceListener ctxTraceListener) && !ReferenceEquals(ctxTraceListener, this) && ctxTraceListener.GetType() == derivedType)
                    {
                        // Replace trace listener instance's settings with CTX Trace switch's instance's settings
                        // Methods of a derived class will operate on state information of base class + Derived class
                        for (var type = derivedType; type != typeof(TraceListener); type = type.BaseType)
                            foreach (var fieldInfo in type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                                fieldInfo.SetValue(this, fieldInfo.GetValue(ctxTraceListener));
                    }
                    else
                    {
                        // Settings come from the TraceListener Attributes dictionary, whose
                        // indexer returns null for absent keys, so the defaults in
                        // InitializeProvider apply.
                        var configurationContext = new SettingGetterContext(
                            this, (obj, key) => Attributes[key]);

                        InitializeProvider(configurationContext, true);
                    }
                }
                catch
                {
                    // Any failure during the copy or the configuration disables the listener
                    // instead of throwing into the tracing code; if m_initialized stayed false, a
                    // later call tries again.
                    Enabled = false;
                }
            }
        }

        /// <summary>
        /// Flush only makes sure the listener is initialized; nothing is written here.
        /// </summary>
        public override void Flush()
        {
            InitializeListenerIfNeeded();
        }

        /// <summary>
        /// Invokes the callback once, right away, with the current filter; a null callback is
        /// ignored, and the cast throws InvalidCastException for a derived type that is not an
        /// ITraceProvider.
        /// </summary>
        protected internal virtual void SetChangeCategoryFilterCallback(ChangeCategoryFilter changeCategoryFilter)
        {
            if (changeCategoryFilter != null)
                changeCategoryFilter((ITraceProvider)this, CategoryFilter);
        }
        
        #region default TL Write methods

        /// <summary>
        /// Write(object) maps to Information, while WriteLine(object) and both string forms without
        /// a category map to Verbose; in every one of them the filter is asked with
        /// TraceEventType.Verbose.
        /// </summary>
        public override void Write(object o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            if (Filter != null && !Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, null, null, o, null))
                return;

            ListenerWrite(null, m_source, TraceCategory.Information, o.ToString());
        }

        /// <summary>
        /// Write and WriteLine with a string behave the same here.
        /// </summary>
        public override void Write(string message)
        {
            if (Filter != null && !Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, message, null, null, null))
                return;

            ListenerWrite(null, m_source, TraceCategory.Verbose, message);
        }

        public override void Write(object o, string category)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            // The category string is wrapped in a TraceCategory, and its EventType is what the
            // filter sees.
            var traceCategory = new TraceCategory(category);

            if (Filter != null
                && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, null, null, o, null))
                return;

            ListenerWrite(null, m_source, traceCategory, o.ToString());
        }

        public override void Write(string message, string category)
        {
            var traceCategory = new TraceCategory(category);

            if (Filter != null
                && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, message, null, null, null))
                return;

            ListenerWrite(null, m_source, traceCategory, message);
        }

        public override void WriteLine(object o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            if (Filter != null && !Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, null, null, o, null))
                return;

            ListenerWrite(null, m_source, TraceCategory.Verbose, o.ToString());
        }

        public override void WriteLine(string message)
        {
            if (Filter != null && !Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, message, null, null, null))
                return;

            ListenerWrite(null, m_source, TraceCategory.Verbose, message);
        }

        public override void WriteLine(object o, string category)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            var traceCategory = new TraceCategory(category);

            if (Filter != null
                && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, null, null, o, null))
                return;

            ListenerWrite(null, m_source, traceCategory, o.ToString());
        }

        public override void WriteLine(string message, string category)
        {
            var traceCategory = new TraceCategory(category);

            if (Filter != null
                && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, message, null, null, null))
                return;

            ListenerWrite(null, m_source, traceCategory, message);
        }

        /// <summary>
        /// With no message, the event id text is written, so id 42 becomes "42".
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, "", null, null, null))
                return;

            ListenerWrite(
                eventCache,
                source,
                FromTraceEventType(eventType),
                id.ToString(CultureInfo.InvariantCulture));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string message)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                return;

            ListenerWrite(
                eventCache,
                source,
                FromTraceEventType(eventType),
                message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            // The filter sees the unformatted format string and args.
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
                return;

            // string.Format throws ArgumentNullException for a null args array, hence EmptyArgs; a
            // format with placeholders but no args still throws FormatException.
            ListenerWrite(
                eventCache,
                source,
                FromTraceEventType(eventType),
                string.Format(CultureInfo.InvariantCulture, format, args ?? EmptyArgs));
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            object data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
                return;

            // Example: data "disk" and id 7 give "disk (7)".
            ListenerWrite(
                eventCache,
                source,
                FromTraceEventType(eventType),
                string.Format(CultureInfo.InvariantCulture, "{0} ({1})", data.ToString(), id));
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            params object[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, data))
                return;

            // write values in data array to buffer
            var sb = ThreadStaticStringBuilder.GetLocal("(");
            // Example: id 7 with data {"a", null, 3} gives "(7) {a, , 3}", where a null element
            // adds nothing; an empty array gives "(7) {}".
            sb.Append(id.ToString(CultureInfo.InvariantCulture));
            sb.Append(") {");

            var i = 0;
            if (data.Length > 0) do
            {
                sb.Append(data[i]?.ToString());
                // Leaving the loop after the last element keeps a trailing ", " out of the text.
                if (++i == data.Length) break;
                sb.Append(", ");
            } while (i < data.Length);

            sb.Append('}');
            ListenerWrite(
                eventCache,
                source,
                FromTraceEventType(eventType),
                ThreadStaticStringBuilder.ReleaseLocalToString(sb));
        }

        /// <summary>
        /// Start, Stop, Suspend, Resume, Transfer and Information all map to Information.
        /// </summary>
        private static TraceCategory FromTraceEventType(TraceEventType traceEventType)
        {
            switch (traceEventType)
            {
                case TraceEventType.Critical:
                    return TraceCategory.Critical;
                case TraceEventType.Error:
                    return TraceCategory.Error;
                case TraceEventType.Warning:
                    return TraceCategory.Warning;
                case TraceEventType.Verbose:
                    return TraceCategory.Verbose;
                default:
                    return TraceCategory.Information;
            }
        }

        #endregion

        #region configuration methods
        
        /// <summary>
        /// Provider install API, at this time supported by CDFProviders 
        /// </summary>
        /// <param name="logger">Logger to pass installer responses to</param>
        protected internal virtual void Install(IInstallerLogger logger)
        {
        }

        /// <summary>
        /// Provider uninstall operation
        /// </summary>
        /// <param name="logger">Logger to pass installer responses to</param>
        protected internal virtual void Uninstall(IInstallerLogger logger)
        {
        }

        #endregion

        /// <summary>
        /// Auto-property that stays false until InitializeProvider or the field copy sets it; a
        /// failed lazy initialization sets it to false.
        /// </summary>
        public bool Enabled { get; set; }
        public bool IsDisposed => m_isDisposed;

        public virtual string ModuleName => m_moduleName;

        public virtual string ModuleGuid => m_moduleGuid;

        /// <summary>
        /// Disposes on an unhandled exception, AppDomain unload or process exit, and logs any
        /// exception from Dispose through TraceModules.System instead of rethrowing it from the
        /// event. The handlers capture this, which keeps the listener reachable for the AppDomain's
        /// lifetime.
        /// </summary>
        private void SubscribeDisposeOnExit()
        {
            AppDomain.CurrentDomain.UnhandledException += (wizObj, args) =>
            {
                try
                {
                    Dispose();

                }
                catch (Exception ex)
                {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };

            AppDomain.CurrentDomain.DomainUnload += (wizObj, args) =>
            {
                try
                {
                    Dispose();
                }
                catch (Exception ex)
                {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };

            AppDomain.CurrentDomain.ProcessExit += (wizObj, args) =>
            {
                try
                {
                    Dispose();
                }
                catch (Exception ex)
                {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };
        }

        /// <summary>
        /// The finalizer passes false, which skips the registry cleanup and only calls the base.
        /// </summary>
        ~CtxTraceListener()
        {
            Dispose(false);
        }

        /// <summary>
        /// Takes SyncRoot first and then s_instances; the IsDisposed check means a repeated call
        /// does nothing beyond calling the base again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (SyncRoot)
                {
                    if (!IsDisposed)
                    {
                        try
                        {
                            if (m_moduleName != null)
                            {
                                lock (s_instances)
                                {
                                    // Removes whatever entry is registered under this module name,
                                    // whether or not it refers to this instance.
                                    s_instances.Remove(m_moduleName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceModules.System.TraceError(ex.ToString());
                        }

                        m_isDisposed = true;
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The first registrant keeps the name, and later instances with the same name are not
        /// stored; a null name makes the dictionary throw ArgumentNullException.
        /// </summary>
        private void SetModuleName(string moduleName)
        {
            m_moduleName = moduleName;
            lock (s_instances)
            {
                if (!s_instances.ContainsKey(m_moduleName))
                    s_instances.Add(m_moduleName, new WeakReference(this, true));
            }
        }

        /// <summary>
        /// Weak references let registered instances be garbage-collected; keys compare ordinally,
        /// so names that differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, WeakReference> s_instances =
            new Dictionary<string, WeakReference>(StringComparer.Ordinal);

        // This replaces the old instance with the new instance.  The main use case is trace switch is set in service
        // host / COM manager trace source before CDF is installed.  From then on we must use the trace source
        // defined in CDF instead.
        internal static void ReplaceInstance(CtxTraceListener ctxListener)
        {
            lock (s_instances)
            {
                // Indexer assignment overwrites any existing entry, unlike SetModuleName.
                s_instances[ctxListener.m_moduleName] = new WeakReference(ctxListener, true);
            }            
        }

        /// <summary>
        /// Returns false when the name is unknown or its instance has been collected; a live
        /// instance of an incompatible type makes the cast throw InvalidCastException.
        /// </summary>
        public static bool LookupInstance<TProvider>(string moduleName, out TProvider provider)
        {
            lock (s_instances)
            {
                if (s_instances.TryGetValue(moduleName, out var weakReference))
                {
                    if (weakReference.IsAlive)
                    {
                        provider = (TProvider)weakReference.Target;
                        return true;
                    }
                }
                provider = default(TProvider);
                return false;
            }
        }
    }
}
