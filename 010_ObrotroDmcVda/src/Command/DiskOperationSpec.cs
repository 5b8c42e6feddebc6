/*
 * Data contract holding an average disk transfer rate and a disk queue length for serialization.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
        [DataContract]
        public class DiskOperationSpec
        {
                [DataMember]
                public double AverageDiskTransfersPerSecond {get; set;}

                [DataMember]
                public int DiskQueueLength {get; set;}
        }
}
