/*
 * Data contract reporting memory and processor usage as integer percentages, each exposed as a
 * DataMember property.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
        [DataContract]
        public class MachineMetrics
        {
                [DataMember]
                public int PercentageMemoryUsage {get; set;}

                [DataMember]
                public int PercentageProcessorUsage {get; set;}
        }
}
