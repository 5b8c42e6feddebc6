/*
 * Disposable, changeable list of counter descriptions, handed to a category through SetCollection;
 * the backing List can also be read or replaced whole.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface ICounterCreationDataCollection : IDisposable
    {
        List<ICounterCreationData> Collection { get; set; }

        int Add(ICounterCreationData value);
        void AddRange(ICounterCreationData[] value);
        void AddRange(CounterCreationDataCollection value);
        bool Contains(ICounterCreationData value);
        void Clear();
    }
}
