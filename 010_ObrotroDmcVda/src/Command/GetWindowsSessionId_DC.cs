/*
 * Reply contract carrying an unsigned Windows session id, and request contract carrying a broker
 * session key Guid.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
	[DataContract]
	public class GetWindowsSessionIdReply
	{
		[DataMember]
		public UInt32 WindowsSessionId{get; set;}	
	}

	[DataContract]
	public class GetWindowsSessionIdPayload
	{
		[DataMember]
		public Guid BrokerSessionKey {get; set;}
	}
}
