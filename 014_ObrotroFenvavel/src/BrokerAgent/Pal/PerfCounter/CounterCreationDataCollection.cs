/*
 * Wraps a List of counter creation entries behind add, contains and clear operations. Assigning
 * the list and adding to it happen under a private lock, while the getter, Contains and Clear work
 * on the list directly. The copy constructor takes the other wrapper's list reference, so both
 * wrappers then share and change one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class CounterCreationDataCollection : ICounterCreationDataCollection
    {
        public List<ICounterCreationData> Collection
        {
            set
            {
                // The lock guards the swap of the list reference. A list handed in from outside is
                // used as is, not copied.
                lock(m_Lock)
                {
                    m_Collection = value;
                }
            }
            get
            {
                return m_Collection;
            }
        }
        private List<ICounterCreationData> m_Collection = null;
        private object m_Lock = new object();

        public CounterCreationDataCollection()
        {
            Collection = new List<ICounterCreationData>();
        }

        public CounterCreationDataCollection(CounterCreationDataCollection value)
        {
            Collection = value.Collection;
        }

        public CounterCreationDataCollection(ICounterCreationData[] value)
        {
            Collection = new List<ICounterCreationData>(value);
        }

        /// <summary>
        /// Returns the index of the new entry, read as Count - 1 after the lock is released. For
        /// example, adding to an empty list returns 0.
        /// </summary>
        public int Add(ICounterCreationData value)
        {
            lock(m_Lock)
            {
                Collection.Add(value);
            }

            return (Collection.Count - 1);
        }

        public void AddRange(ICounterCreationData[] value)
        {
            lock(m_Lock)
            {
                Collection.AddRange(value);
            }
        }

        public void AddRange(CounterCreationDataCollection value)
        {
            lock(m_Lock)
            {
                Collection.AddRange(value.Collection);
            }
        }

        /// <summary>
        /// List.Contains uses each element's Equals, so a CounterCreationData matches any entry
        /// with the same name and type.
        /// </summary>
        public bool Contains(ICounterCreationData value)
        {
            return Collection.Contains(value);
        }

        public void Clear()
        {
            Collection.Clear();
        }

        public void Dispose()
        {
        }
    }
}
