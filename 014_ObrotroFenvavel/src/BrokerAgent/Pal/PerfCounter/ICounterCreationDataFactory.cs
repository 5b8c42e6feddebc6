/*
 * Creates counter descriptions, either empty or with name, help text and type set.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface ICounterCreationDataFactory
    {
        ICounterCreationData NewInstance();
        ICounterCreationData NewInstance(string counterName, string counterHelp, PerfCounterType counterType);
    }
}
