// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// the retry timeout sequence that the agent's key registration and NGS bootstrap loops sleep on.
using System;

namespace Obrotro.CloudServices
{
    /// <summary>
    /// Binary exponential back-off: the first timeout is the initial one, each later one adds the
    /// step times 2^(n-1) more, up to the maximum (all in milliseconds).
    /// </summary>
    public class SimpleBinaryExponentialRetryAlgorithm
    {
        private readonly int m_InitialTimeout;
        private readonly int m_Step;
        private readonly int m_MaxTimeout;
        private int m_Attempt;

        public SimpleBinaryExponentialRetryAlgorithm(int initialTimeout, int step, int maxTimeout)
        {
            if (initialTimeout < 0 || step < 0 || maxTimeout < initialTimeout)
            {
                throw new ArgumentOutOfRangeException(nameof(maxTimeout));
            }
            m_InitialTimeout = initialTimeout;
            m_Step = step;
            m_MaxTimeout = maxTimeout;
        }

        /// <summary>
        /// The timeout to wait before the next retry; lastError (may be null) is not used to shorten it.
        /// </summary>
        public int NextRetryTimeout(Exception lastError)
        {
            // initial, initial + step, initial + 3 step, initial + 7 step, ... capped at the maximum.
            double timeout = m_InitialTimeout + m_Step * (Math.Pow(2, m_Attempt) - 1);
            if (m_Attempt < 31)
            {
                m_Attempt++;
            }
            return timeout >= m_MaxTimeout ? m_MaxTimeout : (int)timeout;
        }
    }
}
