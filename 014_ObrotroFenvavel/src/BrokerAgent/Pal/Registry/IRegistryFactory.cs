/*
 * Creates the IRegistry object that gives access to registry roots and values.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public interface IRegistryFactory
    {
        IRegistry NewInstance();
    }
}
