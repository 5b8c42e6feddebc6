using System;
using System.Security.Principal;
using System.Management;
using System.Security.Cryptography;
using System.Xml.Serialization;
using sysNet = System.Net;
using System.Security.AccessControl;
using System.IO.Pipes;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// Value names under HKLM\Software\Obrotro\VirtualDesktopAgent or HKCU\Software\Obrotro\VirtualDesktopAgent
	/// can be used to retrieve information about sessions.  Instance agent sessions exist under
	/// \Software\Obrotro\VirtualDesktopAgent.  Anonymous user sessions exist under
	/// \Software\Obrotro\VirtualDesktopAgent and then \Anonymous.  The prefixes of these values are
	/// listed below.  For instance, value .State will contain the current session state of a regular
	/// user session.  Value Session.0\.State will also contain that state.  The User SID can be
	/// found in .UserSid.  The same value is found in ControllerSessionID below.  The value names
	/// beneath Session.[user SID] are all children of the value Session.0, meaning that
	/// Session.[user SID]\.State is a parent of the value
	/// Session.[user SID]\Instance0\.State.
	/// These are all the values that can be found.
	/// Session.0\
	///  .LogonTime
	///  .ConnectedViaIP
	///  .Brokering.SessionKey
	///  .UserSid
	///  .Brokering.UserSid
	///  .Connection.Protocol
	///  .Connection.EncryptionLevel
	///  .Client.Address
	///  .Client.Name
	///  .Client.HardwareId
	///  .Client.Version
	///  .Client.ClientBuildNumber
	///  .Display.HorizontalResolution
	///  .Display.VerticalResolution
	///  .Applications.[app name]
	///  .State
	///  .SessionPreparationState
	///  .Brokering.ControllerSessionID
	///  .Applications.[app name].AppBrokeringId
	///  .Brokering.ApplicationLingerTimeExpirationUTCTimestamp
	///  .Brokering.ApplicationLingerTimeRemaining
	///  .Instances\0\
	///      launch.icaPartial
	///      .disconnected
	///      source_launch_ref
	/// Session.[user SID]\[instance ID]
	///  source_launch_ref
	/// Session.[user SID]\
	///  .Applications.[app name]
	///  .Brokering.SessionKey
	///  .Brokering.ControllerSessionID
	///  .Connection.EncryptionLevel
	///  .Connection.Protocol
	///  .State
	///  .SessionPreparationState
	///  .LogonTime
	///  .ConnectedViaIP
	///  .Display.HorizontalResolution
	///  .Display.VerticalResolution
	///  .UserSid
	///  .Client.Address
	///  .Client.Name
	///  .Client.HardwareId
	///  .Client.Version
	///  .Client.ClientBuildNumber
	/// </summary>
	public static class LegacyCbpV1SessionValueNames
	{
		/// <summary>
		/// Each name below is a value name, not a key path; session keys hold them directly, so the
		/// leading dot is part of the name and must be kept when reading or writing.
		/// </summary>
		public const string LogonTime = ".LogonTime";
		public const string ConnectedViaIP = ".ConnectedViaIP";
		public const string UserSid = ".UserSid";
		public const string BrokeringUserSid = ".Brokering.UserSid";
		public const string ConnectionProtocol = ".Connection.Protocol";
		public const string ConnectionEncryptionLevel = ".Connection.EncryptionLevel";
		public const string ClientAddress = ".Client.Address";
		public const string ClientName = ".Client.Name";
		public const string ClientHardwareId = ".Client.HardwareId";
		public const string ClientVersion = ".Client.Version";
		public const string ClientClientBuildNumber = ".Client.ClientBuildNumber";
		public const string DisplayHorizontalResolution = ".Display.HorizontalResolution";
		public const string DisplayVerticalResolution = ".Display.VerticalResolution";
		/// <summary>
		/// Prefix only: the application name is appended, so ".Applications.Word" names the value
		/// for an application called Word.
		/// </summary>
		public const string Applications = ".Applications.";
		/// <summary>
		/// Holds one of the strings in LegacyCbpV1SessionStates; readers compare text, so a renamed
		/// state string breaks them.
		/// </summary>
		public const string SessionState = ".State";
		/// <summary>
		/// Kept apart from BrokeringUserSid and UserSid; this holds the controller's own session
		/// identifier.
		/// </summary>
		public const string ControllerSessionId = ".Brokering.ControllerSessionID";

		// seems like the only value place under Session.0 - need just the value name.
		public const string Instances = ".Instances";

		// only seen under instance
		public const string WorkstationState = "Workstation.State";

		// prefix for key under session
		public const string SessionKeyPrefix = "Session.0:";
	}

	/// <summary>
	/// Connected
	/// PreparingNewSession
	/// Reconnecting
	/// Active
	/// Deleted
	/// Disconnected
	/// ConsoleLoggedIn
	/// </summary>
	public static class LegacyCbpV1SessionStates
	{
		/// <summary>
		/// These strings are written into the .State value, so their spelling is part of the stored
		/// format and must match what readers expect.
		/// </summary>
		public const string Connected = "Connected";
		public const string PreparingNewSession = "PreparingNewSession";
		public const string Reconnecting = "Reconnecting";
		public const string Active = "Active";
		public const string Deleted = "Deleted";
		public const string Disconnected = "Disconnected";
		public const string ConsoleLoggedIn = "ConsoleLoggedIn";
	}
}
