using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Class to hold Notify calls for Core.
    /// </summary>
    public class NotifyListenEntry: INotifyEventEntry
    {
        /// <summary>
        /// Agent Communication protocol
        /// </summary>
        public AgentProtocol Protocol { get; set; }
        
        /// <summary>
        /// Listener state
        /// </summary>
        public AgentListenerState ListenState { get; set; }

        /// <summary>
        /// Session key
        /// </summary>
        public Guid SessionKey => Guid.Empty;
    }

    /// <summary>
    /// Class to hold Notify connect data for Core Notify Event 
    /// </summary>
    public class NotifyConnectEntry: INotifyEventEntry
    {
        /// <summary>
        /// Agent Communication protocol
        /// </summary>
        public AgentProtocol Protocol { get; set; }

        /// <summary>
        /// Session key
        /// </summary>
        public Guid SessionKey => Guid.Empty;
    }

    /// <summary>
    /// Class to hold Notify Session data for Core Notify Event 
    /// </summary>
    public class NotifySessionEntry: INotifyEventEntry
    {
        /// <summary>
        /// Session key
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Session Event
        /// </summary>
        public AgentSessionEvent SessionEvent { get; set; }

        /// <summary>
        /// Logon complete flag
        /// </summary>
        public bool LogonComplete { get; set; }

        /// <summary>
        /// Termination reason, used when notifying sessions are terminating.
        /// </summary>
        public TerminateReasonCode ReasonCode { get; set; }

        /// <summary>
        /// Agent Session Data of this Listener
        /// </summary>
        public AgentSessionData ThisSessionsData { get; set; }

        /// <summary>
        /// RDS cal data in a blob
        /// </summary>
        public byte[] RdsCal { get; set; }

        /// <summary>
        /// Id if the RDS cal.
        /// </summary>
        public int RdsCalId { get; set; }
    }

    /// <summary>
    /// Class to hold Notify Published app data for Core Notify Event 
    /// </summary>
    public class NotifyAppEntry:INotifyEventEntry
    {
        /// <summary>
        /// Session key
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Application Event
        /// </summary>
        public AgentAppEvent AppEvent { get; set; }

        /// <summary>
        /// Browser name
        /// </summary>
        public string BrowserName { get; set; }

        /// <summary>
        /// Agent Session Data of this Listener
        /// </summary>
        public AgentSessionData ThisSessionsData { get; set; }

        /// <summary>
        /// Applications data of all other active session.
        /// </summary>
        public IDictionary<string, AppCount> SessionApplications { get; set; }
    }

    /// <summary>
    /// Class to hold Notify User data for the Core Notify Event 
    /// </summary>
    public class NotifyUserEntry:INotifyEventEntry
    {
        /// <summary>
        /// Session key
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// This is the LSA handle Stack uses in kernel to call user mode functions. 
        /// </summary>
        public IntPtr UserTokenHandle { get; set; }

        /// <summary>
        /// Flag to indicate if this is only to send user credential.
        /// </summary>
        /// <remarks>
        /// If [RegistrationUserNotification = true] this means the user credential will be
        /// sent to registration only. These user credential will not be used in LsaLogon,
        /// the sole purpose of this boolean flag.
        /// </remarks>
        public bool RegistrationUserNotification { get; set; }

        
        /// <summary>
        /// Boolean flag to signal that the the logon is complete. This is used to initiate instant post auth logon event.
        /// </summary>
        public bool UserNotifyLogonComplete { get; set; }

        /// <summary>
        /// The user's Sid as string. If this is not provided, the handle is used to retrieve it.
        /// </summary>
        public string UserSid { get; set; }

        /// <summary>
        /// Path to user's Golden Ticket credential cache file if running in a Windows domain
        /// and there is one available. Empty string otherwise.
        /// </summary>
        public string TicketCacheEnv { get; set; }

        /// <summary>
        /// Id of the user on the client machine.
        /// </summary>
        public int UserId { get; set; } 
    }
}
