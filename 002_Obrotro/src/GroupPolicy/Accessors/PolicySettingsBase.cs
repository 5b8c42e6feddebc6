/*
 * Reads registry policy values for each public property of a derived class that carries exactly
 * one PolicySettingAttribute, and caches them in PropertyBag instances. The constructor collects
 * the attributes, the phases in use and the defaults by reflection. A derived class then sets the
 * explicit session, Locking and Caching and calls Init, which resolves Unknown modes, may preload
 * every value and may start a background listener thread. FindSetting serves a cached value or
 * reads through the attribute, and falls back to the default when an error is suppressed. Rereads,
 * from RereadSettings or the listener, write into ActualSettings, and their change events are
 * gathered and reported once per pass through PropertyChangeCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

using Microsoft.Win32;

using PalRegistry = Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry;

namespace Obrotro.GroupPolicy.Accessors
{
    public abstract partial class PolicySettingsBase : INotifyPropertyChanged, IPolicySettingsBase, IDisposable
    {
        /// <summary>
        /// Keyed by property name and filled once by ReadDefaults, so a lookup for a name without
        /// an entry throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, PolicySettingAttribute> _attributes = new Dictionary<string, PolicySettingAttribute>();
        /// <summary>
        /// The distinct phases used by the properties; they decide which locks whole-object reads
        /// request and which Events keys the listener waits for.
        /// </summary>
        private readonly HashSet<Phase> _phases = new HashSet<Phase>();
        /// <summary>
        /// Names reported by ActualSettings change events while Caching is UpdateSettings;
        /// OnSettingsChanged hands subscribers a copy and then clears the list.
        /// </summary>
        private readonly List<string> _changedProperties = new List<string>();

        /// <summary>
        /// LocalMachine key whose values map a braced session GUID to a session id;
        /// ConvertToSessionId reads it.
        /// </summary>
        private const string CtxSessionKey = @"Software\Obrotro\Ica\Session\CtxSessions";
        /// <summary>
        /// Prefix of the per-session key; ReadSessionKeyFromSessionId appends the id and
        /// Connection.
        /// </summary>
        private const string CtxSessionParam = @"Software\Obrotro\Ica\Session\";

        /// <summary>
        /// Created on the listener thread; Dispose sets it to end that thread's waits.
        /// </summary>
        private EventWaitHandle _exitHandle;
        /// <summary>
        /// Started by ListenForUpdates; Dispose(true) joins it.
        /// </summary>
        private Thread _updateThread;

        private Guid _explicitSessionKey;

        /// <summary>
        /// When it has a value, registry paths use this session id instead of the process session,
        /// and Init does not treat the object as a Software\Policies reader.
        /// </summary>
        protected int? ExplicitSession { get; set; }

        protected Guid ExplicitSessionKey
        {
            get { return _explicitSessionKey; }
            set
            {
                _explicitSessionKey = value;
                // Resolving at assignment makes a bad key fail here: Guid.Empty throws
                // ArgumentNullException and an unopenable mapping key throws ArgumentException.
                ExplicitSession = ConvertToSessionId(value);
            }
        }

        /// <summary>
        /// Init resolves Unknown; with NoLocking, each read path constructs a PolicyLock for the
        /// phases it touches.
        /// </summary>
        protected LockSetting Locking { get; set; }
        /// <summary>
        /// Init resolves Unknown; PreloadSettings changes PreloadSettings to UpdateSettings once
        /// every value has loaded.
        /// </summary>
        protected CacheSetting Caching { get; set; }

        /// <summary>
        /// Refreshes only names already cached in ActualSettings, then reports what changed as a
        /// single PropertyChangeCompleted event.
        /// </summary>
        public void RereadSettings()
        {
            // Without a cache every lookup already goes to the registry, so there is nothing to
            // refresh.
            if (Caching == CacheSetting.NoCaching)
            {
                return;
            }

            PolicyLock policyLock = null;

            try
            {
                if (Locking == LockSetting.NoLocking)
                {
                    // A single lock request covers every phase in _phases for both passes below.
                    policyLock = new PolicyLock(_phases.ToArray());
                }

                // The machine pass rereads every cached name except User-phase ones, and the
                // second pass rereads all cached names, so with both phases present Machine and
                // Session values are read twice.
                if (_phases.Contains(Phase.Machine))
                {
                    RereadSettings(true);
                }
                if (_phases.Contains(Phase.User))
                {
                    RereadSettings(false);
                }

                // Raised once after both passes so subscribers get one combined list; it does
                // nothing if no value changed.
                OnSettingsChanged();
            }
            finally
            {
                // The lock is released even when a reread throws.
                if (policyLock != null)
                {
                    policyLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Subscriptions go straight to ActualSettings, which raises with this object as sender;
        /// only event-emitting Set calls reach subscribers, so preloads and first-read cache fills
        /// stay silent.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { ActualSettings.PropertyChanged += value; }
            remove { ActualSettings.PropertyChanged -= value; }
        }

        /// <summary>
        /// Raised by OnSettingsChanged with the names gathered since the last report.
        /// </summary>
        public event EventHandler<PropertyChangeCompletedEventArgs> PropertyChangeCompleted;

        /// <summary>
        /// ReadDefaults reflects over the most-derived type, so derived properties are registered
        /// before any derived constructor body runs; Locking and Caching stay unresolved until
        /// Init.
        /// </summary>
        protected PolicySettingsBase()
        {
            ActualSettings = new PropertyBag(this);
            DefaultSettings = new PropertyBag(this);
            ReadDefaults();
        }

        /// <summary>
        /// Call only after ExplicitSession or ExplicitSessionKey, Locking and Caching hold their
        /// final values, because every decision here reads them.
        /// </summary>
        protected void Init()
        {
            // True only when there is no explicit session and at least one attribute's BasePath
            // starts with Software\Policies; an attribute left at the default BasePath qualifies.
            var hasGpoSettings = !ExplicitSession.HasValue &&
                _attributes.Values.Any(a => a.BasePath.StartsWith(@"Software\Policies", StringComparison.OrdinalIgnoreCase));

            if (Locking == LockSetting.Unknown)
            {
                // Example: no explicit session with default BasePaths gives NoLocking and
                // UpdateSettings; an explicit session gives OneAtATime and NoCaching.
                Locking = hasGpoSettings ? LockSetting.NoLocking : LockSetting.OneAtATime;
            }

            if (Caching == CacheSetting.Unknown)
            {
                Caching = hasGpoSettings && !ExplicitSession.HasValue ?
                    CacheSetting.UpdateSettings :
                    CacheSetting.NoCaching;
            }

            // Returns early unless Caching is PreloadSettings, but its finally still calls
            // ListenForUpdates, so an UpdateSettings object also starts the listener here.
            PreloadSettings();

            if (Caching == CacheSetting.UpdateSettings)
            {
                // Attached after preloading, so the preload records nothing; by now
                // PreloadSettings has switched Caching to UpdateSettings, so preloaded objects get
                // this handler as well.
                PropertyChanged += (sender, args) => _changedProperties.Add(args.PropertyName);
            }
        }

        /// <summary>
        /// Same as FindSettingWithResult with the PolicyResult dropped, session check included.
        /// </summary>
        protected T FindSetting<T>(string name)
        {
            PolicyResult policyResult;
            return FindSettingWithResult<T>(name, out policyResult);
        }

        /// <summary>
        /// Performs the lookup without the session validity check that FindSettingWithResult adds.
        /// </summary>
        protected T FindSettingWithResultTemp<T>(string name, out PolicyResult policyResult)
        {
            // A cache hit needs UpdateSettings mode and a name that was already preloaded or read
            // once.
            if (Caching == CacheSetting.UpdateSettings && ActualSettings.ContainsKey(name))
            {
                policyResult = PolicyResult.Cache;
                return ActualSettings.Get<T>(name);
            }

            // Outside the try, so an unknown name throws KeyNotFoundException even when the
            // attribute suppresses errors.
            var attr = _attributes[name];
            PolicyLock policyLock = null;

            try
            {
                // Inside the try, so a failure to take the lock is handled like a read failure.
                if (Locking == LockSetting.NoLocking)
                    policyLock = new PolicyLock(attr.Phase);

                var actual = ReadFromRegistry<T>(name, attr, out policyResult);
                // Stored with events off because a first read is not a change.
                if (Caching == CacheSetting.UpdateSettings)
                    ActualSettings.Set(name, actual, false);

                return actual;
            }
            catch (Exception ex)
            {
                Tracer.Accessors.Error("GroupPolicy.Accessors: Error reading: {0} {1}", name, ex.ToString());
                // SuppressErrors defaults to true in the attribute constructor, so by default a
                // failure returns the stored default with PolicyResult.Default.
                if (!attr.SuppressErrors)
                    throw;

                policyResult = PolicyResult.Default;
                return DefaultSettings.Get<T>(name);
            }
            finally
            {
                if (policyLock != null)
                    policyLock.Dispose();
            }
        }

        public T FindSettingWithResult<T>(string name, out PolicyResult policyResult)
        {
            T result = FindSettingWithResultTemp<T>(name, out policyResult);

            // Verify that the current session value is still valid
            if (Guid.Empty != ExplicitSessionKey)
            {
                if (ExplicitSession.HasValue)
                {
                    // Each call rereads the key stored for the session id; if it no longer equals
                    // ExplicitSessionKey, the value just read is discarded and
                    // InvalidOperationException is thrown, and an unopenable Connection key throws
                    // ArgumentException.
                    if (ReadSessionKeyFromSessionId(ExplicitSession.Value) != ExplicitSessionKey)
                    {
                        throw new InvalidOperationException("The Session is no longer valid");
                    }
                }
            }

            return result;
        }

        #region Properties

        /// <summary>
        /// One entry per registered property, written by ReadDefaults; PreloadSettings walks its
        /// keys.
        /// </summary>
        protected PropertyBag DefaultSettings { get; set; }
        /// <summary>
        /// In UpdateSettings mode a name enters on preload or first read, and rereads refresh only
        /// names already present.
        /// </summary>
        protected PropertyBag ActualSettings { get; set; }

        #endregion

        /// <summary>
        /// Registers only public instance properties that have exactly one PolicySettingAttribute.
        /// </summary>
        private void ReadDefaults()
        {
            foreach (var prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
            {
                var attr = FindAttribute(prop);
                if (attr == null)
                {
                    continue;
                }

                _attributes[prop.Name] = attr;
                _phases.Add(attr.Phase);
                // Bool defaults are stored as 1 or 0, so the cast throws if a bool property's
                // Default is null or not a bool.
                if (prop.PropertyType != typeof(bool))
                    DefaultSettings.Set(prop.Name, attr.Default);
                else
                    DefaultSettings.Set(prop.Name, (bool)attr.Default ? 1 : 0);
            }
        }

        private static PolicySettingAttribute FindAttribute(PropertyInfo prop)
        {
            var attrs = prop.GetCustomAttributes(typeof(PolicySettingAttribute), false);
            // Zero or several attributes both give null, so such properties are ignored.
            return attrs.Length != 1 ? null : (PolicySettingAttribute)attrs[0];
        }

        /// <summary>
        /// Loads every registered name into ActualSettings without events, then switches to
        /// UpdateSettings so later lookups hit the cache.
        /// </summary>
        private void PreloadSettings()
        {
            PolicyLock policyLock = null;

            try
            {
                if (Caching != CacheSetting.PreloadSettings)
                {
                    return;
                }

                if (Locking == LockSetting.NoLocking)
                {
                    policyLock = new PolicyLock(_phases.ToArray());
                }

                foreach (var name in DefaultSettings.Keys)
                {
                    var attr = _attributes[(string)name];
                    PolicyResult policyResult;
                    ActualSettings.Set((string)name, ReadFromRegistry<object>((string)name, attr, out policyResult), false);
                }

                // Reached only if every read succeeded; when one throws, Caching stays
                // PreloadSettings, the finally starts no listener, and the exception leaves Init.
                Caching = CacheSetting.UpdateSettings;
            }
            finally
            {
                // Nested so the lock is disposed even if starting the listener throws.
                try
                {
                    ListenForUpdates();
                }
                finally
                {
                    if (policyLock != null)
                    {
                        policyLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a session GUID to the session id stored under CtxSessionKey.
        /// </summary>
        private static int ConvertToSessionId(Guid sessionKey)
        {
            if (Guid.Empty == sessionKey)
                throw new ArgumentNullException("sessionKey");

            var hive = new PalRegistry().LocalMachine;
            if (hive == null)
            {
                throw new ArgumentException("Registry.LocalMachine is NULL");
            }

            var ok = hive.OpenSubkey(CtxSessionKey);

            if (ok == null)
            {
                throw new ArgumentException("Could not open key Software\\Obrotro\\Ica\\Session\\CtxSessions", "CtxSessionKey");
            }

            // Value names use the GUID in braced, upper-case hyphenated form.
            var key = "{" + sessionKey.ToString().ToUpper() + "}";
            // The cast needs the stored value to be a boxed Int32.
            Int32 result = (Int32)ok.GetValue(key);

            ok.Close();
            return result;
        }

        /// <summary>
        /// Reverse lookup. For example, id 3 reads CtxSessionKey under
        /// Software\Obrotro\Ica\Session\3\Connection\. Guid.Parse throws if the value is missing
        /// or is not a GUID.
        /// </summary>
        private static Guid ReadSessionKeyFromSessionId(Int32 sessionId)
        {
            // Invariant culture keeps the id as plain digits whatever the thread culture.
            var sessionPath = CtxSessionParam + sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\\Connection\\";
            var hive = new PalRegistry().LocalMachine;
            var ok = hive.OpenSubkey(sessionPath);
            if (ok == null)
            {
                throw new ArgumentException("Could not open key Software\\Obrotro\\Ica\\Session\\", "sessionId");
            }

            var retval = ok.GetValue("CtxSessionKey") as String;
            ok.Close();
            return Guid.Parse(retval);
        }

        /// <summary>
        /// When machine is true, User-phase names are skipped and Machine and Session names are
        /// reread.
        /// </summary>
        private void RereadSettings(bool machine)
        {
            // Keys are copied first because Set writes to the same collection being iterated.
            var names = new string[ActualSettings.Keys.Count];
            ActualSettings.Keys.CopyTo(names, 0);
            foreach (var name in names)
            {
                var attr = _attributes[name];
                if (machine && attr.Phase == Phase.User)
                {
                    continue; // Skip user settings
                }
                PolicyResult policyResult;
                // Uses the event-raising Set, so changed values reach _changedProperties once Init
                // has attached its handler.
                ActualSettings.Set(name, ReadFromRegistry<object>(name, attr, out policyResult));
            }
        }

        private T ReadFromRegistry<T>(string name, PolicySettingAttribute attr, out PolicyResult policyResult)
        {
            // The stored default is the fallback the attribute returns when the key cannot be
            // opened.
            return attr.ReadFromRegistry(DefaultSettings.Get<T>(name), SettingSessionId, out policyResult);
        }

        /// <summary>
        /// Static and shared by all instances, because a process's session id does not change and
        /// only needs fetching once.
        /// </summary>
        private static int? _currentSessionId;
        private int SettingSessionId
        {
            get
            {
                // An explicit session always takes precedence over the process session.
                if (ExplicitSession.HasValue)
                    return ExplicitSession.Value;

                // Avoid making unnecessary system calls - we can't change session
                if (!_currentSessionId.HasValue)
                    _currentSessionId = Process.GetCurrentProcess().SessionId;
                return _currentSessionId.Value;
            }
        }

        /// <summary>
        /// Starts the listener thread only in UpdateSettings mode.
        /// </summary>
        private void ListenForUpdates()
        {
            if (Caching != CacheSetting.UpdateSettings)
                return;

            _updateThread = new Thread(() =>
            {
                RegistryHandle user = null;
                RegistryHandle machine = null;
                var handles = new List<EventWaitHandle>(2);

                // Auto-reset, so one Set releases one wait; it is created here, before
                // WaitUntilEventsKeyExists uses it.
                _exitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

                if (_phases.Contains(Phase.Machine))
                {
                    // Machine is added first, so its event sits at index 0 whenever it exists; the
                    // loop relies on this order.
                    machine = WaitUntilEventsKeyExists(Phase.Machine);
                    if (machine != null)
                        handles.Add(CreateNotificationEvent(machine));
                }
                if (_phases.Contains(Phase.User))
                {
                    user = WaitUntilEventsKeyExists(Phase.User);
                    if (user != null)
                        handles.Add(CreateNotificationEvent(user));
                }

                // With nothing to watch, the thread ends without entering the wait loop.
                if (handles.Count == 0)
                {
                    Tracer.Accessors.Info("GroupPolicy.Accessors: Nothing to monitor, shutting down update thread");
                    return;
                }

                // The exit event goes last so it never shifts the machine and user indexes.
                handles.Add(_exitHandle);

                try
                {
                    while (!_disposed)
                    {
                        // WaitAny returns the lowest signalled index, so a machine change is
                        // handled before a user change when both fire.
                        var triggeredIndex = WaitHandle.WaitAny(handles.ToArray());
                        if (handles[triggeredIndex] == _exitHandle)
                        {
                            break;
                        }

                        PolicyLock policyLock = null;
                        try
                        {
                            // Example: with both phases, handles are [machine, user, exit] and
                            // index 0 means machine; with only User, handles are [user, exit] and
                            // machine is null, so index 0 means user.
                            var isMachineHandle = machine != null && triggeredIndex == 0;

                            if (Locking == LockSetting.NoLocking)
                            {
                                // Only the phase that changed is locked for this pass.
                                policyLock = new PolicyLock(isMachineHandle ? Phase.Machine : Phase.User);
                            }

                            RereadSettings(isMachineHandle);
                            OnSettingsChanged();

                            var hKey = isMachineHandle ? machine : user;
                            if (hKey == null)
                                break;

                            // NOTE: If machine is true, we would expect to only get updates
                            // when someone edits Phase.Machine, so we wouldn't notice the
                            // destruction of the session key.
                            if (hKey.IsInvalid || hKey.IsClosed)
                            {
                                // A closed or invalid key is replaced by waiting for its Events
                                // key again; null from that wait ends the loop.
                                hKey = isMachineHandle ?
                                    (machine = WaitUntilEventsKeyExists(Phase.Machine)) :
                                    (user = WaitUntilEventsKeyExists(Phase.User));
                            }

                            if (hKey == null)
                                break;

                            ReleaseNotificationEvent(handles[triggeredIndex]);
                            // The spent event is closed and a fresh one takes the same index, so
                            // later index checks still map to the same phase.
                            handles[triggeredIndex] = CreateNotificationEvent(hKey);
                        }
                        finally
                        {
                            if (policyLock != null)
                                policyLock.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops listening; values already in ActualSettings stay cached
                    // but are no longer refreshed.
                    Tracer.Accessors.Error("GroupPolicy.Accessors: Failure on update thread, no longer listening for policy changes, {0}", ex.ToString());
                }

                // The exit event is taken out so it is closed once here and not again by the
                // release loop.
                handles.Remove(_exitHandle);
                _exitHandle.Close();

                foreach (var handle in handles)
                {
                    ReleaseNotificationEvent(handle);
                }

                if (user != null)
                {
                    user.Dispose();
                }

                if (machine != null)
                {
                    machine.Dispose();
                }
            });

            _updateThread.Name = "Policy Update Listener";
            // Background so a running listener does not keep the process alive; Dispose(true)
            // still joins it.
            _updateThread.IsBackground = true;
            _updateThread.Start();
        }

        /// <summary>
        /// Polls every 30 seconds until the exit event is set or the object is disposed. The user
        /// path includes the session id; for example, session 2 gives
        /// Software\Policies\Obrotro\2\Events.
        /// </summary>
        private RegistryHandle WaitUntilEventsKeyExists(Phase phase)
        {
            var eventsPath = phase == Phase.Machine ?
                @"Software\Policies\Obrotro\Events" :
                @"Software\Policies\Obrotro\" + SettingSessionId.ToString() + @"\Events";

            // Uses _exitHandle, so this must run on the listener thread after that event has been
            // created.
            while (!_disposed)
            {
                if (_exitHandle.WaitOne(TimeSpan.FromSeconds(30.0)))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an unsignalled auto-reset event; each replacement after a notification starts
        /// unsignalled again.
        /// </summary>
        private static EventWaitHandle CreateNotificationEvent(RegistryHandle hKey)
        {
            var eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            return eventHandle;
        }

        private static void ReleaseNotificationEvent(EventWaitHandle handle)
        {
            handle.Close();
        }

        /// <summary>
        /// Subscribers get a copy, so clearing the list afterwards does not change what they
        /// received.
        /// </summary>
        private void OnSettingsChanged()
        {
            if (_changedProperties.Count == 0)
                return;

            if (PropertyChangeCompleted != null)
                PropertyChangeCompleted(this, new PropertyChangeCompletedEventArgs { PropertiesChanged = new List<string>(_changedProperties) });
            _changedProperties.Clear();
        }

        /// <summary>
        /// Set before the exit event is signalled so the listener loops see it when they wake.
        /// </summary>
        private bool _disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Marked first, so repeated Dispose calls return at once.
            _disposed = true;

            // The finalizer path skips the event and the thread.
            if (disposing)
            {
                if (_exitHandle != null)
                    _exitHandle.Set();
                // Blocks until the listener leaves its loop and finishes releasing its handles.
                if (_updateThread != null)
                    _updateThread.Join();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PolicySettingsBase()
        {
            Dispose(false);
        }

        internal partial class PolicyLock : IDisposable
        {
            #region Constructors

            /// <summary>
            /// Accepts any mix of phases; User is handled before Machine whatever the argument
            /// order, and a request for Session alone touches no handle.
            /// </summary>
            public PolicyLock(params Phase[] phases)
            {
                Tracer.Accessors.Entry(Accessibility.Public, "PolicySettingsBase", "PolicyLock");

                _userHandle = IntPtr.Zero;
                _machineHandle = IntPtr.Zero;

                if (phases.Any(p => p == Phase.User))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, acquring lock");

                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, got lock");
                    if (_userHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                    }
                }

                if (phases.Any(p => p == Phase.Machine))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, acquring lock");

                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, got lock");
                    if (_machineHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                    }
                }

                Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingsBase", "PolicyLock");
            }

            /// <summary>
            /// A zero value means no handle; the constructor throws COMException with the last
            /// Win32 error in that case.
            /// </summary>
            private readonly IntPtr _userHandle;
            private readonly IntPtr _machineHandle;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~PolicyLock()
            {
                Dispose(false);
            }

            #endregion
        }

        /// <summary>
        /// Describes where one property's value lives: Phase picks the path layout, BasePath and
        /// Path form the key, and Value names the registry value.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        protected internal sealed class PolicySettingAttribute : Attribute
        {
            private string _path;
            private string _value;
            private string _basePath = @"Software\Policies\Obrotro\";

            /// <summary>
            /// Read once per process and used by the parameterless FullPath.
            /// </summary>
            private static readonly int _currentSessionId = Process.GetCurrentProcess().SessionId;

            public PolicySettingAttribute()
            {
                // Errors are suppressed unless a property sets SuppressErrors = false.
                SuppressErrors = true;
            }

            public Phase Phase { get; set; }

            public string Path
            {
                get { return _path; }
                set
                {
                    // Null becomes empty, so the value is read from the phase key itself, for
                    // example BasePath alone for Machine.
                    if (value == null)
                        value = string.Empty;
                    if (value.Length > 255)
                        throw new ArgumentException("Maximum length for a registry key is 255 characters");
                    _path = value;
                }
            }

            public string Value
            {
                get { return _value; }
                set
                {
                    // Empty names are rejected, so the key's unnamed default value cannot be
                    // addressed.
                    if (string.IsNullOrEmpty(value))
                        throw new ArgumentNullException("value");
                    if (value.Length > 16383)
                        throw new ArgumentException("Maximum length for a registry value is 16k characters");
                    _value = value;
                }
            }

            public bool SuppressErrors { get; set; }
            public bool SuppressLocalDefault { get; set; }

            /// <summary>
            /// Boxed default; for bool properties it must be a bool, which ReadDefaults stores as 1
            /// or 0.
            /// </summary>
            public Object Default { get; set; }

            public string BasePath
            {
                get { return _basePath; }
                set
                {
                    _basePath = value;
                    // Example: Software\Policies\X becomes Software\Policies\X\, so FullPath can
                    // append without adding a separator.
                    if (!_basePath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase))
                        _basePath += @"\";
                }
            }

            /// <summary>
            /// Always reads from LocalMachine; the phase changes only the path.
            /// </summary>
            internal T ReadFromRegistry<T>(T defaultValue, Int32 sessionId, out PolicyResult policyResult)
            {
                Tracer.Accessors.Entry(Accessibility.Public, "PolicySettingAttribute", "ReadFromRegistry");
                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: defaultValue = {0}, SessionID= {1}", defaultValue?.ToString(), sessionId);

                // Set once before the read; the missing-key path returns the default without
                // changing it.
                policyResult = PolicyResult.EnabledGpo;

                var fullpath = FullPath(sessionId);

                var hive = new PalRegistry().LocalMachine;
                var ok = hive.OpenSubkey(fullpath);

                if (ok != null)
                {
                    // No conversion happens: the cast fails unless the returned object is a T.
                    var local_default = (T)ok.GetValue(Value);
                    ok.Close();
                    return local_default;
                }
                else
                {
                    Tracer.Accessors.Error("PolicySettingAttribute::ReadFromRegistry: Failed to open registry key {0}", fullpath);
                    return defaultValue;
                }
            }

            internal string FullPath()
            {
                // Uses the process session, not any explicit session of the settings object.
                return FullPath(_currentSessionId);
            }

            /// <summary>
            /// With the default BasePath, Path "Audio" and session 3: Machine gives
            /// Software\Policies\Obrotro\Audio, Session gives
            /// Software\Policies\Obrotro\3\Connection\Audio, and User gives
            /// Software\Policies\Obrotro\3\User\Audio. Phase.None throws.
            /// </summary>
            internal string FullPath(int sessionId)
            {
                switch (Phase)
                {
                    case Phase.Machine:
                        return BasePath + Path;
                    case Phase.Session:
                        return BasePath + sessionId.ToString() + @"\Connection\" + Path;
                    case Phase.User:
                        return BasePath + sessionId.ToString() + @"\User\" + Path;
                    default:
                        throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Appends Path to a fixed defaults key, regardless of Phase and BasePath.
            /// </summary>
            internal string LocalDefaultPath
            {
                get { return @"Software\Obrotro\GroupPolicy\Defaults\" + Path; }
            }

            /// <summary>
            /// Decodes raw registry bytes by value kind; unknown kinds return the bytes unchanged.
            /// </summary>
            private static Object Convert(RegistryValueKind type, byte[] data)
            {
                switch (type)
                {
                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.String:
                        // Decoded as UTF-16, then trailing NUL characters are trimmed.
                        return Encoding.Unicode.GetString(data).TrimEnd('\0'); // Trim off null term
                    case RegistryValueKind.DWord:
                        // Only the first four bytes are read; shorter data throws.
                        return BitConverter.ToInt32(data, 0);
                    case RegistryValueKind.QWord:
                        return BitConverter.ToInt64(data, 0);
                    case RegistryValueKind.MultiString:
                        // Example: "a\0b\0\0" is 10 bytes, dropping the last 4 leaves "a\0b",
                        // which splits into ["a", "b"]; data under four bytes throws.
                        var s = Encoding.Unicode.GetString(data, 0, data.Length - 4);    // Trim off double null term
                        return s.Split('\0');
                    default:
                        return data;
                }
            }

            private static void CheckResult(int result)
            {
                // Code 5 becomes UnauthorizedAccessException; any other code returns without
                // throwing.
                if (result == 5 /*ERROR_ACCESS_DENIED*/)
                    throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// FullPath accepts only Machine, Session and User; None makes it throw
        /// InvalidOperationException.
        /// </summary>
        protected internal enum Phase
        {
            None = 0,
            Machine = 1,
            Session = 2,
            User = 3,
        }
    }
}
