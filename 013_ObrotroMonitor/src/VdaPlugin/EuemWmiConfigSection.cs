/*
 * Exposes one configuration section's attributes as typed properties, where each getter reads and
 * each setter writes the section's indexer under the same key as its attribute. Every string
 * setting and the push interval are marked required, so the configuration system rejects a section
 * that lacks any of them, while SimulationMode may be left out. Only the push interval getter
 * changes the stored value on the way out: it swaps in a default for values that are not positive.
 */
using System.Configuration;
using Obrotro.Fenvavel.BrokerAgent;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Euem specific WmiDataProvider configuration section
    /// </summary>
    public class EuemWmiConfigSection : ConfigurationSection
    {
        // euem wmi data collection specific configuration
        [ConfigurationProperty("EuemWmiNamespace", IsRequired = true)]
        public string EuemWmiNamespace
        {
            // The indexer returns the stored value as an object, so each getter casts it back to
            // the property's declared type.
            get { return (string)this["EuemWmiNamespace"]; }
            set { this["EuemWmiNamespace"] = value; }
        }

        [ConfigurationProperty("EuemEventQuery", IsRequired = true)]
        public string EuemEventQuery
        {
            get { return (string)this["EuemEventQuery"]; }
            set { this["EuemEventQuery"] = value; }
        }

        [ConfigurationProperty("EuemClientStartupQuery", IsRequired = true)]
        public string EuemClientStartupQuery
        {
            get { return (string)this["EuemClientStartupQuery"]; }
            set { this["EuemClientStartupQuery"] = value; }
        }

        [ConfigurationProperty("EuemServerStartupQuery", IsRequired = true)]
        public string EuemServerStartupQuery
        {
            get { return (string)this["EuemServerStartupQuery"]; }
            set { this["EuemServerStartupQuery"] = value; }
        }

        [ConfigurationProperty("EuemServiceName", IsRequired = true)]
        public string EuemServiceName
        {
            get { return (string)this["EuemServiceName"]; }
            set { this["EuemServiceName"] = value; }
        }

        /// <summary>
        /// The value is kept and returned as a string and is not parsed into a number or flag here.
        /// </summary>
        [ConfigurationProperty("EuemWaitForStatusChange", IsRequired = true)]
        public string EuemWaitForStatusChange
        {
            get { return (string)this["EuemWaitForStatusChange"]; }
            set { this["EuemWaitForStatusChange"] = value; }
        }

        [ConfigurationProperty("ClientStartup", IsRequired = true)]
        public string ClientStartup
        {
            get { return (string)this["ClientStartup"]; }
            set { this["ClientStartup"] = value; }
        }

        [ConfigurationProperty("ServerStartup", IsRequired = true)]
        public string ServerStartup
        {
            get { return (string)this["ServerStartup"]; }
            set { this["ServerStartup"] = value; }
        }

        [ConfigurationProperty("EuemAutoReconnectQuery", IsRequired = true)]
        public string EuemAutoReconnectQuery
        {
            get { return (string)this["EuemAutoReconnectQuery"]; }
            set { this["EuemAutoReconnectQuery"] = value; }
        }

        [ConfigurationProperty("AutoReconnect", IsRequired = true)]
        public string AutoReconnect
        {
            get { return (string)this["AutoReconnect"]; }
            set { this["AutoReconnect"] = value; }
        }

        [ConfigurationProperty("AutoReconnectPushInterval", IsRequired = true)]
        public int AutoReconnectPushInterval
        {
            // Zero or negative values read as 300, so a stored 60 reads 60 while a stored 0 or -5
            // reads 300. EuemWmiDataProvider multiplies the result by 1000 to get its timer
            // period, so 300 becomes 300000 milliseconds. The setter still stores the raw value.
            get { return ((int)this["AutoReconnectPushInterval"] <= 0 ? 300 : (int)this["AutoReconnectPushInterval"]); }
            set { this["AutoReconnectPushInterval"] = value; }
        }

        /// <summary>
        /// When the attribute is absent the configured default of 0 is returned, and unlike the
        /// interval getters this one passes any stored value through unchanged.
        /// </summary>
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = 0)]
        public int SimulationMode
        {
            get { return ((int)this["SimulationMode"]); }
            set { this["SimulationMode"] = value; }
        }
    }
}
