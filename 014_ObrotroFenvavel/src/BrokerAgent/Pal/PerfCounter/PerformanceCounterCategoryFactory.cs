/*
 * Returns the single shared category rather than building new ones. NewInstance overwrites its
 * name, help, type and collection, so the last call decides what every holder of the category
 * sees.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class PerformanceCounterCategoryFactory : IPerformanceCounterCategoryFactory
    {
        public IPerformanceCounterCategory NewInstance(string categoryName, string categoryHelp, PerfCounterCategoryType categoryType, ICounterCreationDataCollection data)
        {
            PerformanceCounterCategory instance = PerformanceCounterCategory.GetInstance();

            instance.CategoryName = categoryName;
            instance.CategoryHelp = categoryHelp;
            instance.CategoryType = categoryType;
            instance.SetCollection(data);

            return instance;
        }

        public IPerformanceCounterCategory GetInstance()
        {
            return PerformanceCounterCategory.GetInstance();
        }
    }
}
