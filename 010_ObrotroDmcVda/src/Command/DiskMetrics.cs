/*
 * Data contract carrying disk read and write operation rates plus the average seconds per
 * transfer.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
        [DataContract]
	public class DiskMetrics
	{
		[DataMember]
		public long ReadOperationsPerSec {get; set;}

		[DataMember]
		public long WriteOperationsPerSec {get; set;}

		[DataMember]
		public double AverageDiskSecPerTransfer {get; set;}
	}

}
