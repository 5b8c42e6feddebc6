/*
 * Reads properties from a Windows Installer package file with the installer's own UI switched off.
 * OpenPackage silences the UI, remembering the previous level, and opens the package into a shared
 * handle. GetPackageProperty reads through that handle, and ClosePackage or Dispose restores the
 * UI level and releases the handle. An open therefore has to come before any read and be paired
 * with a close.
 */
using System;
using System.Text;
using Obrotro.ObrotroRegistryKey;

namespace Obrotro.VersionRepository
{
    internal class MsiSupport
    {
        private InstallUiLevel m_OldUiLevel;
        
        public uint OpenPackage(string callersPackagePath, bool ignoreMachineState)
        {
            //remember the old value of the UI level
            m_OldUiLevel = SetInternalUi(InstallUiLevel.None, IntPtr.Zero);
            return SafeNativeMethods.MsiOpenPackageEx(callersPackagePath, ignoreMachineState ? 1u : 0u, out m_MsiHandle);
        }

        public uint ClosePackage()
        {
            // 1 is returned when no package is open. The UI level is restored and the handle
            // cleared only in the open case, and the handle stays set if MsiCloseHandle fails.
            uint retVal = 1;
            if (m_MsiHandle != IntPtr.Zero)
            {
                SetInternalUi(m_OldUiLevel, IntPtr.Zero);
                retVal = SafeNativeMethods.MsiCloseHandle(m_MsiHandle);
                if (retVal == 0)
                {
                    m_MsiHandle = IntPtr.Zero;
                }
            }
            return retVal;
        }

        public string GetPackageProperty(string property)
        {
            return GetProductProperty(property);
        }
        
        internal static InstallUiLevel SetInternalUi(InstallUiLevel uiLevel, IntPtr phWindow)
        {
            return (InstallUiLevel) SafeNativeMethods.MsiSetInternalUI((uint) uiLevel, phWindow);
        }

        public string GetProductProperty(string property)
        {
            int valbufSize = 0;
            const int errorSuccess = 0;
            const uint errorMoreData = 234;
            // The first call passes a zero-length buffer to learn the value's length. Any status
            // other than ERROR_MORE_DATA (234), including success on an empty value, yields an
            // empty string.
            uint result = SafeNativeMethods.MsiGetProductProperty(m_MsiHandle, property, new StringBuilder(valbufSize), ref valbufSize);
            if (result != errorMoreData)
            {
                return "";
            }
            // The size grows by one for the terminating null and comes back as the character count
            // without it. A 7-character version gets a buffer of 8 and ToString(0, 7).
            var sb = new StringBuilder(++valbufSize);
            result = SafeNativeMethods.MsiGetProductProperty(m_MsiHandle, property, sb, ref valbufSize);
            if (result != errorSuccess)
            {
                return "";
            }
            return sb.ToString(0, valbufSize);
        }
        
        #region IDisposable Members
        private IntPtr m_MsiHandle = IntPtr.Zero;

        /// <summary>
        /// This has no effect once the handle is zero, so calling it after ClosePackage changes
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_MsiHandle != IntPtr.Zero)
            {
                GC.SuppressFinalize(this);
                if (m_MsiHandle != IntPtr.Zero)
                {
                    ClosePackage();
                }
                m_MsiHandle = IntPtr.Zero;
            }
        }
        #endregion
    }
}
