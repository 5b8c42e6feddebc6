/*
 * Disposable description of one counter to create: its type, name and help text.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface ICounterCreationData : IDisposable
    {
        PerfCounterType CounterType { get; set; }
        string CounterName { get; set; }
        string CounterHelp { get; set; }
    }
}
