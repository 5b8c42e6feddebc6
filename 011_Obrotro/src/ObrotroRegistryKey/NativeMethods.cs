/*
 * Declares the advapi32 registry functions and the predefined root key values used by
 * Win32RegistryKey and SafeRegistryHandle. Each import returns the native status code, 0 on
 * success, which callers check instead of catching exceptions. Opened or created keys come back as
 * SafeRegistryHandle out parameters, so they are closed on release. RegQueryInfoKey alone has a
 * managed body, which sizes an optional class-name buffer before the native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.ObrotroRegistryKey
{
    internal static class NativeMethods
    {
        /// <summary>
        /// unchecked permits casting these literals, which exceed int.MaxValue, to int; the
        /// IntPtr(int) constructor then sign-extends them in a 64-bit process.
        /// </summary>
        public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        public static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

        /// <summary>
        /// SafeRegistryHandle.RegNotifyChangeKeyValue binds to this overload because it passes a
        /// RegistryNotifyFilters value rather than a NotifyFilter.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern uint RegNotifyChangeKeyValue(SafeHandle regKeyHandle, [MarshalAs(UnmanagedType.Bool)] bool watchSubtree, RegistryNotifyFilters notifyFilter, SafeWaitHandle eventHandle, [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

        /// <summary>
        /// On success the opened subkey arrives through subKeyHandle as an owning handle that the
        /// marshaller creates.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegOpenKeyEx(SafeRegistryHandle regKeyHandle, [MarshalAs(UnmanagedType.LPWStr)] string subkey, uint options, RegistryAccessRights samDesired, out SafeRegistryHandle subKeyHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegCreateKeyEx(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.LPWStr)] string subKey, int reserved, String lpClass, int option, RegistryAccessRights samDesired, IntPtr lpSecurityAttributes, out SafeRegistryHandle hkResult, out int disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegDeleteKeyEx(SafeRegistryHandle hkey, [MarshalAs(UnmanagedType.LPWStr)] string subKey, RegistryAccessRights samDesired, int reserved);

        /// <summary>
        /// Fails if the named subkey has subkeys of its own; RegDeleteTree below removes the whole
        /// subtree instead.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegDeleteKey(SafeRegistryHandle hkey, [MarshalAs(UnmanagedType.LPWStr)] string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegDeleteTree(SafeRegistryHandle hkey, [MarshalAs(UnmanagedType.LPWStr)] string subKey);

        /// <summary>
        /// Passing lpcbClass 0 skips the buffer and sends null, so no class name is requested;
        /// otherwise a builder of that capacity receives it. lpClass is never null afterward:
        /// Win32RegistryKey passes 0 and gets an empty builder plus the subkey and value counts and
        /// the longest name lengths.
        /// </summary>
        public static uint RegQueryInfoKey(SafeRegistryHandle hkey, out StringBuilder lpClass, ref uint lpcbClass, IntPtr reserved, out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            StringBuilder buffer = lpcbClass == 0 ? null : new StringBuilder((int)lpcbClass);
            uint result = RegQueryInfoKeyNative(hkey, buffer, ref lpcbClass, reserved, out lpcSubKeys, out lpcbMaxSubKeyLen, out lpcbMaxClassLen, out lpcValues, out lpcbMaxValueNameLen, out lpcbMaxValueLen, out lpcbSecurityDescriptor, lpftLastWriteTime);
            lpClass = buffer ?? new StringBuilder();
            return result;
        }

        /// <summary>
        /// EntryPoint maps this private import to the native RegQueryInfoKey so the managed wrapper
        /// above can keep that name.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKey", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegQueryInfoKeyNative(SafeRegistryHandle hkey, StringBuilder lpClass, ref uint lpcbClass, IntPtr reserved, out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

        /// <summary>
        /// Win32RegistryKey calls this first with null lpData to learn the type and byte size, then
        /// again with a buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegQueryValueEx(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.LPWStr)] string valueName, IntPtr reserved, out Microsoft.Win32.RegistryValueKind lpType, byte[] lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegSetValueEx(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.LPWStr)] string valueName, int reserved, Microsoft.Win32.RegistryValueKind type, byte[] data, int cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegDeleteValue(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.LPWStr)] string valueName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegNotifyChangeKeyValue(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree, NotifyFilter dwNotifyFilter, SafeWaitHandle hEvent, [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

        /// <summary>
        /// lpcbName is the capacity in characters on input and the name length on output, so
        /// callers reset it before each index.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegEnumKeyEx(SafeRegistryHandle hkey, uint index, StringBuilder lpName, ref uint lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, out long lpftLastWriteTime);

        /// <summary>
        /// Only the name is fetched; IntPtr.Zero for the type and data pointers means those are not
        /// requested.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegEnumValue(SafeRegistryHandle hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcValueName, IntPtr lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);
    }
}
