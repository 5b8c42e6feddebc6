/*
 * Registers the agent with a controller and tracks that registration for the rest of the agent. A
 * background thread runs the registration loop: it takes the controller list from GetControllers
 * and tries each entry through RegisterWithDdc. On acceptance, Accept records the reply, starts a
 * heartbeat and reports RegisteredSoft. Deregister undoes all of this and reports NotRegistered.
 * Re-register requests, heartbeat failures, resume and stop all wake the thread through
 * m_WakeEvent. The thread and callers share one lock (m_Lock) that guards the connection,
 * heartbeat, registration id, controller groups, capabilities and subscribers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Registers this machine with a controller and keeps the registration state. A background
    /// thread walks the list of controllers until one accepts the Register request, then starts the
    /// heartbeat on that connection. A heartbeat failure or a re-register request drops the
    /// registration and the thread registers again, with a growing delay between failed passes.
    /// Register success makes the agent soft registered; the controller's first query moves it to
    /// hard registered (TransitionToHardRegistered).
    /// </summary>
    public sealed class RegistrationManager : IRegistrationManager
    {
        /// <summary>
        /// Registrar address used when no RegistrarEndpointPattern is configured. {0} is the
        /// controller name, {1} the registrar port.
        /// </summary>
        private const string DefaultRegistrarEndpointPattern = "http://{0}:{1}/Obrotro/FenvavelController/IRegistrar";
        private const string RegistrarContract = "IRegistrar";
        private const string PersistedControllersFileName = "ListOfDDCs.json";
        /// <summary>
        /// Used when the controller does not send a heartbeat period.
        /// </summary>
        private const int DefaultHeartbeatPeriodMillis = 300000;
        /// <summary>
        /// Lower bound for the first retry delay, so a configured startup delay of zero or less
        /// still waits one second.
        /// </summary>
        private const int MinimumRetryDelaySeconds = 1;

        private readonly IInformationManager m_InformationManager;
        private readonly Func<IAgentHeartBeat> m_HeartBeatFactory;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Wakes the registration thread. Because it is an AutoResetEvent, a Set that arrives while
        /// the thread is busy stays signalled, so the next WaitOne returns at once and the request
        /// is not lost.
        /// </summary>
        private readonly AutoResetEvent m_WakeEvent = new AutoResetEvent(false);
        private readonly List<string> m_WorkerCapabilities = new List<string>();
        /// <summary>
        /// Multicast delegate of subscribers; it is changed and read only under m_Lock.
        /// </summary>
        private RegistrationNotification m_Subscribers;

        private Thread m_RegistrationThread;
        private volatile bool m_StopRequested;
        private volatile bool m_Suspended;
        /// <summary>
        /// Forces one registration pass even when a registration is active. The thread clears it
        /// before the pass, so a request arriving during a pass triggers another pass.
        /// </summary>
        private volatile bool m_ReRegisterRequested;
        private bool m_Disposed;

        private ControllerConnection<IRegistrar> m_Connection;
        private IAgentHeartBeat m_HeartBeat;
        private IList<ServiceReference> m_BrokerServices;
        /// <summary>
        /// Controller groups from PersistListOfDDCsListOfSids or the file read at construction;
        /// null when neither has supplied any.
        /// </summary>
        private IList<IList<string>> m_PersistedControllerGroups;
        /// <summary>
        /// Starts at 0 and is incremented by each accepted registration, so the first acceptance
        /// gets id 1. While it is still 0, BuildRegisterRequest uses the Startup reason.
        /// </summary>
        private int m_RegistrationId;
        /// <summary>
        /// Current back-off in seconds. 0 means the next failure starts again from the startup
        /// delay (see NextRetryDelay).
        /// </summary>
        private int m_RetryDelaySeconds;
        private DateTime? m_FirstRegistrationAttemptTime;

        public RegistrationManager(IInformationManager informationManager)
            : this(informationManager, () => new AgentHeartBeat(informationManager))
        {
        }

        /// <summary>
        /// heartBeatFactory makes the heartbeat started on each successful registration.
        /// </summary>
        public RegistrationManager(IInformationManager informationManager, Func<IAgentHeartBeat> heartBeatFactory)
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.RegistrationManager");
            if (informationManager == null) throw new ArgumentNullException("informationManager");
            if (heartBeatFactory == null) throw new ArgumentNullException("heartBeatFactory");
            m_InformationManager = informationManager;
            m_HeartBeatFactory = heartBeatFactory;
            RegisteredMode = RegisteredModeValue.NotRegistered;
            CbpVersion = CbpVersion.UnInitialized;
            StackSessionMode = SessionBrokeringMode.UnInitialized;
            // Reads the saved controller list once, at construction. A missing or unreadable file
            // leaves this null, and GetControllers then falls back to the configured sources.
            m_PersistedControllerGroups = ReadPersistedControllers();
            Log.BrokerAgent.TraceExit("RegistrationManager.RegistrationManager");
        }

        #region IRegistrationManager properties

        public bool IsRegistered
        {
            // A soft registration does not count; only after TransitionToHardRegistered does this
            // return true.
            get { return RegisteredMode == RegisteredModeValue.Hard; }
        }

        public Guid SiteGuid { get; private set; }

        public CbpVersion CbpVersion { get; private set; }

        public SessionBrokeringMode StackSessionMode { get; private set; }

        public string RegisteredDdcFqdn { get; private set; }

        public RegisteredModeValue RegisteredMode { get; private set; }

        public bool LhcActive { get; private set; }

        /// <summary>
        /// The controller asks for logon-complete notifications from CBP v1.5 on.
        /// </summary>
        public bool UserNotifyLogonComplete
        {
            // Requires both a hard registration and a controller that negotiated CBPv1_5 in
            // Accept.
            get { return IsRegistered && CbpVersion == CbpVersion.CBPv1_5; }
        }

        /// <summary>
        /// The capabilities the controller sent with its Register reply; null before the first
        /// registration.
        /// </summary>
        public IList<string> ControllerCapabilities { get; private set; }

        /// <summary>
        /// True once a connection was validated by a caller of the agent (see VdaIsTainted).
        /// </summary>
        public bool IsTainted { get; private set; }

        #endregion

        #region Start, stop, suspend, resume

        public void StartRegistrationManager()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.StartRegistrationManager");
            lock (m_Lock)
            {
                // Starting again while a thread already runs does nothing, so at most one
                // registration thread exists.
                if (m_RegistrationThread == null)
                {
                    // Flags and back-off are reset so that a manager restarted after
                    // StopRegistrationManager registers at once.
                    m_StopRequested = false;
                    m_Suspended = false;
                    m_RetryDelaySeconds = 0;
                    // As a background thread it does not keep the process alive if
                    // StopRegistrationManager is never called.
                    m_RegistrationThread = new Thread(RegistrationThread) { Name = "Registration Manager Thread", IsBackground = true };
                    m_RegistrationThread.Start();
                }
            }
            Log.BrokerAgent.TraceExit("RegistrationManager.StartRegistrationManager");
        }

        public void StopRegistrationManager()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.StopRegistrationManager");
            Thread thread;
            lock (m_Lock)
            {
                // Clearing the field under the lock lets StartRegistrationManager create a fresh
                // thread later.
                thread = m_RegistrationThread;
                m_RegistrationThread = null;
                m_StopRequested = true;
            }
            // Wakes the thread from an infinite or back-off wait so it sees m_StopRequested and
            // leaves its loop.
            m_WakeEvent.Set();
            // Skipping Join on the registration thread itself avoids the thread waiting for its
            // own end.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            // Runs after Join, so no registration pass can set up a new connection after this
            // Deregister.
            Deregister(DeregisterReason.Shutdown);
            Log.BrokerAgent.TraceExit("RegistrationManager.StopRegistrationManager");
        }

        public void SuspendRegistration()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.SuspendRegistration");
            // Set before Deregister so the thread, if it wakes, does not start a new pass;
            // RegisterWithAnyDdc also stops between controllers when it sees this flag.
            m_Suspended = true;
            Deregister(DeregisterReason.Suspending);
            Log.BrokerAgent.TraceExit("RegistrationManager.SuspendRegistration");
        }

        public void ResumeRegistration()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.ResumeRegistration");
            m_Suspended = false;
            // A resumed agent tries at once and, if it fails, restarts the back-off from the
            // startup delay.
            m_RetryDelaySeconds = 0;
            m_WakeEvent.Set();
            Log.BrokerAgent.TraceExit("RegistrationManager.ResumeRegistration");
        }

        #endregion

        #region Re-registration and controller list

        /// <summary>
        /// A request that names an earlier registration (an id other than the current one, 0 or
        /// Int32.MaxValue) is stale and ignored.
        /// </summary>
        public void ReRegisterWithAnyDdc(string reRegisterReason, bool doFullDeregister, int registrationId)
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.ReRegisterWithAnyDdc: reason '{0}', full deregister {1}, registration id {2}", reRegisterReason, doFullDeregister, registrationId);
            lock (m_Lock)
            {
                // 0 and Int32.MaxValue bypass the check; OnHeartbeatFailure uses Int32.MaxValue.
                // Example: with current id 3, a request naming 2 is dropped, while one naming 3 or
                // 0 proceeds.
                if (registrationId != Int32.MaxValue && registrationId != 0 && registrationId != m_RegistrationId)
                {
                    Log.BrokerAgent.TraceInformation("RegistrationManager.ReRegisterWithAnyDdc: registration id {0} is not the current one ({1}), ignored", registrationId, m_RegistrationId);
                    return;
                }
            }

            // Without a full deregister the current registration stays until the thread's next
            // pass, where RegisterWithAnyDdc drops it just before trying the controllers.
            if (doFullDeregister)
            {
                Deregister(DeregisterReason.Shutdown);
            }
            m_ReRegisterRequested = true;
            // The pass runs without the back-off wait.
            m_RetryDelaySeconds = 0;
            m_WakeEvent.Set();
            Log.BrokerAgent.TraceExit("RegistrationManager.ReRegisterWithAnyDdc");
        }

        /// <summary>
        /// The list is kept for the next registration passes and written under the persistent data
        /// location, so it survives a restart. It is used only while auto update of controllers is
        /// on.
        /// </summary>
        public void PersistListOfDDCsListOfSids(IList<IList<string>> listOfDDCs, IList<string> listIfSids)
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.PersistListOfDDCsListOfSids");
            // A null controller list is ignored, leaving the current in-memory and saved lists as
            // they are.
            if (listOfDDCs == null)
            {
                return;
            }
            // A null SID list is stored as an empty list.
            var data = new ListOfDDcsListIfSids(listOfDDCs, listIfSids ?? new List<string>(), m_InformationManager.HardCodedControllers, FarmDiscoveryMethod.AutoListOfDDCs);
            lock (m_Lock)
            {
                // The in-memory list changes before the file is written, so a failed write still
                // affects later passes in this process.
                m_PersistedControllerGroups = data.GroupsOfDDCs.Select(g => (IList<string>)g).ToList();
            }
            try
            {
                string location = m_InformationManager.PersistentDataLocation;
                if (!string.IsNullOrEmpty(location))
                {
                    // Creates the folder if it is missing; an empty location skips saving but
                    // keeps the in-memory list.
                    Directory.CreateDirectory(location);
                    File.WriteAllText(Path.Combine(location, PersistedControllersFileName), Newtonsoft.Json.JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception ex)
            {
                // Write errors are only logged and the caller is not told.
                Log.BrokerAgent.TraceError("RegistrationManager.PersistListOfDDCsListOfSids: could not save the list, {0}", ex);
            }
            Log.BrokerAgent.TraceExit("RegistrationManager.PersistListOfDDCsListOfSids");
        }

        private IList<IList<string>> ReadPersistedControllers()
        {
            try
            {
                string location = m_InformationManager.PersistentDataLocation;
                string file = string.IsNullOrEmpty(location) ? null : Path.Combine(location, PersistedControllersFileName);
                if (file != null && File.Exists(file))
                {
                    // Same serialized form that PersistListOfDDCsListOfSids writes.
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<ListOfDDcsListIfSids>(File.ReadAllText(file));
                    data.UpdateLists();
                    return data.GroupsOfDDCs.Select(g => (IList<string>)g).ToList();
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("RegistrationManager.ReadPersistedControllers: {0}", ex);
            }
            // Reached for no location, no file or any read or parse error.
            return null;
        }

        /// <summary>
        /// Auto-updated list first (when allowed), then the configured ListOfDDCs, then the
        /// personality INI file.
        /// </summary>
        private IList<string> GetControllers(out FarmDiscoveryMethod discoveryMethod)
        {
            lock (m_Lock)
            {
                // The saved groups are used only when auto update is enabled and the registry does
                // not override it; otherwise the next sources are tried.
                if (m_PersistedControllerGroups != null && m_InformationManager.EnableAutoUpdateOfControllers && !m_InformationManager.RegistryOverridesAutoUpdate)
                {
                    // Groups are flattened in order and blank entries removed; if nothing remains,
                    // the next source is tried.
                    var list = m_PersistedControllerGroups.SelectMany(g => g).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                    if (list.Count > 0)
                    {
                        discoveryMethod = FarmDiscoveryMethod.AutoListOfDDCs;
                        return list;
                    }
                }
            }

            string hardCoded = m_InformationManager.HardCodedControllers;
            if (!string.IsNullOrWhiteSpace(hardCoded))
            {
                discoveryMethod = FarmDiscoveryMethod.RegistryBasedFarm;
                // Entries may be separated by spaces, commas or semicolons, and empty pieces are
                // dropped. Example: "ddcA, ddcB;ddcC" gives three controllers.
                return hardCoded.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            var iniList = m_InformationManager.ProcessIniFileListOfDDCs;
            if (iniList != null && iniList.Count > 0)
            {
                discoveryMethod = FarmDiscoveryMethod.IniFileListOfDDCs;
                // Returns a copy, so the caller's list does not share the information manager's
                // list.
                return iniList.ToList();
            }

            // An empty list makes RegisterWithAnyDdc fail the pass, and the thread then backs off.
            discoveryMethod = FarmDiscoveryMethod.NoDiscovery;
            return new List<string>();
        }

        #endregion

        #region Notifications

        public void SubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod)
        {
            lock (m_Lock)
            {
                // Adding the same method twice makes it called twice per event.
                m_Subscribers += callersNotifyMethod;
            }
        }

        public void UnsubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod)
        {
            lock (m_Lock)
            {
                m_Subscribers -= callersNotifyMethod;
            }
        }

        /// <summary>
        /// Each subscriber is called on its own; one that throws does not stop the others.
        /// </summary>
        private void Notify(RegistrationEvent registrationEvent)
        {
            RegistrationNotification subscribers;
            IList<ServiceReference> services;
            int registrationId;
            lock (m_Lock)
            {
                // The delegate, services and id are read together under the lock so each
                // subscriber sees a consistent set, and the callbacks then run without m_Lock
                // held.
                subscribers = m_Subscribers;
                services = m_BrokerServices;
                registrationId = m_RegistrationId;
            }
            Log.BrokerAgent.TraceInformation("RegistrationManager.Notify: {0}, CBP {1}, mode {2}, id {3}", registrationEvent, CbpVersion, StackSessionMode, registrationId);
            if (subscribers == null)
            {
                return;
            }
            // GetInvocationList calls each delegate separately, so an exception from one is caught
            // here instead of skipping the rest.
            foreach (RegistrationNotification subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    // CbpVersion and StackSessionMode are read outside the lock and may reflect a
                    // later change than the snapshot.
                    subscriber(registrationEvent, StackSessionMode, CbpVersion, services, registrationId);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("RegistrationManager.Notify: subscriber {0} threw {1}", subscriber.Method.Name, ex);
                }
            }
        }

        #endregion

        #region Heartbeat and state changes

        public void SendImmediateHeartbeat()
        {
            // The field is copied first so a concurrent Deregister that nulls it cannot cause a
            // null dereference here.
            IAgentHeartBeat heartBeat = m_HeartBeat;
            if (RegisteredMode != RegisteredModeValue.NotRegistered && heartBeat != null)
            {
                heartBeat.SendImmediateHeartbeat();
            }
        }

        public void ResetDelayForAnyActiveRegistrations()
        {
            // When the thread is in a back-off wait, this ends the wait and the next failure
            // starts from the startup delay again.
            m_RetryDelaySeconds = 0;
            m_WakeEvent.Set();
        }

        public void VdaIsTainted()
        {
            // Logs only the first time; later calls just keep the flag true.
            if (!IsTainted)
            {
                Log.BrokerAgent.TraceInformation("RegistrationManager.VdaIsTainted: a connection was validated on this machine");
            }
            IsTainted = true;
        }

        /// <summary>
        /// Only a soft registration moves to hard; the move is reported once.
        /// </summary>
        public void TransitionToHardRegistered()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.TransitionToHardRegistered");
            lock (m_Lock)
            {
                // Checked and changed under the lock, so of two concurrent calls only one sees
                // Soft and reports RegisteredHard.
                if (RegisteredMode != RegisteredModeValue.Soft)
                {
                    Log.BrokerAgent.TraceInformation("RegistrationManager.TransitionToHardRegistered: state is {0}, nothing to do", RegisteredMode);
                    return;
                }
                RegisteredMode = RegisteredModeValue.Hard;
            }
            // The VDA state update and notification run outside the lock; CallVdaState logs and
            // ignores failures.
            CallVdaState(() => VdaState.ChangeRegisterVdaStateInfo(RegisteredModeValue.Hard));
            Notify(RegistrationEvent.RegisteredHard);
            Log.BrokerAgent.TraceExit("RegistrationManager.TransitionToHardRegistered");
        }

        public void AddCapabilities(IList<string> capabilities)
        {
            if (capabilities == null)
            {
                return;
            }
            lock (m_Lock)
            {
                foreach (var capability in capabilities)
                {
                    // Null, empty and already present values are skipped; Contains compares
                    // case-sensitively. The new capabilities go into the next Register request,
                    // not the current registration.
                    if (!string.IsNullOrEmpty(capability) && !m_WorkerCapabilities.Contains(capability))
                    {
                        m_WorkerCapabilities.Add(capability);
                    }
                }
            }
        }

        /// <summary>
        /// Runs func on the registrar channel of the current registration.
        /// </summary>
        /// <exception cref="InvalidOperationException">not registered</exception>
        public T WithChannel<T>(Func<IRegistrar, T> func)
        {
            // A local copy keeps the connection used for the check and the call the same even if
            // Deregister clears m_Connection meanwhile.
            ControllerConnection<IRegistrar> connection = m_Connection;
            if (connection == null || !connection.ValidateChannel())
            {
                throw new InvalidOperationException("RegistrationManager.WithChannel: no registrar channel, the agent is not registered");
            }
            return func(connection.Channel);
        }

        private void OnHeartbeatFailure(object sender, EventArgs e)
        {
            Log.BrokerAgent.TraceError("RegistrationManager.OnHeartbeatFailure: heartbeat to {0} failed, registering again", RegisteredDdcFqdn);
            // A full deregister stops the failed heartbeat and tells the controller before the
            // thread registers again; Int32.MaxValue bypasses the stale-id check.
            ReRegisterWithAnyDdc("Heartbeat failure", true, Int32.MaxValue);
        }

        /// <summary>
        /// Drops the current registration: stops the heartbeat, tells the controller (best effort)
        /// and reports NotRegistered. Does nothing when not registered.
        /// </summary>
        private void Deregister(DeregisterReason reason)
        {
            ControllerConnection<IRegistrar> connection;
            IAgentHeartBeat heartBeat;
            lock (m_Lock)
            {
                // Both conditions must hold to skip, so a connection left while already
                // NotRegistered is still cleaned up.
                if (RegisteredMode == RegisteredModeValue.NotRegistered && m_Connection == null)
                {
                    return;
                }
                connection = m_Connection;
                heartBeat = m_HeartBeat;
                // The fields are cleared under the lock, so a concurrent second Deregister finds
                // nothing to do and returns early.
                m_Connection = null;
                m_HeartBeat = null;
                RegisteredMode = RegisteredModeValue.NotRegistered;
            }
            Log.BrokerAgent.TraceInformation("RegistrationManager.Deregister: reason {0}, controller {1}", reason, RegisteredDdcFqdn);

            if (heartBeat != null)
            {
                try
                {
                    // The heartbeat stops before the controller is told, so no heartbeat is sent
                    // on a registration being dropped.
                    heartBeat.StopHeartbeat();
                    heartBeat.Dispose();
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("RegistrationManager.Deregister: stopping the heartbeat threw {0}", ex);
                }
            }

            if (connection != null && connection.Channel != null)
            {
                try
                {
                    // Any failure of the Deregister call is logged, and the connection is cleaned
                    // below in every case.
                    connection.Channel.Deregister(new DeregisterRequest { Id = m_InformationManager.ComputerSID, Reason = reason });
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("RegistrationManager.Deregister: Deregister call failed, {0}", ex);
                }
                connection.Clean();
            }

            // The controller name is cleared only after the log line above has used it.
            RegisteredDdcFqdn = null;
            m_InformationManager.RegisteredDdcFqdn = string.Empty;
            m_InformationManager.RegisteredDdcIp = string.Empty;
            CallVdaState(VdaState.DeRegisterVdaStateInfo);
            Notify(RegistrationEvent.NotRegistered);
        }

        private static void CallVdaState(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("RegistrationManager: VDA state update failed, {0}", ex);
            }
        }

        #endregion

        #region Registration thread

        private void RegistrationThread()
        {
            Log.BrokerAgent.TraceEntry("RegistrationManager.RegistrationThread");
            while (!m_StopRequested)
            {
                // Nothing is attempted while suspended. Otherwise a pass runs when none is active
                // or a re-register was requested.
                bool needsRegistration = !m_Suspended && (m_ReRegisterRequested || RegisteredMode == RegisteredModeValue.NotRegistered);
                // An infinite wait is kept after success, while suspended or when registered; only
                // a Set on m_WakeEvent then resumes the loop.
                TimeSpan wait = Timeout.InfiniteTimeSpan;
                if (needsRegistration)
                {
                    m_ReRegisterRequested = false;
                    if (!m_FirstRegistrationAttemptTime.HasValue)
                    {
                        // Recorded only on the first pass since construction; later passes keep
                        // the first time.
                        m_FirstRegistrationAttemptTime = DateTime.UtcNow;
                    }
                    if (RegisterWithAnyDdc())
                    {
                        m_RetryDelaySeconds = 0;
                    }
                    else if (!m_StopRequested)
                    {
                        Notify(RegistrationEvent.FailedRegistration);
                        // Example with startup delay 5 and maximum 60: successive failures wait 5,
                        // 10, 20, 40, 60, 60 seconds.
                        m_RetryDelaySeconds = NextRetryDelay(m_RetryDelaySeconds);
                        wait = TimeSpan.FromSeconds(m_RetryDelaySeconds);
                        Log.BrokerAgent.TraceInformation("RegistrationManager.RegistrationThread: no controller accepted the registration, next try in {0}s", m_RetryDelaySeconds);
                    }
                }
                if (!m_StopRequested)
                {
                    // Also returns early on any Set, such as a resume, re-register or delay reset,
                    // which then starts the next pass without waiting out the delay.
                    m_WakeEvent.WaitOne(wait);
                }
            }
            Log.BrokerAgent.TraceExit("RegistrationManager.RegistrationThread");
        }

        /// <summary>
        /// The delay doubles from the startup retry delay up to MaxRegistrationRetryPeriodInSeconds.
        /// </summary>
        private int NextRetryDelay(int current)
        {
            // A startup delay below 1 becomes 1, and a maximum below the first delay is raised to
            // it, so the delay never shrinks.
            int first = Math.Max(MinimumRetryDelaySeconds, m_InformationManager.StartupRetryDelayInSeconds);
            int max = Math.Max(first, m_InformationManager.MaxRegistrationRetryPeriodInSeconds);
            if (current <= 0)
            {
                return first;
            }
            // Doubling is done in long so a large delay cannot overflow before the Min caps it.
            return (int)Math.Min((long)current * 2, max);
        }

        /// <summary>
        /// Tries each controller in turn; true when one accepted.
        /// </summary>
        private bool RegisterWithAnyDdc()
        {
            FarmDiscoveryMethod discoveryMethod;
            IList<string> controllers = GetControllers(out discoveryMethod);
            // Checked before any deregister, so with no controllers an existing registration is
            // kept.
            if (controllers.Count == 0)
            {
                Log.BrokerAgent.TraceError("RegistrationManager.RegisterWithAnyDdc: no controllers are configured");
                return false;
            }

            // Any earlier registration is dropped before a new one starts.
            if (RegisteredMode != RegisteredModeValue.NotRegistered)
            {
                Deregister(DeregisterReason.Shutdown);
            }

            foreach (string controller in controllers)
            {
                // Checked before each controller, so a stop or suspend ends the pass without
                // trying the rest.
                if (m_StopRequested || m_Suspended)
                {
                    return false;
                }
                try
                {
                    // Names are trimmed, since the persisted and INI lists are not. The first
                    // controller that accepts ends the pass, so list order sets priority.
                    if (RegisterWithDdc(controller.Trim(), discoveryMethod))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one controller is logged and the next controller is tried.
                    Log.BrokerAgent.TraceError("RegistrationManager.RegisterWithAnyDdc: registering with {0} threw {1}", controller, ex);
                }
            }
            return false;
        }

        private bool RegisterWithDdc(string controller, FarmDiscoveryMethod discoveryMethod)
        {
            var endpoint = new EndpointReference
            {
                Address = string.Format(CultureInfo.InvariantCulture, string.IsNullOrEmpty(m_InformationManager.EndpointPattern) ? DefaultRegistrarEndpointPattern : m_InformationManager.EndpointPattern, controller, m_InformationManager.HardCodedControllerPort),
                Contract = RegistrarContract
            };
            var connection = new ControllerConnection<IRegistrar>(m_InformationManager.ControllerChannelFactory, endpoint, new RegistrarHostEntry(controller), false);
            if (!connection.ValidateChannel())
            {
                Log.BrokerAgent.TraceError("RegistrationManager.RegisterWithDdc: no channel to {0}", controller);
                // A controller without a channel is skipped and the next one is tried by
                // RegisterWithAnyDdc.
                return false;
            }

            Reply reply = connection.Channel.Register(BuildRegisterRequest());
            if (reply == null || !reply.Result)
            {
                // A missing reply and a rejection are treated alike, and the next controller is
                // tried.
                Log.BrokerAgent.TraceError("RegistrationManager.RegisterWithDdc: {0} rejected the registration ({1})", controller, reply == null ? "no reply" : reply.RejectionCode);
                return false;
            }

            Accept(controller, connection, reply, discoveryMethod);
            return true;
        }

        private RegisterRequest BuildRegisterRequest()
        {
            List<string> capabilities;
            lock (m_Lock)
            {
                // Copied under the lock so AddCapabilities on another thread cannot change the
                // list while the request is built.
                capabilities = new List<string>(m_WorkerCapabilities);
            }
            // CBPv1_5 is always offered, added once even if a caller already added it.
            if (!capabilities.Contains(CbpCapability.CBPv1_5.ToString()))
            {
                capabilities.Add(CbpCapability.CBPv1_5.ToString());
            }
            return new RegisterRequest
            {
                Id = m_InformationManager.ComputerSID,
                Reason = m_RegistrationId == 0 ? RegisterReason.Startup : RegisterReason.BrokerRequested,
                Services = m_InformationManager.Services != null ? m_InformationManager.Services.ToList() : new List<ServiceReference>(),
                Capabilities = new List<CapabilityDescription> { new CapabilityDescription { Name = Capability.DesktopDelivery }, new CapabilityDescription { Name = Capability.IcaProtocol } },
                WorkerInformation = BuildWorkerInformation(),
                ReplicasTried = new List<ServiceReference>(),
                WorkerCapabilities = capabilities,
                CredentialSecurityVersion = m_InformationManager.LastNegotiatedCredentialSecurityAlgorithm,
                Policies = new List<Guid>(),
                TransactionId = Guid.NewGuid()
            };
        }

        /// <summary>
        /// The element names are those the registrar proxy reads (FENVAVELAgentVersion, OsType, ...).
        /// </summary>
        private XmlElement BuildWorkerInformation()
        {
            var document = new XmlDocument();
            XmlElement root = document.CreateElement("WorkerInformation");
            document.AppendChild(root);
            Action<string, string> add = (name, value) =>
            {
                XmlElement element = document.CreateElement(name);
                // A null value gives an empty element, so every listed element is always present.
                element.InnerText = value ?? string.Empty;
                root.AppendChild(element);
            };
            add("FENVAVELAgentVersion", m_InformationManager.BrokerAgentVersion);
            add("OsType", m_InformationManager.OsType);
            add("Version", m_InformationManager.OsVersion);
            add("IsClientOS", (InformationManager.g_BrokerAgentOS != BrokerAgentOS.Server).ToString());
            add("WorkerSid", m_InformationManager.ComputerSID);
            add("BaseOuGuid", m_InformationManager.FarmBaseOUGuid);
            add("MachineMetadata", string.Empty);
            // A missing settings version is sent as 0.
            add("CurrentSettingsVersion", (m_InformationManager.CurrentSettingsVersion ?? 0).ToString(CultureInfo.InvariantCulture));
            // The root element belongs to the local document, which stays reachable through its
            // OwnerDocument.
            return root;
        }

        /// <summary>
        /// Records the accepted registration, starts the heartbeat and reports RegisteredSoft.
        /// </summary>
        private void Accept(string controller, ControllerConnection<IRegistrar> connection, Reply reply, FarmDiscoveryMethod discoveryMethod)
        {
            // CBPv1_5 is chosen only when the controller lists that capability (compared ignoring
            // case); otherwise CBPv1.
            CbpVersion cbpVersion = reply.ControllerCapabilities != null &&
                                    reply.ControllerCapabilities.Any(c => string.Compare(c, CbpCapability.CBPv1_5.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                        ? CbpVersion.CBPv1_5
                                        : CbpVersion.CBPv1;
            SessionBrokeringMode sessionMode = SessionBrokeringMode.SingleSession;
            // Multi-session needs CBPv1_5, a stack manager, no forced single session and the
            // stack's MultiBrokeredSession flag. Any exception from the query keeps single
            // session.
            if (cbpVersion == CbpVersion.CBPv1_5 && m_InformationManager.StackManager != null && !m_InformationManager.ForceSingleSession)
            {
                try
                {
                    StackCapabilities stackCapabilities = m_InformationManager.StackManager.QueryStackCapabilities();
                    // All bits of MultiBrokeredSession must be set in the actual capabilities.
                    if (stackCapabilities != null && (stackCapabilities.ActualStackCapabilities & StackCapabilityValues.MultiBrokeredSession) == StackCapabilityValues.MultiBrokeredSession)
                    {
                        sessionMode = SessionBrokeringMode.MultiSession;
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("RegistrationManager.Accept: stack capabilities unavailable, {0}", ex);
                }
            }

            int registrationId;
            // All registration state changes in one locked block, so Notify and
            // ReRegisterWithAnyDdc see the new id together with the new connection.
            lock (m_Lock)
            {
                m_Connection = connection;
                m_BrokerServices = reply.Services;
                ControllerCapabilities = reply.ControllerCapabilities != null ? new List<string>(reply.ControllerCapabilities) : new List<string>();
                SiteGuid = reply.SiteGuid;
                LhcActive = reply.LhcActive;
                CbpVersion = cbpVersion;
                StackSessionMode = sessionMode;
                RegisteredDdcFqdn = controller;
                RegisteredMode = RegisteredModeValue.Soft;
                // Pre-increment, so the id stored and passed to the heartbeat is the new one,
                // never 0.
                registrationId = ++m_RegistrationId;
            }
            m_InformationManager.RegisteredDdcFqdn = controller;
            m_InformationManager.RegisteredDdcIp = connection.RegistrarLocation;
            m_InformationManager.ServerConnectionWorkerId = registrationId.ToString(CultureInfo.InvariantCulture);
            m_InformationManager.DesktopId = m_InformationManager.ComputerSID;
            Log.BrokerAgent.TraceInformation("RegistrationManager.Accept: registered with {0}, CBP {1}, mode {2}, id {3}", controller, cbpVersion, sessionMode, registrationId);

            IAgentHeartBeat heartBeat = m_HeartBeatFactory();
            // Subscribed before the heartbeat starts so an early failure still triggers
            // re-registration.
            heartBeat.HeartbeatFailure += OnHeartbeatFailure;
            // A heartbeat period of zero or less from the controller is replaced by
            // DefaultHeartbeatPeriodMillis.
            heartBeat.StartHeartbeat(reply.HeartbeatPeriod > 0 ? reply.HeartbeatPeriod : DefaultHeartbeatPeriodMillis, cbpVersion, sessionMode, connection,
                                     m_InformationManager.ComputerSID, registrationId.ToString(CultureInfo.InvariantCulture), reply.LhcActive);
            lock (m_Lock)
            {
                // The heartbeat is stored only after it starts, so SendImmediateHeartbeat and
                // Deregister see no heartbeat until then.
                m_HeartBeat = heartBeat;
            }

            CallVdaState(() => VdaState.RegisterVdaStateInfo(RegisteredModeValue.Soft, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture), cbpVersion,
                                                             m_InformationManager.DesktopId, controller, sessionMode, discoveryMethod));
            // RegisteredSoft is reported after the heartbeat and VDA state are set up; the move to
            // Hard comes later through TransitionToHardRegistered.
            Notify(RegistrationEvent.RegisteredSoft);

            // The settings of the reply take effect as those of a later Set call.
            if (reply.SetRequest != null && reply.SetRequest.WorkerSettings != null)
            {
                // Applied after the RegisteredSoft notification, and only when the reply carries
                // worker settings.
                ConfigurationManagerService.SetInternal(reply.SetRequest);
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // A second Dispose returns here and does not stop again or dispose the event twice.
            if (m_Disposed)
            {
                return;
            }
            // Stop joins the thread first, so the thread is no longer waiting on m_WakeEvent when
            // the event is disposed.
            StopRegistrationManager();
            m_WakeEvent.Dispose();
            m_Disposed = true;
        }

        #endregion
    }
}
