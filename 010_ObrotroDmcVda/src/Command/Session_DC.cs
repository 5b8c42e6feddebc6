/*
 * Contract types for the HDX protocol, remote-assistance connection string, GPO, profile load and
 * startup metrics commands; the last three payload and reply pairs declare no members, so they
 * serialize as empty elements.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
	/// <summary>
	/// SessionId is the brokered session key as text.
	/// </summary>
	[DataContract]
	public class HdxProtocolPayload
	{
		[DataMember]
		public string SessionId {get; set;}
	}

	[DataContract]
	public class HdxProtocolReply
	{
		[DataMember]
		public string HdxProtocolValue {get; set;}
	}

	[DataContract]
	public class GetRAConnectionStringPayload
	{
		/// <summary>
		/// Like HdxProtocolPayload, this carries the session as a string, whereas the task payloads
		/// identify a session by Guid.
		/// </summary>
		[DataMember]
		public string SessionId {get; set;}
	}

	[DataContract]
	public class GetRAConnectionStringReply
	{
		[DataMember]
		public string RAConnectionString {get; set;}
	}

	[DataContract]
	public class GPODataPayload
	{
	}

	[DataContract]
	public class GPODataReply
	{
	}

	[DataContract]
	public class ProfileLoadPayload
	{
	}

	[DataContract]
	public class ProfileLoadReply
	{
	}

	[DataContract]
	public class StartupMetricsPayload
	{
	}

	[DataContract]
	public class StartupMetricsReply
	{
	}
}
