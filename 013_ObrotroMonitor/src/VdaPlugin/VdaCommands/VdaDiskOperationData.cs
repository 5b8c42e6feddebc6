using System;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{   
    /// <summary>
    /// Data about the Disk and Performance data.
    /// </summary>
    public class VdaDiskOperationData : VdaEventPayload
    {
        /// <summary>
        /// Current time.
        /// </summary>
        public DateTime Now { get; set; }

        /// <summary>
        /// Number of disk operations per second.
        /// </summary>
        public uint DiskOperationsPerSecond { get; set; }

        /// <summary>
        /// Number of seconds per one disk transfer.
        /// </summary>
        public double AverageDiskSecsPerTransfer { get; set; }       
    }
}
