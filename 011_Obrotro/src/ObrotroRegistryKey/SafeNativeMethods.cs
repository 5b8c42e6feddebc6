using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// Windows Installer imports. They return Win32 or installer error codes, the same numbers
    /// listed in ErrorCode.
    /// </summary>
    internal class SafeNativeMethods
    {
        private const string MsiDll = "MSI.dll";

        /// <summary>
        /// The MsiSetInternalUI function sets the user interface level for
        /// the installation session and the owner window to use for user
        /// interface elements.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode)]
        internal static extern uint MsiSetInternalUI(uint dwUiLevel, IntPtr phWnd);

        /// <summary>
        /// The MsiOpenPackageEx function opens a Windows Installer package.
        /// The first parameter can specify either a product GUID, or the
        /// path to an installer package on disk. Execute the MsiCloseHandle
        /// function when you are finished using the handle returned by this
        /// function.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenPackageEx(string szPackagePath, uint dwOptions, out IntPtr hProduct);

        /// <summary>
        /// The MsiGetProductProperty function gets product information for
        /// installed applications. This function cannot be used to retrieve
        /// property information for products that are advertised or being
        /// installed.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductProperty(IntPtr hProduct, string szProperty, System.Text.StringBuilder lpValueBuf, ref Int32 pcchValueBuf);

        /// <summary>
        /// The MsiCloseHandle function closes an open installer handle.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode)]
        internal static extern uint MsiCloseHandle(IntPtr handle);
    }
}
