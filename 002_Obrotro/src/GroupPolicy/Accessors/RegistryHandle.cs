/*
 * A SafeHandle for registry keys that treats 0 and -1 as invalid. The internal constructor creates
 * owned handles, while the private one wraps a value it does not own, which is used only for the
 * static LocalMachine handle.
 */
using System;

using Microsoft.Win32.SafeHandles;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// ReleaseHandle closes the underlying key when the handle is owned.
    /// </summary>
    internal class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal RegistryHandle() : base(true)
        {
        }

        /// <summary>
        /// ownsHandle is false, so the runtime never calls ReleaseHandle for this handle.
        /// </summary>
        private RegistryHandle(IntPtr handle) : base(false)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// Shared and never closed, because it is not owned.
        /// </summary>
        internal static readonly RegistryHandle LocalMachine = new RegistryHandle(new IntPtr(unchecked((int)0x80000002)));

        protected override bool ReleaseHandle()
        {
            // RegCloseKey returns 0 on success, so any other result reports a failed release.
            return Obrotro.ObrotroRegistryKey.SafeRegistryHandle.RegCloseKey(handle) == 0;
        }
    }
}
