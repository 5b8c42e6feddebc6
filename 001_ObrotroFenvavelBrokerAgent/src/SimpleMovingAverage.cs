namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Class to implement a Simple Moving Average (SMA), based on the mean of a number of recent values.
    /// </summary>
    public class SimpleMovingAverage
    {
        /// <summary>
        /// A circular buffer of m_Slots values. m_RunningTotal is always the sum of the
        /// m_NumberOfSamples most recent samples.
        /// </summary>
        private readonly float[] m_Samples;
        private readonly int m_Slots;
        private float m_RunningTotal;
        private int m_NextSlot;
        private int m_NumberOfSamples;
        private readonly bool m_TraceLoadBalancing;

        /// <summary>
        /// Mutex to control access to the moving average during update and retrieval.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Initializes a new instance of the SimpleMovingAverage class.
        /// </summary>
        /// <param name="maxSamples">
        /// The maximum number of samples.
        /// </param>
        /// <param name="traceLoadBalancing">
        /// Indicates whether Load Balancing messages should be traced.
        /// </param>
        public SimpleMovingAverage(int maxSamples, bool traceLoadBalancing)
        {
            Log.LoadBalancing.TraceEntry("LoadManagement SimpleMovingAverage:SimpleMovingAverage - Entry. Max samples is {0}", maxSamples);
            this.m_Slots = maxSamples;
            // maxSamples must be positive: with zero slots, AddSample throws DivideByZeroException
            // from the modulo.
            this.m_Samples = new float[maxSamples];
            this.m_TraceLoadBalancing = traceLoadBalancing;
            Log.LoadBalancing.TraceExit("LoadManagement SimpleMovingAverage:SimpleMovingAverage");
        }

        /// <summary>
        /// Adds a new sample to the average.
        /// </summary>
        /// <param name="newSample">
        /// The sample to add
        /// </param>
        public void AddSample(float newSample)
        {
            if (this.m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceInformation("LoadManagement SimpleMovingAverage:AddSample - New sample is {0}", newSample);
            }

            lock (this.m_Lock)
            {
                // Once the buffer is full, m_NextSlot holds the oldest sample, which is taken off
                // the total before being overwritten. With 3 slots and samples 1, 2, 3 (total 6),
                // adding 4 gives total 9 and an average of 3.
                if (this.m_NumberOfSamples == this.m_Slots)
                {
                    this.m_RunningTotal -= this.m_Samples[this.m_NextSlot];
                }
                else
                {
                    this.m_NumberOfSamples++;
                }

                this.m_RunningTotal += newSample;
                this.m_Samples[this.m_NextSlot] = newSample;
                // Wraps back to slot 0 after the last slot.
                this.m_NextSlot = ++this.m_NextSlot % this.m_Slots;
            }
        }

        /// <summary>
        /// Gets the average of the averages calculated so far.
        /// </summary>
        public float Average
        {
            get
            {
                float average = 0;

                lock (this.m_Lock)
                {
                    // With no samples, the average is 0.
                    if (this.m_NumberOfSamples != 0)
                    {
                        average = this.m_RunningTotal / this.m_NumberOfSamples;
                        if (this.m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement SimpleMovingAverage:GetAverage  Running total={0}, number of samples={1}, average={2}", this.m_RunningTotal, this.m_NumberOfSamples, average);
                        }
                    }
                    else
                    {
                        if (this.m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement SimpleMovingAverage:GetAverage - Returning 0 as there are no samples.");
                        }
                    }
                }

                return average;
            }
        }

        /// <summary>
        /// Reset the SMA.
        /// </summary>
        /// <remarks>This must be done when new policies come into effect</remarks>
        public void Reset()
        {
            lock (this.m_Lock)
            {
                // Old values stay in m_Samples, but subtraction only starts once every slot has
                // been rewritten, so they never reach the total.
                this.m_RunningTotal = 0.0f;
                this.m_NextSlot = 0;
                this.m_NumberOfSamples = 0;
            }
        }
    }
}
