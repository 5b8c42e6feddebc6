namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface
{
    #region Namespace Inclusions
    using System;
    using System.Collections.Generic;
    #endregion

    /// <summary>
    /// Interface for IMachineMetadatQuery Manager
    /// </summary>
    public interface IMachineMetadataQueryManager : IDisposable
    {
        /// <summary>
        /// Interface to start the machine metadata queies.
        /// </summary>
        void StartMachineMetadataQueries();

        /// <summary>
        /// Interface to wai for any machine metadata query and recieve the IMachine Metadata result
        /// <remarks>
        ///  This API is blocking.
        /// </remarks>
        /// </summary>
        /// <returns>Retrieves a Dictionary of provider and ImachineMetadata</returns>
        IDictionary <string, IMachineMetadata> WaitAndGetMachineMetadata();
    }
}
