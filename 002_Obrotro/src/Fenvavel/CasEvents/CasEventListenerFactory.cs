/*
 * Supplies the broker agent with CAS event listeners, each built around the information manager it
 * is given.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.CasEvents;

namespace Obrotro.Fenvavel.CasEvents
{
    public class CasEventListenerFactory : ICasEventListenerFactory
    {
        public ICasEventListener CreateCasEventListener(IInformationManager informationManager)
        {
            return (new CasEventListener(informationManager));
        }
    }
}
