/*
 * Loads its settings from MonitorPlugin.config beside the assembly when constructed.
 * StartDataMonitor builds a MachineDataProvider and, if that initializes, a timer that pushes its
 * Aggregate payload every ResourcePushInterval seconds. Push wraps each payload in a
 * VdaDataContainer, sets its urgency from the payload flags section and hands it to SendData.
 * StopDataMonitor disposes timers and providers under the same lock the timer callback takes.
 */
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Pipeline;
using VdaCommands = Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    public class ResourceUtilizationDataProvider : Provider
    {
        private const string ProviderName = "ResourceUtilizationDataProvider";
        private const string ProviderConfigSection = "ResourceUtilizationConfigSection";
        private const string PayloadConfigSection = "PayloadConfigSection";

        private Configuration providerConfig;
        private ResourceUtilizationConfigSection configSection;
        private PayloadConfigSection payloadConfigSection;
        private MachineDataProvider machineDataProvider;
        private DiskOperationsDataProvider iopsDataprovider;

        private Timer machineDataPushTimer;
        private Timer processDataPushTimer;
        private Timer iopsDataPushTimer;

        /// <summary>
        /// Guards the provider and timer fields, so a timer tick cannot push from a provider that
        /// StopDataMonitor is disposing.
        /// </summary>
        private readonly object syncLock = new object();

        public ResourceUtilizationDataProvider()
        {
            InitializeResourceUtilizationDataProvider();
        }

        /// <summary>
        /// Load Resource Utilization Data Provider configuration
        /// </summary>
        private void InitializeResourceUtilizationDataProvider()
        {
            Log.Plugin.TraceInformation("{0} load configuration", ProviderName);

            var exeConfigFileMap = new ExeConfigurationFileMap();
            exeConfigFileMap.ExeConfigFilename = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                MonitorVdaPlugin.PluginConfigName);
            providerConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigFileMap, ConfigurationUserLevel.None);
            // Both sections must exist in the file: a missing section leaves the field null, and
            // StartDataMonitor or Push then throws when it reads that field.
            configSection = (ResourceUtilizationConfigSection)providerConfig.GetSection(ProviderConfigSection);
            payloadConfigSection = (PayloadConfigSection)providerConfig.GetSection(ResourceUtilizationDataProvider.PayloadConfigSection);
        }

        /// <summary>
        /// Start the provider.
        /// </summary>
        public override void StartDataMonitor()
        {
            Log.Plugin.TraceInformation("{0} start data monitor", ProviderName);

            lock (syncLock)
            {
                machineDataProvider = new MachineDataProvider(configSection);
                if (machineDataProvider.IsInitialized)
                {
                    // A due time of 0 fires the first push at once, and the period turns seconds
                    // into milliseconds; for example, the default 60 gives 60000. The callback
                    // takes syncLock and checks for null because a tick can arrive after
                    // StopDataMonitor has cleared the provider.
                    machineDataPushTimer = new Timer((state) => { lock (syncLock) { if (machineDataProvider != null) { Push(machineDataProvider.Aggregate); } } }, null, 0, configSection.ResourcePushInterval * 1000);
                }
                else
                {
                    Log.Plugin.TraceInformation($"Failed to initialize MachineDataProvider.");
                }
            }
        }

        /// <summary>
        /// Stop the provider.
        /// </summary>
        public override void StopDataMonitor()
        {
            Log.Plugin.TraceInformation("{0} stop data monitor", ProviderName);

            lock (syncLock)
            {
                // The timer is disposed before its provider so no new tick starts against a
                // disposed provider. Every field is checked for null, so stopping twice or
                // stopping before a start does nothing further.
                if (machineDataPushTimer != null)
                {
                    machineDataPushTimer.Dispose();
                    machineDataPushTimer = null;
                }

                if (machineDataProvider != null)
                {
                    machineDataProvider.Dispose();
                    machineDataProvider = null;
                }

                if (processDataPushTimer != null)
                {
                    processDataPushTimer.Dispose();
                    processDataPushTimer = null;
                }

                if (iopsDataPushTimer != null)
                {
                    iopsDataPushTimer.Dispose();
                    iopsDataPushTimer = null;
                }

                if (iopsDataprovider != null)
                {
                    iopsDataprovider.Dispose();
                    iopsDataprovider = null;
                }
            }
            Log.Plugin.TraceInformation("{0} data monitor stopped", ProviderName);
        }

        /// <summary>
        /// Null payloads are dropped. Each call sends its own container holding exactly one
        /// payload. That payload's Urgent flag is true only when the configured
        /// VdaResourceUtilization value has the Urgent bit set.
        /// </summary>
        public void Push(VdaCommands.VdaEventPayload data)
        {
            if (data == null)
            {
                return;
            }

            var container = new VdaCommands.VdaDataContainer(PipelineName, ProviderName);
            container.Payloads = new System.Collections.Generic.List<VdaCommands.VdaEventPayload>();
            var payloadFlags = (VdaCommands.VdaEventPayload.PayloadFlags)(payloadConfigSection.VdaResourceUtilization);
            data.Urgent = ((payloadFlags & VdaCommands.VdaEventPayload.PayloadFlags.Urgent) == VdaCommands.VdaEventPayload.PayloadFlags.Urgent);
            Log.Plugin.TraceInformation("{0}: {1} data put on the pipeline", ProviderName, data.GetType().ToString());
            container.Payloads.Add(data);
            SendData(container);
        }

        /// <summary>
        /// Releases the unmanaged resources and disposes of the managed resources used.
        /// </summary>
        /// <param name="disposing">Indicates explicit disposal, or object finalization.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
