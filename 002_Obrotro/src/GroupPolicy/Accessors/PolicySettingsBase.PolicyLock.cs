using System;

namespace Obrotro.GroupPolicy.Accessors
{
    public abstract partial class PolicySettingsBase
    {
        internal partial class PolicyLock
        {
            /// <summary>
            /// The Linux registry has no policy critical sections, so no handle is ever held and
            /// there is nothing to give back; only the trace records the release.
            /// </summary>
            private void Dispose(bool disposing)
            {
                Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Dispose({0}), user handle {1}, machine handle {2}", disposing, _userHandle, _machineHandle);
            }
        }
    }
}
