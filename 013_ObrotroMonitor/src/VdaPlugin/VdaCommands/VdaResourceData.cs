using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{

    /// <summary>
    /// An instance of this payload is serialized and sent to the CommandQueue to source the resource levels for the VDA.
    /// </summary>
    public class VdaResourceData : VdaEventPayload
    {
        /// <summary>
        /// This is the time stamp when the Resource Data is collected.
        /// </summary>
        public DateTime Now
        {
            // This is a collection timestamp separate from EventTime, and its time zone is set by
            // whatever fills it.
            get; set;
        }

        /// <summary>
        /// This property tells the amount of memory the VDA is using at the given time.
        /// </summary>
        public double UsedMemory
        {
            get; set;
        }

        /// <summary>
        /// This property provides the total amount of memory available to the VDA.
        /// </summary>
        public double TotalMemory
        {
            get; set;
        }

        /// <summary>
        /// This property gives the percentage of CPU being used by the VDA.
        /// </summary>
        public float PercentCPU
        {
            get; set;
        }

        /// <summary>
        /// This property gives the icaRtt for sessions
        /// </summary>
        public List<IcaRttData> IcaRttMS
        {
            // May be null or empty when there are no sessions, and consumers must handle both.
            get; set;
        }
    }

    /// <summary>
    /// One RTT sample. It is keyed by the broker Guid, not the local WinStation id.
    /// </summary>
    public class IcaRttData
    {
        public override string ToString()
        {
            // Uses the invariant culture so the trace text reads the same in every locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "IcaRtt SessionId: '{0}', Value: '{1}'", SessionId.ToString(), IcaRttMs.ToString());
        }

        /// <summary>
        /// ICA RTT in ms for the given session
        /// </summary>
        public int IcaRttMs
        {
            get; set;
        }

        /// <summary>
        /// Broker version of session id
        /// </summary>
        public Guid SessionId
        {
            get; set;
        }

        
    }
}
