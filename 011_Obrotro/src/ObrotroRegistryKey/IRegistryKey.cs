using System;
using Microsoft.Win32;

namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// Disposing a Win32RegistryKey does not close its native handle.
    /// </summary>
    internal interface IRegistryKey : IDisposable
    {
        /// <summary>
        /// Creates a new subkey.
        /// </summary>
        /// <param name="name">The name of the subkey to create.</param>
        /// <returns>If the operation succeeds, this method returns a <see cref="IRegistryKey"/> instance for the new sub key.</returns>
        /// <exception cref="System.ArgumentException">Native registry subkey open failed.</exception>
        IRegistryKey CreateSubkey(string name);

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
        IRegistryKey OpenSubkey(string subkeyName);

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
        IRegistryKey OpenSubkey(string subkeyName, bool writable);

        /// <summary>
        /// Retrieves the value associated with the specified name.
        /// </summary>
        /// <param name="valueName">The name of the value to retrieve. This string is not case-sensitive.</param>
        /// <returns>If the name/value pair does not exist, it returns a null reference (Nothing in Visual Basic); otherwise, the value associated with name.</returns>
        /// <remarks>Note that no partial or wild card matches are made. The method will also return null if the value cannot be retrieved or found.</remarks>
        object GetValue(String valueName);

        /// <summary>
        /// Retrieves the specified value, returning defaultValue if the value doesn't exist.
        /// </summary>
        /// <param name="valueName">The name of the value to retrieve. This string is
        /// not case-sensitive.</param>
        /// <param name="defaultValue">The value to return if valueName does not exist.</param>
        /// <returns>If the name/value pair does not exist, it returns defaultValue; otherwise, the value associated with name.</returns>
        object GetValue(String valueName, object defaultValue);

        /// <summary>
        /// Retrieves the type of a value.
        /// </summary>
        /// <param name="valueName">The value to retrieve the type for.</param>
        /// <returns>The registry data type of the value.</returns>
        RegistryValueKind GetValueKind(string valueName);

        /// <summary>
        /// Sets the specified name/value pair in the key.
        /// </summary>
        /// <param name="valueName">The name of the value to store.</param>
        /// <param name="value">The data to be stored.</param>
        void SetValue(String valueName, object value);

        /// <summary>
        /// Sets the specified name/value pair in the key.
        /// </summary>
        /// <param name="valName">The name of the value to store.</param>
        /// <param name="value">The data to be stored.</param>
        /// <param name="type">The registry data type to use when storing the data.</param>
        /// <returns><see langword="false" /> if the data type is not supported or the value could not be written; otherwise, <see langword="true" />.</returns>
        bool SetValue(String valName, object value, RegistryValueKind type);

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="valueName">The name of the value to be deleted.</param>
        void DeleteValue(string valueName);

        /// <summary>
        /// Deletes the specified subkey.
        /// </summary>
        /// <param name="subkeyName">The subkey to delete.</param>
        void DeleteSubkey(String subkeyName);

        /// <summary>
        /// Recursively deletes a subkey and any child subkeys.
        /// </summary>
        /// <param name="subkeyName">The subkey to delete. This string is not case-sensitive.</param>
        void DeleteSubkeyTree(string subkeyName);

        /// <summary>
        /// Retrieves an array of strings that contains all the subkey names.
        /// </summary>
        /// <returns>An array of strings that contains the names of the subkeys for the current key.</returns>
        string[] GetSubkeyNames();

        /// <summary>
        /// Retrieves an array of strings that contains all the value names associated with this key.
        /// </summary>
        /// <returns>An array of strings that contains the value names for the current key.</returns>
        string[] GetValueNames();
    }
}
