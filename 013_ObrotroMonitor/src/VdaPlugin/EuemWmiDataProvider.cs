/*
 * Pushes auto-reconnect data into the monitoring pipeline on a timer. The constructor loads two
 * configuration sections from the plugin's config file beside its assembly. StartDataMonitor then
 * builds an AutoReconnectDataProvider from the first section, and a timer pushes that provider's
 * Aggregate at the configured interval. Push wraps each payload in its own container and marks it
 * urgent according to the second section. The provider and timer fields are shared by start, stop
 * and the timer callback, so all three reach them under one lock. The constructor must run before
 * start and Push, because both dereference the loaded sections without null checks.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// WmiDataProvider class that is the implementer of Obrotro Provider Class
    /// </summary>
    public class EuemWmiDataProvider : Provider
    {
        #region EuemWmiDataProvider members

        // name of this provider used for tracing
        private const string ProviderName = "EuemWmiDataProvider";

        // configuration default section within the provider configuration file
        private const string ProviderConfigSection = "EuemWmiConfigSection";
        /// <summary>
        /// Section name under which the payload flags are looked up in the same config file.
        /// </summary>
        private const string PayloadConfigSection = "PayloadConfigSection";
        private Configuration providerConfig;
        /// <summary>
        /// Holds null when the section is missing or is of another type, because it is read with an
        /// "as" cast.
        /// </summary>
        private EuemWmiConfigSection? configSection;
        private PayloadConfigSection? payloadConfigSection;

        private AutoReconnectDataProvider? autoReconnectDataProvider;
        private Timer? autoReconnectDataPushTimer;
        /// <summary>
        /// Guards autoReconnectDataProvider and autoReconnectDataPushTimer, which the timer
        /// callback reads on a thread-pool thread while start and stop replace them.
        /// </summary>
        private readonly object syncLock = new object();

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public EuemWmiDataProvider()
        {
            InitializeEuemWmiDataProvider();
        }

        #region EuemWmiDataProvider private methods

        /// <summary>
        /// Initialize EUEM specific WMI data provider
        /// </summary>
        private void InitializeEuemWmiDataProvider()
        {
            Log.Plugin.TraceInformation("{0} load configuration", ProviderName);

            // retrieve configuration settings
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            // The path is built from the executing assembly's folder, so the config file is looked
            // up beside the plugin's DLL rather than beside the host process's executable.
            map.ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MonitorVdaPlugin.PluginConfigName);

            this.providerConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // Sections are resolved once here and kept for the provider's lifetime, so later edits
            // to the file are not picked up.
            this.configSection = providerConfig.GetSection(ProviderConfigSection) as EuemWmiConfigSection;
            this.payloadConfigSection = providerConfig.GetSection(PayloadConfigSection) as PayloadConfigSection;
        }
        #endregion

        /// <summary>
        /// Starts data monitor.
        /// </summary>
        public override void StartDataMonitor()
        {
            Log.Plugin.TraceInformation("{0} start data monitor", ProviderName);

            lock (syncLock)
            {
                // The provider is built from the EUEM section, and its IsInitialized result
                // decides whether any timer is created at all.
                this.autoReconnectDataProvider = new AutoReconnectDataProvider(this.configSection!);
                if (this.autoReconnectDataProvider.IsInitialized)
                {
                    // A due time of 0 makes the first push happen at once, and the period is the
                    // configured seconds times 1000. With the default of 300 that gives one push
                    // every 300000 milliseconds.
                    autoReconnectDataPushTimer = new Timer((state) =>
                    {
                        AutoReconnectDataProvider? provider;
                        // The field is copied under the lock and Push is called after the lock is
                        // released, so sending to the pipeline never holds syncLock. A tick that
                        // runs after StopDataMonitor sees null and pushes nothing.
                        lock (syncLock)
                        {
                            provider = this.autoReconnectDataProvider;
                        }
                        if (provider != null)
                        {
                            Push(provider.Aggregate);
                        }
                    }, null, 0, this.configSection!.AutoReconnectPushInterval * 1000);
                }
                else
                {
                    Log.Plugin.TraceInformation("Failed to initialize AutoReconnectDataProvider.");
                }
            }
        }

        /// <summary>
        /// Stops data monitor.
        /// </summary>
        public override void StopDataMonitor()
        {
            Log.Plugin.TraceInformation("{0} stop data monitor", ProviderName);

            lock (syncLock)
            {
                // dispose the autoReconnectDataPushTimer
                if (autoReconnectDataPushTimer != null)
                {
                    // The timer is disposed before the provider so that no further ticks are
                    // scheduled. Clearing both fields lets a later StartDataMonitor create fresh
                    // instances.
                    autoReconnectDataPushTimer.Dispose();
                    autoReconnectDataPushTimer = null;
                }

                if (autoReconnectDataProvider != null)
                {
                    autoReconnectDataProvider.Dispose();
                    autoReconnectDataProvider = null;
                }
            }
            Log.Plugin.TraceInformation("{0} data monitor stopped", ProviderName);
        }

        /// <summary>
        /// push data container to data pipeline
        /// </summary>
        /// <param name="data">VdaEventPayload</param>
        public void Push(VdaEventPayload data)
        {
            // A null payload is dropped without sending an empty container.
            if (data == null)
            {
                return;
            }

            // Each call builds a new container that carries exactly one payload and is tagged with
            // the pipeline name and this provider's name.
            VdaDataContainer vdaDataContainer = new VdaDataContainer(this.PipelineName, ProviderName);
            List<VdaEventPayload> payloads = new();

            vdaDataContainer.Payloads = payloads;

            // The configured integer is read as a PayloadFlags mask, and Urgent is set only when
            // the Urgent bit is present. This overwrites whatever Urgent value the payload already
            // carried.
            var payloadsMask = (VdaEventPayload.PayloadFlags)this.payloadConfigSection!.VdaEuemAutoReconnectsContainer;
            data.Urgent = (payloadsMask & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent;

            Log.Plugin.TraceInformation("{0}: {1} data put on the pipeline", ProviderName, data.GetType().ToString());

            vdaDataContainer.Payloads.Add(data);
            this.SendData(vdaDataContainer);
        }

        /// <summary>
        /// Releases nothing of its own: the timer and the auto-reconnect provider are released only
        /// by StopDataMonitor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
