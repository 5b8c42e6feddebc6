/*
 * Owns or borrows a native registry key handle, closing it through RegCloseKey on release only
 * when it is owned.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.ObrotroRegistryKey
{
    public class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Borrowed root handle: ownsHandle false means releasing it never closes the predefined
        /// key.
        /// </summary>
        internal static readonly SafeRegistryHandle LocalMachine = new SafeRegistryHandle(NativeMethods.HKEY_LOCAL_MACHINE, false);

        /// <summary>
        /// Owning instance that the marshaller creates for out handle parameters.
        /// </summary>
        public SafeRegistryHandle()
            : base(true)
        {
        }

        public SafeRegistryHandle(IntPtr handle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(handle);
        }

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr regKeyHandle);

        /// <summary>
        /// A zero status from RegCloseKey means the handle closed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return (RegCloseKey(handle) == 0);
        }

        /// <summary>
        /// eventHandle must be non-null; returns the native status, 0 on success.
        /// </summary>
        public uint RegNotifyChangeKeyValue(bool watchSubtree, RegistryNotifyFilters notifyFilter, WaitHandle eventHandle, bool asynchronous)
        {
            return NativeMethods.RegNotifyChangeKeyValue(this, watchSubtree, notifyFilter, eventHandle.SafeWaitHandle, asynchronous);
        }
    }
}
