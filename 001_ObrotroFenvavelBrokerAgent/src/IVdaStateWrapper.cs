namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Interface to wrap VdaState updates.
    /// </summary>
    public interface IVdaStateWrapper
    {
        /// <summary>
        /// Assigns VDA state based on startup information provided by decom.
        /// </summary>
        /// <param name="workerSettings">Worker services settings.</param>
        /// <param name="desktopTags">Machine desktop tags.</param>
        /// <param name="highAvailabilityMode">High Availability mode.</param>
        void AssignVdaStateInfo(
            Obrotro.Fenvavel.Protocol.Cbp.WorkerSettings workerSettings,
            string[] desktopTags,
            bool highAvailabilityMode);

        /// <summary>
        /// Updates the vda StateInfo ImageOutofDate.
        /// </summary>
        /// <param name="imageOutOfDate">VDA Image Out Of Date Status.</param>
        void UpdateImageOutOfDateVdaStateInfo(bool? imageOutOfDate);

        /// <summary>
        /// Register VDA state.
        /// </summary>
        /// <param name="registeredMode">Register mode.</param>
        /// <param name="registeredTime">Register time.</param>
        /// <param name="cbpVersion">Cbp version.</param>
        /// <param name="desktopId">desktop machine id.</param>
        /// <param name="registeredDdcFqdn">Registered DDC Fqdn.</param>
        /// <param name="brokeredSessionMode">Session Broker mode.</param>
        /// <param name="siteDiscoveryMethod">Farm discoveyr mode.</param>
        /// <remarks>
        /// Registration mode in VdaState is the binary state of registration. In VRTSPS-17980 and VRTSSUPT-22375, the
        /// order of publishing VDA state and VDA existence notification matters for CAS. To keep track of each and
        /// every milestone instead of the binary state, there should be at least two registration modes. In this way,
        /// RegisteredMode has the least modification but allows future extensions.
        /// </remarks>
        void RegisterVdaStateInfo(
            RegisteredModeValue registeredMode,
            string registeredTime,
            CbpVersion cbpVersion,
            string desktopId,
            string registeredDdcFqdn,
            SessionBrokeringMode brokeredSessionMode,
            FarmDiscoveryMethod siteDiscoveryMethod);

        /// <summary>
        /// Change the status of RegisteredMode in VdaStateInfo.
        /// </summary>
        /// <param name="registeredMode">Register mode.</param>
        void ChangeRegisterVdaStateInfo(RegisteredModeValue registeredMode);

        /// <summary>
        /// Deregister VDA state.
        /// </summary>
        /// <param name="simulatedMode">Is the decom in simulated mode or not.</param>
        void DeRegisterVdaStateInfo(bool simulatedMode);

        /// <summary>
        /// Update VDA state while going into/out of HighAvailability mode.
        /// </summary>
        /// <param name="haModeActive">High Availability mode.</param>
        void ManageInHighAvailabilityMode(bool haModeActive);

        /// <summary>
        /// Clear VDA state.
        /// </summary>
        /// <param name="simulatedMode">Is the decom in simulated mode or not.</param>
        void ClearVdaStateInfo(bool simulatedMode);
    }
}
