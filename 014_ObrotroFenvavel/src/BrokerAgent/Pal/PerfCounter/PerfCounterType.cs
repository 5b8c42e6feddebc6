namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public enum PerfCounterType
    {
        NumberOfItems32,
        NumberOfItems64,
        CountPerTimeInterval32,
        CountPerTimeInterval64,
        RateOfCountsPerSecond64,
        AverageTimer32,
        AverageCount64,
        RawFraction,
        RawBase,
        double_type
    }
}
