/*
 * Request contract carrying a user name, and reply contract carrying an integer latency.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
	[DataContract]
	public class GetIcaLatencyPayload
	{
		[DataMember]
		public string UserName{get; set;}
	}

	[DataContract]
	public class GetIcaLatencyReply
	{
		[DataMember]
		public int Latency{get; set;}
	}
}
