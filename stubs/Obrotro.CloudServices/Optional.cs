// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// Optional<T>, a value that may be absent, as the agent's key and GCT code uses it.
using System;

namespace Obrotro.CloudServices
{
    /// <summary>
    /// A value that is present or absent. A T converts to a present Optional; Clear() makes it absent.
    /// </summary>
    public struct Optional<T>
    {
        private T m_Value;

        public Optional(T value)
        {
            m_Value = value;
            HasValue = true;
        }

        public bool HasValue { get; private set; }

        /// <summary>The value; throws InvalidOperationException when absent.</summary>
        public T Value
        {
            get
            {
                if (!HasValue)
                {
                    throw new InvalidOperationException("Optional has no value.");
                }
                return m_Value;
            }
        }

        public T GetValueOrDefault(T defaultValue)
        {
            return HasValue ? m_Value : defaultValue;
        }

        public void Clear()
        {
            m_Value = default(T);
            HasValue = false;
        }

        public static implicit operator Optional<T>(T value)
        {
            return new Optional<T>(value);
        }

        public override string ToString()
        {
            return HasValue ? Convert.ToString(m_Value) : string.Empty;
        }
    }
}
