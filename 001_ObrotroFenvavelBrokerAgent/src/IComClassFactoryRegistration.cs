/*
 * Registers an object instance as a COM class factory and removes that registration again.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IComClassFactoryRegistration
    {
        void RegisterFactoryWithCom(object instance);

        void UnregisterFactoryFromCom();
    }
}
