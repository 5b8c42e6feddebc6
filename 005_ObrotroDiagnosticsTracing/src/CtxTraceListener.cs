using System;
using System.Collections.Generic;

#if DEBUG
using System.Diagnostics;
#endif

using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing {
    public abstract class CtxTraceListener
          : System.Diagnostics.TraceListener
          , ITraceProviderInfo {
        private static readonly IDictionary<string, WeakReference> s_instances =
              new Dictionary<string, WeakReference>(StringComparer.Ordinal);

        protected const string EnabledAttribute = "enabled";
        protected internal const string ModuleGuidAttribute = "moduleGuid";

        private readonly string m_source = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

        protected readonly internal object SyncRoot = new object();

        protected bool m_initialized;
        protected internal string m_moduleName;
        protected string m_moduleGuid;

        private readonly object[] EmptyArgs = new object[0];
        private bool m_isDisposed;

        public bool Enabled { get; set; }

        public virtual string ModuleName {
            get { return m_moduleName; }
        }

        public virtual string ModuleGuid {
            get { return m_moduleGuid; }
        }

        public abstract void ListenerWrite(System.Diagnostics.TraceEventCache eventCache,
                                           string source,
                                           TraceCategory traceCategory,
                                           string message);

        #region Constructors

        protected CtxTraceListener() {
            // required parameterless constructor for CreateInstance method
        }

        protected CtxTraceListener(string name)
              : base(name) {
            SetModuleName(name);
        }

        #endregion Constructors

        #region Installer code

        protected override string[] GetSupportedAttributes() {
            return new[] { EnabledAttribute };
        }

        internal string[] InternalGetSupportedAttributes() {
            return GetSupportedAttributes();
        }

        // The installer invokes this method to create a listener instance for logging
        protected internal virtual CtxTraceListener InitializeProvider(SettingGetter settingGetter, bool isListener) {
            
            if (settingGetter == null) {
                settingGetter = (obj, key) => null;
            }
            SetModuleName(Name);

            var galretia = new SettingGetterContext { Provider = this };

            // Calculate the module guid.

            var newModuleGuid = settingGetter(galretia, ModuleGuidAttribute);

            if (newModuleGuid != null) {
                m_moduleGuid = newModuleGuid;
            } else {
                m_moduleGuid = Rfc4122.GenerateGuidFromName(Name).ToString();
            }

            m_initialized = true;

            // Calculate the Enabled property.

            var str = settingGetter(galretia, EnabledAttribute);

            if (str == null) {
                Enabled = true;
            } else {
                bool enabled;
                if (Boolean.TryParse(str, out enabled)) {
                    Enabled = enabled;
                } else {
                    Enabled = true;
                }
            }

            if (!String.Equals(settingGetter(galretia, "DisposeOnExit"), bool.FalseString, StringComparison.Ordinal)) {
                SubscribeDisposeOnExit();
            }

            return this;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected internal void InitializeListenerIfNeeded() {
            if (m_initialized) {
                return;
            }

            lock (SyncRoot) {
                if (m_initialized) {
                    return;
                }

                try {
                    var t = GetType();
                    CtxTraceListener galretiaListener;
                    if (LookupInstance(Name, out galretiaListener) && galretiaListener.GetType() == t && !ReferenceEquals(galretiaListener, this)) {
                        // Copy the fields from the matching instance to avoid infinite recursion bugs
                        // where GetModuleGuid causes the constructor to be called again somewhere.

                        for (var type = t; type != null && type != typeof(System.Diagnostics.TraceListener); type = type.BaseType) {
                            foreach (var fieldInfo in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
                                fieldInfo.SetValue(this, fieldInfo.GetValue(galretiaListener));
                            }
                        }
                    } else {
                        InitializeProvider((obj, key) => Attributes[key], true);
                    }
                } catch  {
                    Enabled = false;
                }
            }
        }

        public override void Flush() {
            InitializeListenerIfNeeded();
        }

        protected internal virtual void SetChangeCategoryFilterCallback(ChangeCategoryFilter changeCategoryFilter) {
        }

        protected internal virtual TraceCategoryIds CategoryFilter {
            // Note that only some derived types will ever use a non-default value
            get { return TraceCategoryIds.All; }
        }

        #endregion Installer code

        #region System.Diagnostics.TraceListener Abstract Implementation

        public override void Write(object o) {
            if (o == null) {
                throw new ArgumentNullException("o");
            }

            if (Filter != null && !Filter.ShouldTrace(null, "", System.Diagnostics.TraceEventType.Verbose, 0, null, null, o, null)) {
                return;
            }

            ListenerWrite(null, m_source, TraceCategory.Information, o.ToString());
        }

        public override void Write(string message) {
            if (Filter != null && !Filter.ShouldTrace(null, "", System.Diagnostics.TraceEventType.Verbose, 0, message, null, null, null)) {
                return;
            }

            ListenerWrite(null, m_source, TraceCategory.Verbose, message);
            
        }

        public override void Write(object o, string category) {
            if (o == null) {
                throw new ArgumentNullException("o");
            }

            var traceCategory = new TraceCategory(category);
            if (Filter != null && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, null, null, o, null)) {
                return;
            }

            ListenerWrite(null, m_source, traceCategory, o.ToString());
        }

        public override void Write(string message, string category) {
            var traceCategory = new TraceCategory(category);
            if (Filter != null && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, message, null, null, null)) {
                return;
            }

            ListenerWrite(null, m_source, traceCategory, message);
        }

        public override void WriteLine(object o) {
            if (o == null) {
                throw new ArgumentNullException("o");
            }

            if (Filter != null && !Filter.ShouldTrace(null, "", System.Diagnostics.TraceEventType.Verbose, 0, null, null, o, null)) {
                return;
            }

            ListenerWrite(null, m_source, TraceCategory.Verbose, o.ToString());
        }

        public override void WriteLine(string message) {
            if (Filter != null && !Filter.ShouldTrace(null, "", System.Diagnostics.TraceEventType.Verbose, 0, message, null, null, null)) {
                return;
            }

            ListenerWrite(null, m_source, TraceCategory.Verbose, message);
        }

        public override void WriteLine(object o, string category) {
            if (o == null) {
                throw new ArgumentNullException("o");
            }

            var traceCategory = new TraceCategory(category);
            if (Filter != null && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, null, null, o, null)) {
                return;
            }

            ListenerWrite(null, m_source, traceCategory, o.ToString());
        }

        public override void WriteLine(string message, string category) {
            var traceCategory = new TraceCategory(category);
            if (Filter != null && !Filter.ShouldTrace(null, "", traceCategory.EventType, 0, message, null, null, null)) {
                return;
            }

            ListenerWrite(null, m_source, traceCategory, message);
        }

        public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id) {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, "", null, null, null)) {
                return;
            }

            ListenerWrite(eventCache, source, FromTraceEventType(eventType), id.ToString(CultureInfo.InvariantCulture));
        }

        public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, string message) {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null)) {
                return;
            }

            ListenerWrite(eventCache, source, FromTraceEventType(eventType), message);
        }

        public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, string format, params object[] args) {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null)) {
                return;
            }

            ListenerWrite(eventCache, source, FromTraceEventType(eventType),
                String.Format(CultureInfo.InvariantCulture, format, args ?? EmptyArgs));
        }

        public override void TraceData(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, object data) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null)) {
                return;
            }

            ListenerWrite(eventCache, source, FromTraceEventType(eventType),
                          String.Format(CultureInfo.InvariantCulture, "{0} ({1})", data.ToString(), id));
        }

        public override void TraceData(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, params object[] data) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, data)) {
                return;
            }

            var sb = ThreadStaticStringBuilder.GetLocal("(", 512);
            sb.Append(id.ToString(CultureInfo.InvariantCulture));
            sb.Append(") {");
            for (var i = 0; i < data.Length;) {
                sb.Append(data[i] == null ? String.Empty : data[i].ToString());
                if (++i == data.Length) {
                    break;
                }
                sb.Append(", ");
            }
            sb.Append("}");
            ListenerWrite(eventCache, source, FromTraceEventType(eventType), ThreadStaticStringBuilder.ReleaseLocalToString(sb));
        }

        private static TraceCategory FromTraceEventType(System.Diagnostics.TraceEventType traceEventType) {
            switch (traceEventType) {
            case System.Diagnostics.TraceEventType.Critical:
                return TraceCategory.Critical;
            case System.Diagnostics.TraceEventType.Error:
                return TraceCategory.Error;
            case System.Diagnostics.TraceEventType.Warning:
                return TraceCategory.Warning;
            case System.Diagnostics.TraceEventType.Verbose:
                return TraceCategory.Verbose;
            default:
                return TraceCategory.Information;
            }
        }

        #endregion System.Diagnostics.TraceListener Abstract Implementation

        #region Install/Uninstall

        protected internal virtual void Install(IInstallerLogger logger) {
        }

        protected internal virtual void Uninstall(IInstallerLogger logger) {
        }

        #endregion Install/Uninstall

        #region IDisposable implementation

        public bool IsDisposed {
            get { return m_isDisposed; }
        }

        private void SubscribeDisposeOnExit() {
            System.AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                try {
                    Dispose();
                } catch (Exception ex) {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };
            System.AppDomain.CurrentDomain.DomainUnload += (sender, e) => {
                try {
                    Dispose();
                } catch (Exception ex) {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };
            System.AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
                try {
                    Dispose();
                } catch (Exception ex) {
                    TraceModules.System.TraceError(ex.ToString());
                }
            };
        }

        /// <exclude/>
        ~CtxTraceListener() {
            Dispose(false);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                lock (SyncRoot) {
                    if (!IsDisposed) {
                        try {
                            if (m_moduleName != null) {
                                lock (s_instances) {
                                    s_instances.Remove(m_moduleName);
                                }
                            }
                        } catch (Exception ex) {
                            TraceModules.System.TraceError(ex.ToString());
                        }

                        m_isDisposed = true;
                    }
                }
            }
            base.Dispose(disposing);
        }

        #endregion IDisposable implementation

        /// <summary>
        /// Provides the ability to track instances by module name, in a thread safe way, without creating a memory leak
        /// since the value is a weak reference that does not prevent garbage collection. The key is a case sensitive
        /// match that prevents collisions between similarly named providers.
        /// </summary>
        private void SetModuleName(string moduleName) {
            m_moduleName = moduleName;
            lock (s_instances) {
                if (!s_instances.ContainsKey(m_moduleName)) {
                    s_instances.Add(m_moduleName, new WeakReference(this, trackResurrection: true));
                }
            }
        }

        /// <summary>
        /// Used by the installer to replace the instance after changing the listener attributes but before calling any methods.
        /// This method is the counterpart to LookupInstance.
        /// </summary>
        internal static void ReplaceInstance(CtxTraceListener galretiaListener) {
            lock (s_instances) {
                s_instances[galretiaListener.m_moduleName] = new WeakReference(galretiaListener, trackResurrection: true);
            }
        }

        /// <summary>
        /// Used by internal methods to avoid recursion problems when trace methods are used inside provider methods.
        /// The prior listener instance is used to initialize the next instance by copying all the fields.
        /// This method is the counterpart to ReplaceInstance.
        /// </summary>
        internal static bool LookupInstance(string moduleName, out CtxTraceListener galretiaListener) {
            lock (s_instances) {
                WeakReference weakReference;
                if (s_instances.TryGetValue(moduleName, out weakReference) && weakReference.IsAlive) {
                    galretiaListener = (CtxTraceListener) weakReference.Target;
                    return true;
                }
                galretiaListener = null;
                return false;
            }
        }
    }
}
