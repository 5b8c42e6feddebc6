using System.Configuration;

namespace Obrotro.Monitor.VdaPlugin
{

    // Class representing commandqueue related config settings. It reads the settings from the
    // config file and then these are passed to the command queue sink.
    public class CommandQueueConfigSection : ConfigurationSection
    {

        /// <summary>
        /// Each of the five properties is marked IsRequired, so loading the section without any one
        /// of them fails when the configuration system reads the section.
        /// </summary>
        [ConfigurationProperty("PayloadExpiration", IsRequired = true)]
        public int PayloadExpiration
        {
            get
            {
                // The base indexer stores the value under the attribute name and its type comes
                // from the property's declared type, so this unboxing cast matches the stored int.
                return (int)this["PayloadExpiration"];
            }
            set
            {
                this["PayloadExpiration"] = value;
            }
        }

        [ConfigurationProperty("ExtendedExpiration", IsRequired = true)]
        public int ExtendedExpiration
        {
            get
            {
                return (int)this["ExtendedExpiration"];
            }
            set
            {
                this["ExtendedExpiration"] = value;
            }
        }

        [ConfigurationProperty("CachedPayloads", IsRequired = true)]
        public int CachedPayloads
        {
            get
            {
                return (int)this["CachedPayloads"];
            }
            set
            {
                this["CachedPayloads"] = value;
            }
        }

        [ConfigurationProperty("PermissibleLogonDuration", IsRequired = true)]
        public int PermissibleLogonDuration
        {
            get
            {
                return (int)this["PermissibleLogonDuration"];
            }
            set
            {
                this["PermissibleLogonDuration"] = value;
            }
        }

        [ConfigurationProperty("IndividualLogonDurationMaxPercentage", IsRequired = true)]
        public double IndividualLogonDurationMaxPercentage
        {
            get
            {
                // Unboxing this value as int instead of double would throw InvalidCastException.
                return (double)this["IndividualLogonDurationMaxPercentage"];
            }
            set
            {
                this["IndividualLogonDurationMaxPercentage"] = value;
            }
        }
    }
}
