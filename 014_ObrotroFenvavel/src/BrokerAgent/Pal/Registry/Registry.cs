/*
 * Gives registry-style access backed by PgSql. The CurrentUser, LocalMachine and ClassesRoot
 * properties each create their root key on first access and cache it until Close. GetValue and
 * SetValue take a full name such as "HKLM/Software/Foo", pick the root from its prefix and open
 * the rest as a subkey. That subkey is closed in a finally block after one read or write.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public class Registry : IRegistry
    {
        private static String HKLM = "HKLM";
        private static String HKCU = "HKCU";

        private IRegistryKey hkcu = null;
        private IRegistryKey hklm = null;
        private IRegistryKey hkcr = null;

        public IRegistryKey CurrentUser
        {
            get
            {
                // The same object is returned on every access until Close resets the field.
                if (null == hkcu) hkcu = new RegistryKey(PgSql.UserRoot(), false);
                return hkcu;
            }
        }

        public IRegistryKey LocalMachine
        {
            get
            {
                if (null == hklm) hklm = new RegistryKey(PgSql.SystemRoot(), false);
                return hklm;
            }
        }

        /// <summary>
        /// HKLM\Software\Classes, as on the platform the code comes from.
        /// </summary>
        public IRegistryKey ClassesRoot
        {
            get
            {
                if (null == hkcr) hkcr = new RegistryKey(new PgSql("/HKLM/Software/Classes"), false);
                return hkcr;
            }
        }

        public IRegistryKey CurrentConfig { get; }
        public IRegistryKey DynData { get; }
        public IRegistryKey PerformanceData { get; }
        public IRegistryKey Users { get; }

        /// <summary>
        /// Closes and forgets each cached root, so the next property access builds a fresh one.
        /// </summary>
        public void Close()
        {
            if (null != hkcu)
            {
                hkcu.Close();
                hkcu = null;
            }
            if (null != hklm)
            {
                hklm.Close();
                hklm = null;
            }
            if (null != hkcr)
            {
                hkcr.Close();
                hkcr = null;
            }
        }

        // KeyForName returned the key for the given name.
        private IRegistryKey KeyForName(String keyName, Boolean writable)
        {
            IRegistryKey parent = null;
            // HKCU is tested first. A name that starts with neither prefix yields null, which
            // makes GetValue return null and both SetValue overloads do nothing.
            if (keyName.StartsWith(HKCU)) parent = CurrentUser;
            else if (keyName.StartsWith(HKLM)) parent = LocalMachine;

            if (null == parent) return parent;

            int separator = keyName.IndexOf('/');
            String path = "";
            // Example: "HKLM/Software/Foo" has its first slash at index 4, giving "Software/Foo".
            // "HKLM" and "HKLM/" both leave the path empty, and that empty path is what OpenSubkey
            // receives.
            if (separator > 0 && separator < keyName.Length - 1) path = keyName.Substring(separator + 1);

            return parent.OpenSubkey(path, writable);
        }

        // GetValue returns null if the key cannot be opened.
        public Object GetValue(String keyName, String valueName, Object defaultValue)
        {
            IRegistryKey key = KeyForName(keyName, false);
            if (null == key) return null;
            try
            {
                return key.GetValue(valueName, defaultValue);
            }
            finally
            {
                key.Close();
            }
        }

        public void SetValue(String keyName, String valueName, Object value)
        {
            // The key is opened with the writable flag set and is closed even when the write
            // throws.
            IRegistryKey key = KeyForName(keyName, true);
            if (null == key) return;
            try
            {
                key.SetValue(valueName, value);
            }
            finally
            {
                key.Close();
            }
        }

        public void SetValue(String keyName, String valueName, Object value, RegistryValueKind valueKind)
        {
            IRegistryKey key = KeyForName(keyName, true);
            if (null == key) return;
            try
            {
                key.SetValue(valueName, value, valueKind);
            }
            finally
            {
                key.Close();
            }
        }
    }
}
