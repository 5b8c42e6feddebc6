/*
 * Contracts for listing a session's applications and processes, ending them and fetching an
 * application's icon: applications are addressed by session Guid plus a long application id,
 * processes by their int process id alone.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
	/// <summary>
	/// Asks for the applications or the processes of one brokered session.
	/// </summary>
	[DataContract]
	public class EnumerateTasksPayload
	{
		[DataMember]
		public Guid SessionId {get; set;}
	}

	[DataContract]
	public enum AppType
	{
		/// <summary>
		/// Local is the only member and has value 0, so it is also what an unset ApplicationType
		/// holds.
		/// </summary>
		[EnumMember]
		Local
	}

	[DataContract]
	public class RunningApplication
	{
		[DataMember]
		public AppType ApplicationType {get; set;}

		[DataMember]
		public int ProcessId {get; set;}

		[DataMember]
		public bool Status {get; set;}

		[DataMember]
		public string Title {get; set;}

		/// <summary>
		/// The handle is an IntPtr here, while EndApplicationPayload and GetApplicationIconPayload
		/// take it back as a long; IntPtr.ToInt64 gives that value in both 32-bit and 64-bit
		/// processes.
		/// </summary>
		[DataMember]
		public IntPtr WindowHandle {get; set;}
	}

	[DataContract]
	public class RunningProcess
	{
		[DataMember]
		public int ProcessId {get; set;}

		[DataMember]
		public int SessionId {get; set;}

		[DataMember]
		public string UserName {get; set;}

		/// <summary>
		/// An int count of kilobytes tops out at int.MaxValue, 2,147,483,647 KB, about 2 TB of
		/// private memory.
		/// </summary>
		[DataMember]
		public int MemoryPrivateInKB {get; set;}

		[DataMember]
		public int CpuUsagePercent {get; set;}

		[DataMember]
		public string ProcessName {get; set;}
	}

	/// <summary>
	/// ApplicationId is the application's window handle.
	/// </summary>
	[DataContract]
	public class EndApplicationPayload
	{
		[DataMember]
		public Guid SessionId {get; set;}

		[DataMember]
		public long ApplicationId {get; set;}
	}

	[DataContract]
	public class EndApplicationReply
	{
		[DataMember]
		public int ErrorCode {get; set;}
	}

	[DataContract]
	public class GetApplicationIconPayload
	{
		[DataMember]
		public Guid SessionId {get; set;}

		[DataMember]
		public long ApplicationId {get; set;}
	}

	[DataContract]
	public class GetApplicationIconReply
	{
		[DataMember]
		public byte[] Icon {get; set;}
	}

	[DataContract]
	public class EndProcessPayload
	{
		/// <summary>
		/// No session is given: the process id alone picks the process to end.
		/// </summary>
		[DataMember]
		public int ProcessId {get; set;}
	}

	[DataContract]
	public class EndProcessReply
	{
		[DataMember]
		public int ErrorCode {get; set;}
	}
}
