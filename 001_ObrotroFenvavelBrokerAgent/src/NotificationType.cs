using System.Resources;

namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// An enumeration describing the Notification types that can be supported by the
	/// Core Services stack.  Each notification type will have an associated type structure
	/// that gives the type of information being reported.
	/// </summary>
	public enum NotificationType
	{
		/// <summary>
		/// A Notify "Listen" event.
		/// </summary>
		NotifyListen = 0,

		/// <summary>
		/// A notify "Connect" event.
		/// </summary>
		NotifyConnection,

		/// <summary>
		/// A notify "Session" event.
		/// </summary>
		NotifySession,

		/// <summary>
		/// A notify "App" event.
		/// </summary>
		NotifyApp,

		/// <summary>
		/// A notify "User" event.
		/// </summary>
		NotifyUser,

		/// <summary>
		/// A notify "User Registration" event.
		/// </summary>
		NotifyUserRegistration,

		/// <summary>
		/// Left unnumbered on purpose so it follows the last real type; new types must go above it
		/// to keep None last.
		/// </summary>
		None
	}
}
