namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Models
{
    #region Namespace Inclusions

    using System;
    using System.Globalization;
    using Interface;

    #endregion

    /// <summary>
    /// IMDS(Instance meta data service) azure machine metadata.
    /// </summary>
    public class AzureMachineMetadata : IMachineMetadata
    {
        /// <summary>
        /// Gets or sets the timestamp of the AzureMachineMetadata.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets machine subscription id.
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Gets or sets machine resource group name.
        /// </summary>
        public string ResourceGroupName { get; set; }

        /// <summary>
        /// Gets or sets machine vmId.
        /// </summary>
        public string VmId { get; set; }

        /// <summary>
        /// Gets or sets machine arm resource id.
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Generate string representation for AzureMachineMetadata.
        /// </summary>
        /// <returns>String representation of AzureMachineMetadata</returns>
        public override string ToString()
        {
            // Uses the invariant culture so Timestamp is rendered the same on every host locale,
            // keeping log lines comparable between machines. Null string properties are formatted
            // as empty text rather than throwing, so partial metadata can still be logged.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Timestamp:{0}, SubscriptionId:{1}, ResourceGroupName:{2}, VmId:{3}, ResourceId:{4}",
                this.Timestamp,
                this.SubscriptionId,
                this.ResourceGroupName,
                this.VmId,
                this.ResourceId);
        }
    }
}
