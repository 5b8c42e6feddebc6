/*
 * Creates a category from name, help text, type and counter descriptions, or returns one without
 * arguments.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface IPerformanceCounterCategoryFactory
    {
        IPerformanceCounterCategory NewInstance(string categoryName, string categoryHelp, PerfCounterCategoryType categoryType, ICounterCreationDataCollection data);
        IPerformanceCounterCategory GetInstance();
    }
}
