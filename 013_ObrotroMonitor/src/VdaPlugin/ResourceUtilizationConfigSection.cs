using System.Configuration;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Reads the configuration of the Resource Utilization Data Provider
    /// </summary>
    public class ResourceUtilizationConfigSection : ConfigurationSection
    {

        /// <summary>
        /// 15 (seconds) - default
        /// An undocumented flag that is used to set the speed the collector collects data at.
        /// This flag affects how fast the plugin will detect a session disconnect and therefore
        /// affects the speed at which the plugin after a session disconnect and reconnect.
        /// It also affects how often we post machine data.
        /// </summary>
        [ConfigurationProperty("ResourceCollectionInterval", IsRequired = true)]
        public int ResourceCollectionInterval
        {
            // A zero or negative configured value falls back to 15 seconds, so the interval given
            // to a timer is never 0. The same fallback pattern is used by every numeric interval
            // and count below.
            get { return ((int)this["ResourceCollectionInterval"] <= 0) ? 15 : (int)this["ResourceCollectionInterval"]; }
            set { this["ResourceCollectionInterval"] = value; }
        }

        /// <summary>
        /// 60 (seconds) - default
        /// </summary>
        [ConfigurationProperty("ResourcePushInterval", IsRequired = true)]
        public int ResourcePushInterval
        {
            // Multiplied by 1000 for the timer period in ResourceUtilizationDataProvider. The
            // default of 60 therefore pushes every 60000 ms.
            get { return ((int)this["ResourcePushInterval"] <= 0) ? 60 : ((int)this["ResourcePushInterval"]); }
            set { this["ResourcePushInterval"] = value; }
        }

        /// <summary>
        /// 60 (seconds) - default
        /// </summary>
        [ConfigurationProperty("ProcessCollectionInterval", IsRequired = true)]
        public int ProcessCollectionInterval
        {
            get { return ((int)this["ProcessCollectionInterval"] <= 0) ? 60 : (int)this["ProcessCollectionInterval"]; }
            set { this["ProcessCollectionInterval"] = value; }
        }

        /// <summary>
        /// 300 (seconds) - default
        /// </summary>
        [ConfigurationProperty("ProcessPushInterval", IsRequired = true)]
        public int ProcessPushInterval
        {
            // A zero or negative value falls back to 300 seconds.
            get { return ((int)this["ProcessPushInterval"] <= 0) ? 300 : ((int)this["ProcessPushInterval"]); }
            set { this["ProcessPushInterval"] = value; }
        }

        #region Endpoint Locations

        /// <summary>
        /// Namespace for IcaRtt
        /// </summary>
        [ConfigurationProperty("IcaRttNamespace", IsRequired = true)]
        public string IcaRttNamespace
        {
            get { return (string)this["IcaRttNamespace"]; }
            set { this["IcaRttNamespace"] = value; }
        }

        /// <summary>
        /// Query for IcaRtt
        /// </summary>
        [ConfigurationProperty("IcaRttQuery", IsRequired = true)]
        public string IcaRttQuery
        {
            get { return (string)this["IcaRttQuery"]; }
            set { this["IcaRttQuery"] = value; }
        }

        /// <summary>
        /// Namespace for win32_perfformatteddata_perfos_processor
        /// </summary>
        [ConfigurationProperty("ResourceNamespace", IsRequired = true)]
        public string ResourceNamespace
        {
            get { return (string)this["ResourceNamespace"]; }
            set { this["ResourceNamespace"] = value; }
        }

        /// <summary>
        /// Namespace for win32_perfformatteddata_perfproc_process
        /// </summary>
        [ConfigurationProperty("ProcessNamespace", IsRequired = true)]
        public string ProcessNamespace
        {
            get { return (string)this["ProcessNamespace"]; }
            set { this["ProcessNamespace"] = value; }
        }

        /// <summary>
        /// WQL query for win32_perfformatteddata_perfos_processor
        /// </summary>
        [ConfigurationProperty("CpuUsageQuery", IsRequired = true)]
        public string CpuUsageQuery
        {
            get { return (string)this["CpuUsageQuery"]; }
            set { this["CpuUsageQuery"] = value; }
        }

        /// <summary>
        /// WQL query for win32_physicalmemory
        /// </summary>
        [ConfigurationProperty("TotalMemoryQuery", IsRequired = true)]
        public string TotalMemoryQuery
        {
            get { return (string)this["TotalMemoryQuery"]; }
            set { this["TotalMemoryQuery"] = value; }
        }

        /// <summary>
        /// WQL query for available memory
        /// </summary>
        [ConfigurationProperty("AvailableMemoryQuery", IsRequired = true)]
        public string AvailableMemoryQuery
        {
            get { return (string)this["AvailableMemoryQuery"]; }
            set { this["AvailableMemoryQuery"] = value; }
        }

        /// <summary>
        /// WQL query for win32_perfformatteddata_perfproc_process
        /// </summary>
        [ConfigurationProperty("ProcessDetailsQuery", IsRequired = true)]
        public string ProcessDetailsQuery
        {
            get { return (string)this["ProcessDetailsQuery"]; }
            set { this["ProcessDetailsQuery"] = value; }
        }

        #endregion

        #region Simulation Mode

        /// <summary>
        /// Simulation Mode switch.  Boolean represented as int to support legacy configuration files.
        /// </summary>
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = 0)]
        public int SimulationMode
        {
            // Kept as an int rather than a bool so that existing configuration files still parse.
            // Any value other than 0 is passed through unchanged.
            get { return (int)this["SimulationMode"]; }
            set { this["SimulationMode"] = value; }
        }

        /// <summary>
        /// File path containing the simulation data
        /// </summary>
        [ConfigurationProperty("SimulationFilePath", IsRequired = false, DefaultValue = "")]
        public string SimulationFilePath
        {
            // Defaults to an empty string when absent, not null.
            get { return (string)this["SimulationFilePath"]; }
            set { this["SimulationFilePath"] = value; }
        }

        #endregion

        #region Sampling Depth (number of processes to sample)

        /// <summary>
        /// 50 - default
        /// Number of top processes to sample on a server OS machine.
        /// </summary>
        [ConfigurationProperty("ServerOsNumTopProcesses", IsRequired = true)]
        public int ServerOsNumTopProcesses
        {
            // Values of 0 or less fall back to 50 processes.
            get { return ((int)this["ServerOsNumTopProcesses"] <= 0) ? 50 : (int)this["ServerOsNumTopProcesses"]; }
            set { this["ServerOsNumTopProcesses"] = value; }
        }

        /// <summary>
        /// 25 - default
        /// Number of top processes to sample on a desktop OS machine.
        /// </summary>
        [ConfigurationProperty("DesktopOsNumTopProcesses", IsRequired = true)]
        public int DesktopOsNumTopProcesses
        {
            // Values of 0 or less fall back to 25 processes.
            get { return ((int)this["DesktopOsNumTopProcesses"] <= 0) ? 25 : (int)this["DesktopOsNumTopProcesses"]; }
            set { this["DesktopOsNumTopProcesses"] = value; }
        }

        #endregion

        #region IOPS

        /// <summary>
        /// Logging interval for disk average secs per transfer and IOPS
        /// </summary>
        [ConfigurationProperty("DiskMetricsCollectionInterval", IsRequired = true)]
        public int DiskMetricsCollectionInterval
        {
            // Values of 0 or less fall back to 300 seconds.
            get { return ((int)this["DiskMetricsCollectionInterval"] <= 0) ? 300: (int)this["DiskMetricsCollectionInterval"]; }
            set { this["DiskMetricsCollectionInterval"] = value; }
        }

        /// <summary>
        /// Logging push interval for disk average secs per transfer and IOPS
        /// </summary>
        [ConfigurationProperty("DiskMetricsPushInterval", IsRequired = true)]
        public int DiskMetricsPushInterval
        {
            // Values of 0 or less fall back to 3600 seconds, which is one hour.
            get { return ((int)this["DiskMetricsPushInterval"] <= 0) ? 3600 : (int)this["DiskMetricsPushInterval"]; }
            set { this["DiskMetricsPushInterval"] = value; }
        }

        #endregion
    }
}
