/*
 * Disposable registry key offering RegistryKey's create, open, value, delete, enumeration and
 * access-control calls, with each subkey call returning another IRegistryKey; it adds
 * WaitForKeyValuesChange, which watches the key for the changes chosen by RegistryNotifyFilters,
 * and AbortWait.
 */
using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    /// <summary>
    /// A registry key as RegistryKey offers it.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubkey(string name);
        IRegistryKey CreateSubkey(string name, bool volatileKey);
        IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck);
        IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions registryOptions);
        /// <summary>
        /// The RegistrySecurity passed here becomes the new key's access control as it is created,
        /// whereas SetAccessControl changes the rules of a key that already exists.
        /// </summary>
        IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions registryOptions, RegistrySecurity security);

        IRegistryKey OpenSubkey(string subkeyName);
        IRegistryKey OpenSubkey(string subkeyName, bool writable);

        RegistrySecurity GetAccessControl();
        void SetAccessControl(RegistrySecurity registrySecurity);

        object GetValue(string valueName);
        object GetValue(string valueName, object defaultValue);
        object GetValue(string valueName, object defaultValue, RegistryValueOptions options);
        RegistryValueKind GetValueKind(string valueName);

        void SetValue(string valueName, object value);
        void SetValue(string valueName, object value, RegistryValueKind valueKind);

        void DeleteValue(string valueName);
        void DeleteSubkey(string subkeyName);
        void DeleteSubkeyTree(string subkeyName);
        void DeleteSubkeyTree(string subkeyName, bool throwOnMissingValue);

        string[] GetSubkeyNames();
        string[] GetValueNames();

        string Name { get; }
        SafeRegistryHandle Handle { get; }

        void Close();

        /// <summary>
        /// watchSubtree extends the watch to subkeys; filter may combine flags, for example
        /// ValueChange | NameChange, which is 0x4 | 0x1 = 0x5.
        /// </summary>
        bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter);
        void AbortWait();
    }
}
