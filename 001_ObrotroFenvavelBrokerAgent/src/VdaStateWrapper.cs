using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Wrapper class for VdaState.
    /// </summary>
    public class VdaStateWrapper : IVdaStateWrapper
    {
        /// <summary>
        /// Assign Vda State Information.
        /// </summary>
        /// <param name="workerSettings"></param>
        /// <param name="desktopTags"></param>
        /// <param name="highAvailabilityMode"></param>
        public void AssignVdaStateInfo(WorkerSettings workerSettings, string[] desktopTags, bool highAvailabilityMode)
        {
            // Each method forwards straight to the static VdaState, so this instance class exists
            // to put that state behind IVdaStateWrapper.
            VdaState.AssignVdaStateInfo(workerSettings, desktopTags, highAvailabilityMode);
        }

        /// <summary>
        /// Update Vda::Image out of Date.
        /// </summary>
        /// <param name="imageOutOfDate"></param>
        public void UpdateImageOutOfDateVdaStateInfo(bool? imageOutOfDate)
        {
            // Null is passed through as is; the wrapper neither defaults nor validates it.
            VdaState.UpdateImageOutOfDateVdaStateInfo(imageOutOfDate);
        }

        /// <summary>
        /// Register Vda State Information.
        /// </summary>
        /// <param name="registeredMode"></param>
        /// <param name="registeredTime"></param>
        /// <param name="cbpVersion"></param>
        /// <param name="desktopId"></param>
        /// <param name="registeredDdcFqdn"></param>
        /// <param name="brokeredSessionMode"></param>
        /// <param name="siteDiscoveryMethod"></param>
        public void RegisterVdaStateInfo(RegisteredModeValue registeredMode, string registeredTime, CbpVersion cbpVersion, string desktopId, string registeredDdcFqdn, SessionBrokeringMode brokeredSessionMode, FarmDiscoveryMethod siteDiscoveryMethod)
        {
            // Arguments are forwarded in the same order; any reordering must match
            // VdaState.RegisterVdaStateInfo.
            VdaState.RegisterVdaStateInfo(registeredMode, registeredTime, cbpVersion, desktopId, registeredDdcFqdn, brokeredSessionMode, siteDiscoveryMethod);
        }

        /// <summary>
        /// Change Registration.
        /// </summary>
        /// <param name="registeredMode"></param>
        public void ChangeRegisterVdaStateInfo(RegisteredModeValue registeredMode)
        {
            VdaState.ChangeRegisterVdaStateInfo(registeredMode);
        }

        /// <summary>
        /// De-registeration cleanup.
        /// </summary>
        /// <param name="simulatedMode"></param>
        public void DeRegisterVdaStateInfo(bool simulatedMode)
        {
            // VdaState keeps no simulated-mode variant, so simulatedMode is not passed on.
            VdaState.DeRegisterVdaStateInfo();
        }

        /// <summary>
        /// Put registration in/out of High Availability Mode.
        /// </summary>
        /// <param name="haModeActive"></param>
        public void ManageInHighAvailabilityMode(bool haModeActive)
        {
            // No state is kept here, so the toggle is applied wherever VdaState holds it.
            VdaState.ManageInHighAvailabilityMode(haModeActive);
        }

        /// <summary>
        /// Cleanup Vda State Information.
        /// </summary>
        /// <param name="simulatedMode"></param>
        public void ClearVdaStateInfo(bool simulatedMode)
        {
            // Like the deregistration call, simulatedMode is not passed on.
            VdaState.ClearVdaStateInfo();
        }
    }
}
