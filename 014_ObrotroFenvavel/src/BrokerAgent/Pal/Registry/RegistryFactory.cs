/*
 * Returns a fresh Registry, with its own cached root keys, on every call.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public class RegistryFactory : IRegistryFactory
    {
        public IRegistry NewInstance()
        {
            return new Registry();
        }
    }
}
