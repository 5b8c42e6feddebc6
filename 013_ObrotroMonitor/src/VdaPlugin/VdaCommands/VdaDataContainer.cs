using Obrotro.Monitor.Pipeline.BaseClasses;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Class to send data to the upper layers for partial publish events
    /// </summary>
    public class VdaDataContainer : DataContainer
    {
        public VdaDataContainer(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        /// <summary>
        /// The constructor does not set this, so it stays null until a caller assigns a list.
        /// </summary>
        public IList<VdaEventPayload> Payloads { get; set; }
    }
}
