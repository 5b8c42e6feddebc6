using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// Carries only a message. It is not thrown anywhere in this code.
    /// </summary>
    internal class RegKeyDeletedException : Exception
    {
        public RegKeyDeletedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Wraps one native key handle. Every member except GetValue(string) and the three-argument
    /// SetValue takes m_LockObject.
    /// </summary>
    internal class Win32RegistryKey : IRegistryKey, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Win32RegistryKey"/> class.
        /// This method will create a new instance of the <c>Win32RegistryKey</c>
        /// class that representes the <b>top level</b> registry keys. It is
        /// intended to support the static classes <c>LocalMachine</c> etc.
        /// </summary>
        /// <param name="root">The name of the key.</param>
        internal Win32RegistryKey(RegistryRoot root)
        {
            SafeRegistryHandle nativeKeyHandle;
            IntPtr nativeRootKey;

            // A root with no entry in the map throws ArgumentException.
            if (m_RegistryRootToClassName.TryGetValue(root, out nativeRootKey))
            {
                // ownsHandle is false, so the predefined root is never closed through this
                // wrapper.
                nativeKeyHandle = new SafeRegistryHandle(nativeRootKey, false);
            }
            else
            {
                throw new ArgumentException("Unrecognised registry root");
            }

            // Don't take ownership as it is the root
            m_NativeKeyHandle = nativeKeyHandle;
        }

        /// <summary>
        /// callersKeyName is accepted but not stored, so the wrapper keeps no record of its path.
        /// </summary>
        private Win32RegistryKey(SafeRegistryHandle nativeKey, string callersKeyName)
        {
            if (nativeKey == null)
            {
                throw new ArgumentNullException("nativeKey");
            }

            m_NativeKeyHandle = nativeKey;
        }

        /// <summary>
        /// Returns null only when no handle object came back from the native call.
        /// </summary>
        private static Win32RegistryKey WrapRegistryKey(SafeRegistryHandle nativeSubKey, string keyName)
        {
            if (nativeSubKey != null)
            {
                return new Win32RegistryKey(nativeSubKey, keyName);
            }

            return null;
        }

        /// <summary>
        /// Creates a new subkey.
        /// </summary>
        /// <param name="name">The name of the subkey to create.</param>
        /// <returns>If the operation succeeds, this method returns a <see cref="IRegistryKey"/> instance for the new sub key.</returns>
        /// <exception cref="System.ArgumentException">Native registry subkey open failed.</exception>
        public IRegistryKey CreateSubkey(string name)
        {
            // A null or empty name returns this same key, not a new one.
            if (String.IsNullOrEmpty(name))
            {
                return this;
            }

            lock (m_LockObject)
            {
                SafeRegistryHandle nativeSubKey;
                int disp;

                // The call opens the key if it already exists. Option 0 makes a newly created key
                // non-volatile, and Wow6464 selects the 64-bit view even from a 32-bit process.
                var result = NativeMethods.RegCreateKeyEx(m_NativeKeyHandle,
                                                          name,
                                                          0,
                                                          string.Empty,
                                                          0,
                                                          RegistryAccessRights.Delete |
                                                          RegistryAccessRights.ReadControl |
                                                          RegistryAccessRights.WriteAccessControl |
                                                          RegistryAccessRights.WriteOwner |

                                                          RegistryAccessRights.QueryValue |
                                                          RegistryAccessRights.SetValue |
                                                          RegistryAccessRights.CreateSubKey |
                                                          RegistryAccessRights.EnumerateSubKey |
                                                          RegistryAccessRights.Notify |
                                                          RegistryAccessRights.CreateLink |
                                                          RegistryAccessRights.Wow6464, IntPtr.Zero, out nativeSubKey, out disp);

                // The native error code is included in the message. On success the new handle is
                // owned by the returned wrapper.
                if (result != 0)
                {
                    throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "CreateSubkey: Native registry subkey '{0}' open failed: {1}", name, result), "name");
                }

                return WrapRegistryKey(nativeSubKey, name);
            }
        }

        /// <summary>
        /// Retrieves a subkey as read-only.
        /// </summary>
        /// <param name="subkeyName">The name or path of the subkey to open as read-only.</param>
        /// <returns>
        /// A <see cref="IRegistryKey"/> representing the requested
        /// registry sub key if the operation succeeds.
        /// </returns>
        /// <exception cref="ArgumentException">Path doesn't exist or could not be opened with the correct access
        /// rights.</exception>
        public IRegistryKey OpenSubkey(string subkeyName)
        {
            return OpenSubkey(subkeyName, false);
        }


        /// <summary>
        /// Retrieves a subkey with an indication of the access rights required for the opertion.
        /// </summary>
        /// <param name="subkeyName">The name or path of the subkey to open.</param>
        /// <param name="writable">If <see langword="true" />, open the key for
        /// read-write access.</param>
        /// <returns>A <see cref="IRegistryKey"/> representing the
        /// requested subkey if the operation succeeds.</returns>
        /// <exception cref="ArgumentException">Path doesn't exist or could not be opened with the correct access
        /// rights.</exception>
        public IRegistryKey OpenSubkey(String subkeyName, bool writable)
        {
            // A null or empty name returns this same key.
            if (String.IsNullOrEmpty(subkeyName))
            {
                return this;
            }

            lock (m_LockObject)
            {
                // Read-only access is Read; writable access adds Write. Both also get Wow6464 so
                // the 64-bit view is used.
                RegistryAccessRights access = writable ? RegistryAccessRights.Read | RegistryAccessRights.Write : RegistryAccessRights.Read;
                SafeRegistryHandle nativeSubKey;
                var result = NativeMethods.RegOpenKeyEx(m_NativeKeyHandle, subkeyName, 0, access | RegistryAccessRights.Wow6464, out nativeSubKey);

                if (result != 0)
                {
                    throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Native registry subkey '{0}' of '{1}' open failed: {2}", subkeyName, String.Empty, result), "subkeyName");
                }

                return WrapRegistryKey(nativeSubKey, subkeyName);
            }
        }

        /// <summary>
        /// Retrieves the value associated with the specified name.
        /// </summary>
        /// <param name="valName">The name of the value to retrieve. This string is not case-sensitive.</param>
        /// <returns>If the name/value pair does not exist, it returns a null reference (Nothing in Visual Basic); otherwise, the value associated with name.</returns>
        /// <remarks>Note that no partial or wild card matches are made. The method will also return null if the value cannot be retrieved or found.</remarks>
        public object GetValue(String valName)
        {
            // The first query only measures the data size. The lock is not taken here; the
            // overload with a default value wraps this call in the lock.
            int valueDataByteSize = 0;
            object result = null;

            // Get space for the buffer.
            RegistryValueKind type;
            NativeMethods.RegQueryValueEx(m_NativeKeyHandle, valName, IntPtr.Zero, out type, null, ref valueDataByteSize);
            // A size of 0 covers both a missing value and an empty one, and both return null.
            if (valueDataByteSize == 0)
            {
                return null;
            }

            // Get the real data
            byte[] data = new byte[valueDataByteSize];
            if (NativeMethods.RegQueryValueEx(m_NativeKeyHandle, valName, IntPtr.Zero, out type, data, ref valueDataByteSize) == 0)
            {
                // Data of kind Unknown yields null even though it was read.
                if (type != RegistryValueKind.Unknown)
                {
                    result = ConvertByteToObject(type, data);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts raw registry bytes into a .NET object according to the value kind.
        /// </summary>
        private static object ConvertByteToObject(RegistryValueKind type, byte[] data)
        {
            object result;
            switch (type)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    // Strings are UTF-16 and include a terminating NUL, which TrimEnd removes. For
                    // example, "ab" is stored as 6 bytes and comes back as "ab".
                    result = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    break;

                case RegistryValueKind.DWord:
                    result = BitConverter.ToInt32(data, 0);
                    break;

                case RegistryValueKind.QWord:
                    result = BitConverter.ToInt64(data, 0);
                    break;

                case RegistryValueKind.MultiString:
                    // Multi-strings end with two UTF-16 NULs, which take 4 bytes and are cut off
                    // before the split. For example, "a\0b\0\0" is 10 bytes; the first 6 bytes
                    // give "a\0b", which splits into { "a", "b" }.
                    result = data.Length < 4 ? new string[0] : Encoding.Unicode.GetString(data, 0, data.Length - 4).Split('\0');
                    break;

                // Binary data and any other kind is returned as the raw byte array.
                default:
                    result = data;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Retrieves the specified value, returning defaultValue if the value doesn't exist.
        /// </summary>
        /// <param name="valueName">The name of the value to retrieve. This string is
        /// not case-sensitive.</param>
        /// <param name="defaultValue">The value to return if valueName does not exist.</param>
        /// <returns>If the name/value pair does not exist, it returns defaultValue; otherwise, the value associated with name.</returns>
        public object GetValue(String valueName, object defaultValue)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                // Any value that reads back as null, including empty data, also produces
                // defaultValue.
                return GetValue(valueName) ?? defaultValue;
            }
        }

        /// <summary>
        /// Retrieves the type of a value.
        /// </summary>
        /// <param name="valueName">The value to retrieve the type for.</param>
        /// <returns>The registry data type of the value.</returns>
        public RegistryValueKind GetValueKind(string valueName)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                int requestedDataLength = 0;
                RegistryValueKind type;
                // Only the type is wanted, and the native return code is ignored.
                NativeMethods.RegQueryValueEx(m_NativeKeyHandle, valueName, IntPtr.Zero, out type, null, ref requestedDataLength);

                return type;
            }
        }

        /// <summary>
        /// Sets the specified name/value pair in the key.
        /// </summary>
        /// <param name="valueName">The name of the value to store.</param>
        /// <param name="value">The data to be stored.</param>
        public void SetValue(String valueName, object value)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }
                // This overload always writes a String, so value must be a string.
                if (!SetValue(valueName, value, RegistryValueKind.String))
                {
                    throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Native registry value '{0}' write failed", valueName), "valueName");
                }
            }
        }

        /// <summary>
        /// Sets the specified name/value pair in the key.
        /// </summary>
        /// <param name="valName">The name of the value to store.</param>
        /// <param name="value">The data to be stored.</param>
        /// <param name="type">The registry data type to use when storing the data.</param>
        /// <returns><see langword="false" /> if the data type is not supported or the value could not be written; otherwise, <see langword="true" />.</returns>
        public bool SetValue(String valName, object value, RegistryValueKind type)
        {
            // A null value writes nothing and still returns true.
            if (value != null)
            {
                byte[] dataToWrite = null;
                switch (type)
                {
                    case RegistryValueKind.String:
                        // No terminating NUL is appended to the encoded string.
                        dataToWrite = Encoding.Unicode.GetBytes((string)value);
                        break;

                    case RegistryValueKind.DWord:
                        // The int is stored as its four bytes. For example, 5 stays 5 and -3
                        // stays -3.
                        dataToWrite = BitConverter.GetBytes((int)value);
                        break;

                    case RegistryValueKind.MultiString:
                        IEnumerable<string> mstring = (IEnumerable<string>)value;
                        // For example, { "a", "b" } becomes "a\0b\0\0", which ends with the double
                        // NUL terminator.
                        string msz = String.Join("\0", mstring.ToArray()) + "\0\0";
                        dataToWrite = Encoding.Unicode.GetBytes(msz);
                        break;
                }

                // Kinds without a case above, including QWord and Binary, leave dataToWrite null
                // and return false.
                if (dataToWrite != null)
                {
                    if (NativeMethods.RegSetValueEx(m_NativeKeyHandle, valName, 0, type, dataToWrite, dataToWrite.Length) != 0)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="valueName">The name of the value to be deleted.</param>
        public void DeleteValue(string valueName)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                // The return code is discarded, so deleting a value that does not exist does not
                // throw.
                NativeMethods.RegDeleteValue(m_NativeKeyHandle, valueName);
            }
        }

        /// <summary>
        /// Deletes the specified subkey.
        /// </summary>
        /// <param name="subkeyName">The subkey to delete.</param>
        public void DeleteSubkey(String subkeyName)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                // RegDeleteKey removes only a key without subkeys. Its result is discarded, so a
                // failure is silent.
                NativeMethods.RegDeleteKey(m_NativeKeyHandle, subkeyName);
            }
        }

        /// <summary>
        /// Recursively deletes a subkey and any child subkeys.
        /// </summary>
        /// <param name="subkeyName">The subkey to delete. This string is not case-sensitive.</param>
        public void DeleteSubkeyTree(string subkeyName)
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                // RegDeleteTree removes the subkey and everything beneath it. Its result is
                // discarded.
                NativeMethods.RegDeleteTree(m_NativeKeyHandle, subkeyName);
            }
        }

        /// <summary>
        /// Retrieves an array of strings that contains all the subkey names.
        /// </summary>
        /// <returns>An array of strings that contains the names of the subkeys for the current key.</returns>
        public string[] GetSubkeyNames()
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }
                string[] names = null;
                StringBuilder className = null;
                uint classLength = 0;

                if (NativeMethods.RegQueryInfoKey(m_NativeKeyHandle, out className, ref classLength, IntPtr.Zero, out uint subKeyCount, out uint maxSubKeyLen, out uint maxClassLen, out uint valueCount, out uint maxValueNameLen, out uint maxValueLen, out uint secDescriptorLen, IntPtr.Zero) == 0)
                {
                    // Returns null, not an empty array, when the key has no subkeys or the query
                    // fails.
                    if (subKeyCount > 0)
                    {
                        var sb = new StringBuilder((int)maxSubKeyLen);
                        names = new String[subKeyCount];
                        for (uint sIndex = 0; sIndex < subKeyCount; sIndex++)
                        {
                            // The maximum length excludes the NUL, hence the +1. The length is
                            // reset on each pass because the call overwrites it with the actual
                            // name length.
                            var nameLength = maxSubKeyLen + 1;
                            // The return code is ignored. If the key changes during enumeration,
                            // an entry may repeat the previous name.
                            NativeMethods.RegEnumKeyEx(m_NativeKeyHandle, sIndex, sb, ref nameLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long _);
                            names[sIndex] = sb.ToString();
                        }
                    }
                }

                return names;
            }
        }

        /// <summary>
        /// Retrieves an array of strings that contains all the value names associated with this key.
        /// </summary>
        /// <returns>An array of strings that contains the value names for the current key.</returns>
        public string[] GetValueNames()
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }
                string[] names = null;
                StringBuilder className = null;
                uint classLength = 0;

                if (NativeMethods.RegQueryInfoKey(m_NativeKeyHandle, out className, ref classLength, IntPtr.Zero, out uint subKeyCount, out uint maxSubKeyLen, out uint maxClassLen, out uint valueCount, out uint maxValueNameLen, out uint maxValueLen, out uint secDescriptorLen, IntPtr.Zero) == 0)
                {
                    // Returns null, not an empty array, when the key has no values or the query
                    // fails.
                    if (valueCount > 0)
                    {
                        var sb = new StringBuilder((int)maxValueNameLen);
                        names = new String[valueCount];
                        for (uint sIndex = 0; sIndex < valueCount; sIndex++)
                        {
                            // The length is reset on each pass because the call replaces it with
                            // the actual length of the name it read.
                            var nameLength = maxValueNameLen + 1;
                            NativeMethods.RegEnumValue(m_NativeKeyHandle, sIndex, sb, ref nameLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                            names[sIndex] = sb.ToString();
                        }
                    }
                }

                return names;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(Object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var key = obj as Win32RegistryKey;
            // Two wrappers are equal only when they hold the same handle object. Two separately
            // opened handles to the same key are not equal.
            return key != null && Equals(m_NativeKeyHandle, key.m_NativeKeyHandle);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            lock (m_LockObject)
            {
                if (m_NativeKeyHandle == null)
                {
                    throw new ObjectDisposedException("nativeKeyhandle");
                }

                return m_NativeKeyHandle.GetHashCode();
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override String ToString()
        {
            lock (m_LockObject)
            {
                return m_NativeKeyHandle?.ToString() ?? base.ToString();
            }
        }

        /// <remarks>
        /// Nothing to dispose. Implemented to support IDisposable.
        /// </remarks>
        public void Dispose()
        {
            // Nothing to dispose
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposal does nothing, so the native handle stays open until the SafeRegistryHandle is
        /// itself released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        private readonly SafeRegistryHandle m_NativeKeyHandle;
        private readonly object m_LockObject = new object();

        internal enum RegistryRoot
        {
            ClassesRoot = 0,
            CurrentConfig,
            CurrentUser,
            DynamicData,
            LocalMachine,
            PerformanceData,
            Users
        }

        /// <summary>
        /// This is an instance field, so every wrapper builds its own copy of the map.
        /// RegistryRoot.DynamicData has no entry here.
        /// </summary>
        private readonly Dictionary<RegistryRoot, IntPtr> m_RegistryRootToClassName = new Dictionary<RegistryRoot, IntPtr>
            {
                {RegistryRoot.ClassesRoot, NativeMethods.HKEY_CLASSES_ROOT},
                {RegistryRoot.CurrentConfig, NativeMethods.HKEY_CURRENT_CONFIG},
                {RegistryRoot.CurrentUser, NativeMethods.HKEY_CURRENT_USER},
                {RegistryRoot.LocalMachine, NativeMethods.HKEY_LOCAL_MACHINE},
                {RegistryRoot.PerformanceData, NativeMethods.HKEY_PERFORMANCE_DATA},
                {RegistryRoot.Users, NativeMethods.HKEY_USERS}
            };
    }
}
