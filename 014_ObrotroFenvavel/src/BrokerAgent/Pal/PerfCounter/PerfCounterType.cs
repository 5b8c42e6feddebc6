namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    /// <summary>
    /// How NextValue derives a counter's value. RawFraction (the type the load rules' PerfMon asks
    /// for) and double_type, the ratio counters that SysStat fills (value and base), read like
    /// AverageCount64: RawValue / RawBaseValue.
    /// </summary>
    public enum PerfCounterType
    {
        NumberOfItems32,
        NumberOfItems64,
        CountPerTimeInterval32,
        CountPerTimeInterval64,
        RateOfCountsPerSecond64,
        AverageTimer32,
        AverageCount64,
        RawFraction = AverageCount64,
        RawBase,
        double_type = AverageCount64
    }
}
