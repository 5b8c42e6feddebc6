/*
 * Builds a counter description collection prefilled from an array.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface ICounterCreationDataCollectionFactory
    {
        ICounterCreationDataCollection NewInstance(ICounterCreationData[] value);
    }
}
