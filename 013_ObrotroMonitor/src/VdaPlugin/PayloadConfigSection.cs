/*
 * Typed view of the PayloadConfigSection element in the plugin config file, holding nine required
 * integer attributes, one per payload kind. Each value is a bit set that consumers cast to
 * VdaEventPayload.PayloadFlags; the logon provider reads VdaLogonDuration and tests only its
 * Urgent bit.
 */
using System.Configuration;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Because every attribute is marked IsRequired, loading the section throws a
    /// ConfigurationErrorsException if any of the nine is missing, rather than handing back a
    /// default.
    /// </summary>
    public class PayloadConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("VdaEuemLogonClientStartup", IsRequired = true)]
        public int VdaEuemLogonClientStartup
        {
            // The indexer returns the parsed value as object and the cast unboxes it; the property
            // type is taken from the int declaration, so attribute text that is not an integer
            // fails when the section loads.
            get
            {
                return (int)this["VdaEuemLogonClientStartup"];
            }
            // The setter changes only the in-memory element; nothing reaches the file unless the
            // owning Configuration is saved.
            set
            {
                this["VdaEuemLogonClientStartup"] = value;
            }
        }

        [ConfigurationProperty("VdaEuemLogonServerStartup", IsRequired = true)]
        public int VdaEuemLogonServerStartup
        {
            get
            {
                return (int)this["VdaEuemLogonServerStartup"];
            }
            set
            {
                this["VdaEuemLogonServerStartup"] = value;
            }
        }
 
        [ConfigurationProperty("VdaUpmLogon", IsRequired = true)]
        public int VdaUpmLogon
        {
            get
            {
                return (int)this["VdaUpmLogon"];
            }
            set
            {
                this["VdaUpmLogon"] = value;
            }
        }

        [ConfigurationProperty("VdaLogonDuration", IsRequired = true)]
        public int VdaLogonDuration
        {
            get
            {
                // Read on every logon collection pass, real or simulated, and cast to PayloadFlags
                // to decide whether each VdaLogonDuration event is urgent.
                return (int)this["VdaLogonDuration"];
            }
            set
            {
                this["VdaLogonDuration"] = value;
            }
        }

        [ConfigurationProperty("VdaHashKey", IsRequired = true)]
        public int VdaHashKey
        {
            get
            {
                return (int)this["VdaHashKey"];
            }
            set
            {
                this["VdaHashKey"] = value;
            }
        }

        [ConfigurationProperty("VdaResourceUtilization", IsRequired = true)]
        public int VdaResourceUtilization
        {
            get
            {
                return (int)this["VdaResourceUtilization"];
            }
            set
            {
                this["VdaResourceUtilization"] = value;
            }
        }

        [ConfigurationProperty("ApplicationLaunchFailures", IsRequired = true)]
        public int ApplicationLaunchFailures
        {
            get
            {
                return (int)this["ApplicationLaunchFailures"];
            }
            set
            {
                this["ApplicationLaunchFailures"] = value;
            }
        }

        [ConfigurationProperty("VdaEuemSessionAutoReconnect", IsRequired = true)]
        public int VdaEuemSessionAutoReconnect
        {
            get
            {
                return (int)this["VdaEuemSessionAutoReconnect"];
            }
            set
            {
                this["VdaEuemSessionAutoReconnect"] = value;
            }
        }

        [ConfigurationProperty("VdaEuemAutoReconnectsContainer", IsRequired = true)]
        public int VdaEuemAutoReconnectsContainer
        {
            get
            {
                return (int)this["VdaEuemAutoReconnectsContainer"];
            }
            set
            {
                this["VdaEuemAutoReconnectsContainer"] = value;
            }
        }
    }
}
