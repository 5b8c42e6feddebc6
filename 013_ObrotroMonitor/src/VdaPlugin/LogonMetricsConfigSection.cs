/*
 * Holds logon metric settings, with a fallback when the poll or push interval is zero or negative
 * and a default of 0 for an absent SimulationMode.
 */
using System.Configuration;
using Obrotro.Fenvavel.BrokerAgent;

namespace Obrotro.Monitor.VdaPlugin
{
    public class LogonMetricsConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = 0)]
        public int SimulationMode
        {
            get { return ((int)this["SimulationMode"]); }
            set { this["SimulationMode"] = value; }
        }

        [ConfigurationProperty("LogOnPollInterval", IsRequired = true)]
        public int LogOnPollInterval
        {
            // A stored 0 or -1 reads as 15, while a stored 20 reads as 20. The setter keeps the
            // raw value.
            get { return ((int)this["LogOnPollInterval"]) <= 0 ? 15 : ((int)this["LogOnPollInterval"]); }
            set { this["LogOnPollInterval"] = value; }
        }

        [ConfigurationProperty("LogOnPushInterval", IsRequired = true)]
        public int LogOnPushInterval
        {
            // The same rule with a fallback of 30, so a stored 0 reads 30 and a stored 45 reads
            // 45.
            get { return ((int)this["LogOnPushInterval"]) <= 0 ? 30 : ((int)this["LogOnPushInterval"]); }
            set { this["LogOnPushInterval"] = value; }
        }
    }
}
