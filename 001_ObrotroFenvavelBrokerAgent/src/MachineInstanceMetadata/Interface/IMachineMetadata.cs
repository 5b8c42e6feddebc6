namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface
{
    #region Namespace Inclusions

    using System;
    #endregion

    /// <summary>
    ///  Interface container for machine metadata information
    /// </summary>
    public interface IMachineMetadata
    {
        /// <summary>
        ///  Gets or sets the timestamp for machine metadata
        /// </summary>
        DateTime Timestamp { get; set; }
    }
}
