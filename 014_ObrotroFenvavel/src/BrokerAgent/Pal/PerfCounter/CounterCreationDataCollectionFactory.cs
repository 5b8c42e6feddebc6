/*
 * Builds a counter creation collection from an array of entries, copying them into a new list.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class CounterCreationDataCollectionFactory : ICounterCreationDataCollectionFactory
    {
        public ICounterCreationDataCollection NewInstance(ICounterCreationData[] value)
        {
            return new CounterCreationDataCollection(value);
        }
    }
}
