/*
 * Disposable counter category with type, name, help and machine; SetCollection supplies its
 * counter descriptions, while Delete and Exists take a category name as argument.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface IPerformanceCounterCategory : IDisposable
    {
        PerfCounterCategoryType CategoryType { get; set; }
        string CategoryName { get; set; }
        string CategoryHelp { get; set; }
        string MachineName { get; set; }

        void SetCollection(ICounterCreationDataCollection value);
        void Delete(string categoryName);
        bool Exists(string categoryName);
    }
}
