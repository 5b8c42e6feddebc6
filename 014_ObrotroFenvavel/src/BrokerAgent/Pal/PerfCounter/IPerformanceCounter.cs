/*
 * Disposable counter named by category, counter and instance, whose raw value and base can be set
 * or stepped; for the ratio types, NextValue reads RawValue divided by RawBaseValue.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface IPerformanceCounter : IDisposable
    {
        string CategoryName { get; set; }
        string CounterName { get; set; }
        string InstanceName { get; set; }
        PerfCounterType CounterType { get; set; }
        bool ReadOnly { get; set; }
        long RawValue { get; set; }
        long RawBaseValue { get; set; }

        long IncrementBy(long value);
        long Decrement();
        long Increment();
        long IncrementBase();
        long IncrementBaseBy(long value);
        float NextValue();
        void Close();
    }
}
