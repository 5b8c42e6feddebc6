/*
 * Adapts a hierarchical node store reached through ISql to the IRegistryKey interface, so code
 * written against registry-style keys can read and write typed values and walk subkeys. Each
 * RegistryKey wraps one ISql node plus a readOnly flag. Subkeys are reached by asking the node for
 * a child and wrapping it in a new RegistryKey: OpenSubkey makes it read-only unless writable is
 * requested, and CreateSubkey always makes it writable. Values travel as DbValue, whose type tag
 * picks the return type in GetValue, while SetValue picks a Put method from the runtime type of
 * the value. Most store failures are logged and become a null or silent return, and Dispose ends
 * in Close, which flushes a writable key before closing its node.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    using Log = Obrotro.Fenvavel.BrokerAgent.Log;
    using System;
    using Microsoft.Win32.SafeHandles;
    using System.Security.AccessControl;
    using Microsoft.Win32;
    using System.Text;
    using Npgsql;



    public class RegistryKey 
        : IRegistryKey, IDisposable
    {
        /// <summary>
        /// Separator that SetValue appends after every element when it flattens a string[] into one
        /// stored string; changing it would make values written under the old separator read
        /// differently.
        /// </summary>
        public static string MULTI_STRING_DELIMITER = "{3F3D9262-AC82-4187-BC6C-20A51CB8352C}";

        /// <summary>
        /// The wrapped store node that every read, write, child lookup and close in this class goes
        /// through; the constructor logs a null node but keeps it anyway.
        /// </summary>
        private ISql key;

        /// <summary>
        /// When true, CreateSubkey, SetValue, DeleteValue, DeleteSubkey and DeleteSubkeyTree throw
        /// before touching the store, and Close skips the flush.
        /// </summary>
        private bool readOnly;

        public RegistryKey(ISql key) : this(key, false)
        {
        }

        /// <summary>
        /// Lock object used only by Dispose, so that the null check on key and the call to Close
        /// run together.
        /// </summary>
        private object monitor = new object();

        public RegistryKey(ISql key, bool readOnly)
        {
            if (key == null)
            {
                Log.Registry.TraceError("RegistryKey(), key is null");
            }

            this.key = key;
            this.readOnly = readOnly;
        }

        public IRegistryKey CreateSubkey(string name)
        {
            return this.CreateSubkey(name, false);
        }

        /// <summary>
        /// Returns null, not an exception, when the store gives no child node or when the flush
        /// fails; volatileKey does not change the result.
        /// </summary>
        public IRegistryKey CreateSubkey(string name, bool volatileKey)
        {
            if (this.readOnly)
            {
                throw new Exception("Key is readOnly");
            }

            if (string.IsNullOrEmpty(name))
            {
                // The same instance is handed back, so closing or disposing the result also closes
                // this key.
                return this;
            }

            ISql subkey = key.Node(name);
            if (subkey == null)
            {
                return null;
            }

            try
            {
                // The child is flushed before it is wrapped, so a failure to create it surfaces
                // here and is logged instead of appearing on a later write.
                subkey.Flush();

                return new RegistryKey(subkey, false);
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.CreateSubkey: Failed to create sub key {0}. Error: {1}", name, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.CreateSubkey: Failed to create sub key {0}. Error: {1}", name, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }

            return null;
        }

        /// <summary>
        /// The permission, option and security arguments in this overload and the next two are
        /// ignored; all of them create a plain writable subkey.
        /// </summary>
        public IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            return this.CreateSubkey(name);
        }

        public IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions registryOptions)
        {
            return this.CreateSubkey(name);
        }

        public IRegistryKey CreateSubkey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions registryOptions, RegistrySecurity security)
        {
            return this.CreateSubkey(name);
        }

        public IRegistryKey OpenSubkey(string subkeyName)
        {
            return this.OpenSubkey(subkeyName, false);
        }

        /// <summary>
        /// Returns a new wrapper only when NodeExists reports the child; a missing child or any
        /// store failure gives null, so callers must check the result.
        /// </summary>
        public IRegistryKey OpenSubkey(string subkeyName, bool writable)
        {
            if (string.IsNullOrEmpty(subkeyName))
            {
                Log.Registry.TraceError("RegistryKey.OpenSubkey: subkeyName is null or empty");
                // An empty name returns this same object rather than a new wrapper, so disposing
                // the result closes the current key too.
                return this;
            }

            if (writable == true)
            {
                Log.Registry.TraceInformation("RegistryKey.OpenSubkey: open writable, key is '{0}', subkey is '{1}'", key.Name(), subkeyName);
            }

            try
            {
                if (key.NodeExists(subkeyName))
                {
                    Log.Registry.TraceInformation("RegistryKey.OpenSubkey: open key is '{0}', subkey is '{1}'", key.Name(), subkeyName);
                    // The readOnly flag is the inverse of writable, so the default
                    // OpenSubkey(name) yields a key that rejects every write and delete.
                    return new RegistryKey(key.Node(subkeyName), !writable);
                }
                else
                {
                    Log.Registry.TraceInformation("RegistryKey.OpenSubkey: KeyNodeExists returns null");
                }
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.CreateSubkey: Failed to create sub key {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
                return null;
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.OpenSubkey: Failed to open sub key {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }

            return null;
        }

        /// <summary>
        /// Access control is not modelled by the store, so this always returns null and
        /// SetAccessControl does nothing.
        /// </summary>
        public RegistrySecurity GetAccessControl()
        {
            // Not supported
            return null;
        }

        public void SetAccessControl(RegistrySecurity registrySecurity)
        {
            // Not supported
        }

        public object GetValue(string valueName)
        {
            return GetValue(valueName, null);
        }

        /// <summary>
        /// The stored type tag decides the returned CLR type: DWORD gives int, SZ gives string,
        /// MultiSZ gives string[], Binary gives byte[]; a missing value gives defaultValue.
        /// </summary>
        public object GetValue(string valueName, object defaultValue)
        {
            if (string.IsNullOrEmpty(valueName))
            {
                // A null or empty name maps to the fixed value name "(Default)", matching SetValue
                // and DeleteValue, so all three act on the same entry.
                valueName = "(Default)";
            }

            DbValue dbValue = key.Get(valueName, null);

            if (dbValue.value == null)
            {
                return defaultValue;
            }

            if (dbValue.type == DbValue.Type.DWORD)
            {
                return (int)dbValue.value;
            }

            if (dbValue.type == DbValue.Type.SZ)
            {
                return (string)dbValue.value;
            }

            if (dbValue.type == DbValue.Type.MultiSZ)
            {
                return (string[])dbValue.value;
            }

            if (dbValue.type == DbValue.Type.Binary)
            {
                return (byte[])dbValue.value;
            }

            // Unlike GetValueKind, which answers Unknown, an unrecognised type tag here raises an
            // exception.
            throw new InvalidOperationException("Unknown value type");
        }

        public object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            return GetValue(valueName, defaultValue);
        }

        /// <summary>
        /// Unlike GetValue, an empty name is passed to Get unchanged rather than mapped to
        /// "(Default)", and an unrecognised type tag gives Unknown instead of throwing.
        /// </summary>
        public RegistryValueKind GetValueKind(string valueName)
        {
            DbValue dbValue = key.Get(valueName, null);

            if (dbValue.value == null)
            {
                return RegistryValueKind.Unknown;
            }

            if (dbValue.type == DbValue.Type.DWORD)
            {
                return RegistryValueKind.DWord;
            }

            if (dbValue.type == DbValue.Type.SZ)
            {
                return RegistryValueKind.String;
            }

            if (dbValue.type == DbValue.Type.MultiSZ)
            {
                return RegistryValueKind.MultiString;
            }

            if (dbValue.type == DbValue.Type.Binary)
            {
                return RegistryValueKind.Binary;
            }

            return RegistryValueKind.Unknown;
        }

        /// <summary>
        /// Dispatch uses the exact runtime type, so only int, enum, long, bool, double, byte[],
        /// string and string[] are accepted; any other type, such as short or a List of strings,
        /// throws.
        /// </summary>
        public void SetValue(string valueName, object value)
        {
            if (string.IsNullOrEmpty(valueName))
            {
                valueName = "(Default)";
            }

            // The name is normalised before the read-only check, but nothing is written when the
            // key is read-only.
            if (readOnly)
            {
                throw new InvalidOperationException("Key is readOnly");
            }

            if (value.GetType() == typeof(int) || value.GetType().IsEnum == true)
            {
                // An enum is unboxed straight to int, so the value stored is its underlying
                // number, not its name.
                key.PutInt(valueName, (int)value);
            }
            else if (value.GetType() == typeof(long))
            {
                key.PutLong(valueName, (long)value);
            }
            else if (value.GetType() == typeof(bool))
            {
                key.Putbool(valueName, (bool)value);
            }
            else if (value.GetType() == typeof(double))
            {
                key.PutDouble(valueName, (double)value);
            }
            else if (value.GetType() == typeof(byte[]))
            {
                key.PutByteArray(valueName, (byte[])value);
            }
            else if (value.GetType() == typeof(string))
            {
                key.Put(valueName, (string)value);
            }
            else if (value.GetType() == typeof(string[]))
            {
                // The array is flattened into one string with the separator after every element,
                // so { "a", "b" } is stored as "a", separator, "b", separator, and the last
                // element is also followed by a separator.
                string[] values = value as string[];

                StringBuilder builder = new StringBuilder();

                if (values.Length > 0)
                {
                    foreach (string str in values)
                    {
                        builder.Append(str);
                        builder.Append(MULTI_STRING_DELIMITER);
                    }
                }
                else
                {
                    // This record has a length of zero. So just add delimiter like what win32 does
                    builder.Append(MULTI_STRING_DELIMITER);
                }

                // The flattened string goes through the same Put used for plain strings, so this
                // method by itself records no tag marking it as a multi-string.
                key.Put(valueName, builder.ToString());
            }
            else
            {
                throw new InvalidOperationException("Unknown value type");
            }
        }

        /// <summary>
        /// valueKind is ignored; the stored type follows the runtime type of value exactly as in
        /// the two-argument overload.
        /// </summary>
        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            this.SetValue(valueName, value);
        }

        public void DeleteValue(string valueName)
        {
            if (string.IsNullOrEmpty(valueName))
            {
                valueName = "(Default)";
            }

            if (readOnly)
            {
                throw new InvalidOperationException("Key is readOnly");
            }

            Log.Registry.TraceInformation("RegistryKey.DeleteValue: Delete Value, name: {0}", valueName);
            // Remove is called whether or not the value exists, and no failure from it is caught
            // here.
            key.Remove(valueName);
        }

        /// <summary>
        /// Deletes only a childless subkey; a missing subkey is silently skipped, a subkey with
        /// children raises InvalidOperationException to the caller, and every other failure is only
        /// logged.
        /// </summary>
        public void DeleteSubkey(string subkeyName)
        {
            if (readOnly)
            {
                throw new InvalidOperationException("Key is readOnly");
            }

            // Every failure in this block is caught below and only logged, except the
            // has-children exception, which reaches the caller.
            InvalidOperationException hasChildren = null;
            try
            {
                if (key.NodeExists(subkeyName))
                {
                    ISql subKeyToBeDelete = key.Node(subkeyName);
                    if (subKeyToBeDelete != null)
                    {
                        // Per the documentation, it is an error to have a sub key
                        if (subKeyToBeDelete.ChildrenNames().Length > 0)
                        {
                            hasChildren = new InvalidOperationException(string.Format("Key '{0}' has children", subKeyToBeDelete.AbsolutePath()));
                            throw hasChildren;
                        }

                        Log.Registry.TraceInformation("RegistryKey.DeleteSubkey: Delete subkey, name: {0}", subkeyName);
                        // RemoveNode runs only after the child count is found to be zero, so this
                        // path never removes a whole subtree; DeleteSubkeyTree does that.
                        subKeyToBeDelete.RemoveNode();
                    }
                }
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.CreateSubkey: Failed to delete sub key {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            catch (Exception e) when (e != hasChildren)
            {
                Log.Registry.TraceError("RegistryKey.DeleteSubkey: Failed to delete sub key {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        public void DeleteSubkeyTree(string subkeyName)
        {
            DeleteSubkeyTree(subkeyName, false);
        }

        /// <summary>
        /// Removes the named node through RemoveNode without checking for children; store failures
        /// are logged rather than thrown.
        /// </summary>
        public void DeleteSubkeyTree(string subkeyName, bool throwOnMissingValue)
        {
            if (readOnly)
            {
                throw new InvalidOperationException("Key is readOnly");
            }

            try
            {
                if (key.NodeExists(subkeyName))
                {
                    Log.Registry.TraceInformation("RegistryKey.DeleteSubkeyTree: Delete subkeytree, name: {0}", subkeyName);
                    key.Node(subkeyName).RemoveNode();
                }
                else if (throwOnMissingValue)
                {
                    // This exception is raised inside the try, so the general handler below
                    // catches and logs it, and the caller sees a normal return even when
                    // throwOnMissingValue is true.
                    throw new InvalidOperationException("Key is missing");
                }
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.CreateSubkey: Failed to delete sub key {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.DeleteSubkeyTree: Failed to delete sub key tree {0}. Error: {1}", subkeyName, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        public string Name
        {
            get
            {
                return key.Name();
            }
        }

        /// <summary>
        /// A writable key is flushed before its node is closed, so pending writes reach the store;
        /// any failure in either step is logged and not rethrown.
        /// </summary>
        public void Close()
        {
            try
            {
                if (!readOnly)
                {
                    key.Flush();

                }
                key.Close();
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.Close: Failed to close registry key. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.Close: Failed to close registry key. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /// <summary>
        /// Change notification is not supported: this returns true at once without waiting, and
        /// AbortWait does nothing.
        /// </summary>
        public bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter)
        {
            // Not supported
            return true;
        }

        public void AbortWait()
        {
            // Not supported
        }

        // -- Dispose pattern -----------------------------------------------

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work, taking the lock and closing the node when one is
        /// held; with no finalizer in the class, the false path is a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this.monitor)
                {
                    if (this.key != null)
                    {
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the child names from the store, or null when the call fails, so an empty array
        /// and a failure are distinct results.
        /// </summary>
        public string[] GetSubkeyNames()
        {
            try
            {
                return key.ChildrenNames();
            }
            catch (NpgsqlException e)
            {
                Log.Registry.TraceError("RegistryKey.GetSubkeyNames: Call failed. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.GetSubkeyNames: Call failed. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }

            return null;
        }

        /// <summary>
        /// Same contract as GetSubkeyNames, but every exception type goes to one handler; a failure
        /// returns null.
        /// </summary>
        public string[] GetValueNames()
        {
            try
            {
                return key.Keys();
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("RegistryKey.GetValueNames: Call failed. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }

            return null;
        }

        public override string ToString()
        {
            // Guards against a null node so that a key built from a null ISql can still be
            // printed.
            return string.Format("RegistryKey [{0}]", key == null ? "<NULL>" : key.AbsolutePath());
        }

        /// <summary>
        /// No operating-system handle stands behind a store node, so this is always null.
        /// </summary>
        public SafeRegistryHandle Handle
        {
            get
            {
                return null;
            }
        }
    }
}
