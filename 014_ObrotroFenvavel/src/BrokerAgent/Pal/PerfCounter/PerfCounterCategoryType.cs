/*
 * Whether a category holds one instance or many; Unknown is value 0, the default.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public enum PerfCounterCategoryType
    {
        Unknown,
        SingleInstance,
        MultiInstance
    }
}
