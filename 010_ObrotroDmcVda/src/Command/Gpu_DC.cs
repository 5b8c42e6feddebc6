/*
 * Contract types for the Director's GPU commands: GpuInfo describes the adapters (make, driver
 * version, device count, virtualization modes) and GpuMetrics carries four integer utilization
 * readings.
 */
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
	[DataContract]
	public enum GpuMake
	{
		/// <summary>
		/// Amd is the only member and has value 0, so a GpuInfo whose Make is never set still
		/// reports Amd.
		/// </summary>
		[EnumMember]
		Amd
	}

	/// <summary>
	/// None is the value of an unset entry.
	/// </summary>
	[DataContract]
	public enum GpuVirtualizationMode
	{
		[EnumMember]
		None
	}

	[DataContract]
	public class GpuInfo
	{
		[DataMember]
		public GpuMake Make {get; set;}

		[DataMember]
		public string DriverVersion {get; set;}

		[DataMember]
		public int DeviceCount {get; set;}

		[DataMember]
		public GpuVirtualizationMode[] VirtualizationModes {get; set;}
	}

	[DataContract]
	public class GpuMetrics
	{
		[DataMember]
		public int GpuUtilization {get; set;}

		[DataMember]
		public int MemoryUtilization {get; set;}

		[DataMember]
		public int EncoderUtilization {get; set;}

		[DataMember]
		public int DecoderUtilization {get; set;}
	}
}
