/*
 * Exposes the predefined top-level registry keys as IRegistryKey instances; Win32Registry
 * implements it by wrapping the native root handles.
 */
namespace Obrotro.ObrotroRegistryKey
{
    internal interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey DynData { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }
    }
}
