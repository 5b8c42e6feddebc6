/*
 * Periodically gathers per-session logon timing events and pushes them into the monitoring
 * pipeline. The constructor reads a config file mapped beside the assembly, picking up the payload
 * flags and the logon-metrics section, which set the poll interval and whether simulation mode is
 * on. StartDataMonitor creates a timer under syncLock that calls CollectLogOnData at once and then
 * every interval, and StopDataMonitor disposes it under the same lock. On each tick the provider
 * either builds real VdaLogonDuration payloads for every session the worker reports, or builds one
 * synthetic payload for the first session, and then hands the container to SendData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using Obrotro.Fenvavel.BrokerAgent.Log;
using System.Threading;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    public class LogonMetricsDataProvider : Provider
    {
        protected const string ProviderName = "LogonMetricsDataProvider";
        protected string ConfigSectionName;
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler;
        protected System.Configuration.Configuration _providerConfig;
        protected PayloadConfigSection _payloadConfigSection;
        private LogonMetricsConfigSection _logonMetricsConfigSection;
        /// <summary>
        /// Fixed at construction from the config section and read on every timer tick.
        /// </summary>
        private bool isSimulationMode;
        /// <summary>
        /// Serialises creating the timer in StartDataMonitor and disposing it in StopDataMonitor.
        /// </summary>
        private readonly object syncLock = new object();
        private System.Threading.Timer LogOnDataPollTimer;
        private LogOnDurationWorker logOnDurationWorker;

        public LogonMetricsDataProvider()
        {
            InitializeLogonMetricsDataProvider();
        }

        private void InitializeLogonMetricsDataProvider()
        {
            //load the config section
            Plugin.TraceInformation("{0} load configuration", ProviderName);

            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;
            ConfigSectionName = "LogonMetricsConfigSection";

            // The path is the executing assembly's directory joined with the plugin config name,
            // so the file must sit next to the plugin DLL, not next to the host's own config.
            var configFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), Obrotro.Monitor.VdaPlugin.MonitorVdaPlugin.PluginConfigName);
            var map = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            _providerConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            _payloadConfigSection = (PayloadConfigSection)_providerConfig.GetSection("PayloadConfigSection");

            // If this section is absent, GetSection returns null and the SimulationMode read below
            // throws, so construction fails; only the value 2 turns simulation on, and any other
            // value collects real data.
            _logonMetricsConfigSection = (LogonMetricsConfigSection)_providerConfig.GetSection(ConfigSectionName);
            //enable simulation mode
            isSimulationMode = (_logonMetricsConfigSection.SimulationMode == 2);

            logOnDurationWorker = new LogOnDurationWorker();
        }

        public override void StartDataMonitor()
        {
            Plugin.TraceInformation("{0} start data monitor", ProviderName);
            lock (syncLock)
            {
                // The period converts seconds to milliseconds (LogOnPollInterval 30 gives 30000
                // ms), and due time 0 fires the first tick at once; callbacks run on thread-pool
                // threads, so a pass slower than the period can overlap the next one.
                LogOnDataPollTimer = new System.Threading.Timer((x) =>
                {
                    this.CollectLogOnData(x);
                }, null, 0, (_logonMetricsConfigSection.LogOnPollInterval * 1000));
            }
        }

        private void CollectLogOnData(object state)
        {
            if (isSimulationMode)
            {
                Plugin.TraceInformation("{0}: CollectSimulatedData.", ProviderName);

                this.CollectSimulateVdaLogonData();
            }
            else
            {
                this.CollectLogOnResourceData();
            }
        }

        private void CollectLogOnResourceData()
        {
            Plugin.TraceInformation("{0}: CollectLogOnResourceData.", ProviderName);

            Stopwatch stopwatch = Stopwatch.StartNew();

            var container = new VdaDataContainer(this.PipelineName, ProviderName);
            var eventDataList = new List<VdaEventPayload>();

            // The list is attached before the loop, so payloads added before an exception are
            // still sent after the catch.
            container.Payloads = eventDataList;
            //VdaLogonDuration
            var newPlayloadFlags = (VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaLogonDuration;
            try
            {
                var userSessions = logOnDurationWorker.GetUserSessions();

                if (userSessions != null && userSessions.Count > 0)
                {
                    foreach (var sessionKey in userSessions)
                    {
                        VdaLogonDuration logonTimingsEvent = logOnDurationWorker.GetLogOnDuration(sessionKey);

                        // A null result means the worker had no timings for that session, which is
                        // then skipped without a payload.
                        if (logonTimingsEvent != null)
                        {
                            // Only the Urgent bit of the configured flags matters here; any value
                            // containing that bit marks the event urgent whatever its other bits
                            // are.
                            logonTimingsEvent.Urgent = (newPlayloadFlags & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent;

                            container.Payloads.Add(logonTimingsEvent);
                            Plugin.TraceInformation("{0} collect VdaLogonDuration Timings event, session key : {1}", ProviderName, logonTimingsEvent.SessionKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the loop early but is not rethrown, so the timer keeps firing on
                // later ticks.
                Plugin.TraceInformation("{0}: VdaLogonDuration collection failed.", ProviderName);
                Plugin.TraceError("Exception: {0}", ex.ToString());
            }

            stopwatch.Stop();

            //if any payload, send data to pipeline.
            if (container.Payloads != null && container.Payloads.Count > 0)
            {
                // An empty container is never sent, so a tick with no sessions or no timings sends
                // nothing to the pipeline.
                this.SendData(container);
                Plugin.TraceInformation("{0}: VdaLogonDuration send data.", ProviderName);
            }
        }

        /// <summary>
        /// Returns true only when a synthetic payload was sent; it returns false when no session
        /// exists or when building or sending throws.
        /// </summary>
        public bool CollectSimulateVdaLogonData()
        {
            Plugin.TraceInformation("CollectSimulateVdaLogonData");

            var container = new VdaDataContainer(this.PipelineName, ProviderName);
            var eventDataList = new List<VdaEventPayload>();

            container.Payloads = eventDataList;

            var userSessions = logOnDurationWorker.GetUserSessions();
            if (userSessions == null || userSessions.Count == 0)
            {
                Plugin.TraceInformation("No session found.");
                return false;
            }

            //VdaLogonDuration
            try
            {
                var now = DateTime.UtcNow;
                // Only the first session key is used; each phase starts 2 s before now and
                // completes 2 s after, spanning 4 s, while SessionValidate is set 8 s before now.
                var logonDuration = new VdaLogonDuration()
                {
                    SessionId = logOnDurationWorker.GetSessionId(userSessions[0]).ToString(),
                    SessionKey = userSessions[0],
                    ProfileLoadStart = now.AddSeconds(-2),
                    ProfileLoaded = now.AddSeconds(2),
                    GroupPolicyStart = now.AddSeconds(-2),
                    GroupPolicyComplete = now.AddSeconds(2),
                    LogonScriptStart = now.AddSeconds(-2),
                    LogonScriptComplete = now.AddSeconds(2),
                    DesktopReady = now.AddSeconds(2),
                    UserInitStart = now.AddSeconds(-2),
                    UserInitComplete = now.AddSeconds(2),
                    SessionValidate = now.AddSeconds(-8)
                };

                // Same Urgent-bit test as the real collection path, so both paths flag urgency
                // from one setting.
                var newPlayloadFlags = (VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaLogonDuration;
                logonDuration.Urgent = (newPlayloadFlags & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent;

                Plugin.TraceInformation("{0} Simulated VdaLogonDuration Timings event, session key : {1}", ProviderName, logonDuration.SessionKey);

                container.Payloads.Add(logonDuration);

                Plugin.TraceInformation("{0} VdaLogonDuration payload on the pipeline", ProviderName);

                this.SendData(container);

                return true;
            }
            catch (Exception ex)
            {
                Plugin.TraceInformation("{0} Simulated VdaLogonDuration Timings event failed for session Key {1} with exception {2}", ProviderName, userSessions[0], ex.ToString());

                return false;
            }
        }

        public override void StopDataMonitor()
        {
            lock (syncLock)
            {
                if (LogOnDataPollTimer != null)
                {
                    // Disposing stops further callbacks, though one already running can still
                    // finish; clearing the field lets a later stop skip disposal.
                    LogOnDataPollTimer.Dispose();
                    LogOnDataPollTimer = null;
                }
            }

            Plugin.TraceInformation("{0} data monitor stopped", ProviderName);

        }
    }
}
