/*
 * Holds one process-wide category whose name, help and type are public settable fields. Its
 * counter creation collection is static, so all users share it. Delete clears that collection only
 * when the name matches the current CategoryName, and it needs SetCollection to have been called
 * first. Exists checks only that one name.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class PerformanceCounterCategory : IPerformanceCounterCategory
    {
        public PerfCounterCategoryType CategoryType { get; set; }
        public string CategoryName { get; set; }
        public string CategoryHelp { get; set; }
        public string MachineName { get; set; }
        private static PerformanceCounterCategory INSTANCE = new PerformanceCounterCategory();
        private static ICounterCreationDataCollection collection; 

        public static PerformanceCounterCategory GetInstance()
        {
            return INSTANCE;
        }

        public void SetCollection(ICounterCreationDataCollection value)
        {
            collection = value;
        }

        public void Delete(string categoryName)
        {
            if(categoryName == CategoryName)
            {
                collection.Clear();
            }
        }

        public bool Exists(string categoryName)
        {
            return (categoryName == CategoryName);
        }

        public void Dispose()
        {
        }
    }
}
