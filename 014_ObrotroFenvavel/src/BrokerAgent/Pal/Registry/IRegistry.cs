/*
 * Registry access behind an interface: the root keys come back as IRegistryKey wrappers, and
 * values are read or written by full key name and value name, with a default given for reads.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    /// <summary>
    /// The registry roots and the by-name value access that Registry offers.
    /// </summary>
    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey DynData { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }

        void Close();

        Object GetValue(String keyName, String valueName, Object defaultValue);
        void SetValue(String keyName, String valueName, Object value);
        /// <summary>
        /// This overload stores the value with the given RegistryValueKind instead of leaving the
        /// kind to be inferred from the object's type.
        /// </summary>
        void SetValue(String keyName, String valueName, Object value, RegistryValueKind valueKind);
    }
}
