/*
 * Builds CBP version 1 notify requests for listener, connection, session, application and
 * user-token events and sends them to the controller through an IDynamicDataSink channel. Each
 * public Notify method calls CreateNotification, which stamps the request and starts a key/value
 * property list under a key derived from the session's legacy id. The method then appends
 * event-specific properties and hands the request to SendNotification. Two static timestamps,
 * shared by every instance under one lock, chain each request to the previous one of the same
 * query type. OpenChannel must set the sink before a notification is sent, and CloseChannel
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
	public class NotificationServiceClassCBPV1 : INotificationManagerInternal
	{
		/// <summary>
		/// Service references handed to the channel factory each time OpenChannel builds the sink.
		/// </summary>
		private readonly IList<ServiceReference> m_SinkServices;
		private readonly IInformationManager m_InformationManager;
		/// <summary>
		/// Static, so the chain is shared by all instances: holds the TimeStamp of the last
		/// GenericWorkerQuery request, which the next one reports as its PreviousTimeStamp; empty
		/// means no predecessor.
		/// </summary>
		private static String m_LastGenericWorkerQueryNotificationSent = String.Empty;
		/// <summary>
		/// Same chain for every query type other than GenericWorkerQuery, which here means
		/// UserOnlyQuery.
		/// </summary>
		private static String m_LastUserOnlyQueryNotificationSent = String.Empty;
		/// <summary>
		/// Guards both static timestamps so that reading the previous value and storing the new one
		/// happen as a single step.
		/// </summary>
		private static readonly Object LastNotificationLock = new Object();

		/// <summary>
		/// Controller channel used by SendNotification; set by OpenChannel, cleared by
		/// CloseChannel, and null before the first open.
		/// </summary>
		private IDynamicDataSink m_Sink;
		/// <summary>
		/// Counts opens minus closes; it is only used for the diagnostic traces below.
		/// </summary>
		private int m_OpenChannelCount;

		/// <summary>
		/// Cached controller session id; empty means it is queried again the next time a
		/// notification asks for it. Cleared on Logoff, Terminate and Disconnect so a later session
		/// gets a fresh value.
		/// </summary>
		private String m_ControllerSessionId = String.Empty;

		public NotificationServiceClassCBPV1(IList<ServiceReference> sinkServices, IInformationManager informationManager)
		{
			m_SinkServices = sinkServices;
			m_InformationManager = informationManager;
		}

		public void NotificationManagerRegistration(RegistrationEvent registrationEvent, SessionBrokeringMode sessionBrokeringMode, IList<ServiceReference> sinkServices)
		{
			// Runs for every registrationEvent, so the next UserOnlyQuery reports this moment, in
			// UTC ticks, as its PreviousTimeStamp; NotRegistered then overwrites it with empty.
			m_LastUserOnlyQueryNotificationSent = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

			switch (registrationEvent)
			{
			case RegistrationEvent.RegisteredHard:
				Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1:NotificationManagerRegistration m_lastGenericWorkerQueryNotificationSent: {0}, m_lastUserOnlyQueryNotificationSent: {1}",m_LastGenericWorkerQueryNotificationSent,m_LastUserOnlyQueryNotificationSent);
				break;
			case RegistrationEvent.NotRegistered:
				// Clearing both chains makes the next request of each type carry an empty
				// PreviousTimeStamp.
				m_LastGenericWorkerQueryNotificationSent = String.Empty;
				m_LastUserOnlyQueryNotificationSent = String.Empty;
				break;
			}
		}

		/// <summary>
		/// Lets a caller seed the GenericWorkerQuery chain; the next request of that type reports
		/// this value as its PreviousTimeStamp.
		/// </summary>
		public static void SetGenericWorkerNotification(String lastGenericWorkerQueryNotificationSent)
		{
			lock (LastNotificationLock)
			{
				m_LastGenericWorkerQueryNotificationSent = lastGenericWorkerQueryNotificationSent;
			}
		}

		/// <summary>
		/// Same for the UserOnlyQuery chain.
		/// </summary>
		public static void SetUserOnlyQueryNotification(String lastUserOnlyQueryNotificationSent)
		{
			lock (LastNotificationLock)
			{
				m_LastUserOnlyQueryNotificationSent = lastUserOnlyQueryNotificationSent;
			}
		}

		public void NotifyListenerStateChange(AgentProtocol protocol, AgentListenerState listenState)
		{
			Log.BrokerAgent.TraceEntry("NotifyListenerStateChange_1 - enter for protocol: '{0}' listenState: '{1}'", protocol, listenState);

			String stackState;
			// Only these two listener states produce a notification; any other state is traced and
			// the method returns without sending.
			if (AgentListenerState.Listening == listenState)
			{
				stackState = "PreparingNewSession";
			}
			else if (AgentListenerState.AutoClientReconnect == listenState)
			{
				stackState = "Reconnecting";
			}
			else
			{
				Log.BrokerAgent.TraceError("NotifyListenerStateChange - invalid listenState");
				return;
			}
			// Guid.Empty is passed in place of a session key; the returned id decides the property
			// key built in CreateNotification.
			String legacySessionId = LaunchManager.QueryLegacySessionId(Guid.Empty);
			String key;
			List<KeyValuePair<String,String>> dataToSend;
			var notification = CreateNotification("GenericWorkerQuery", stackState, out key, out dataToSend, true, legacySessionId);

			// This property has no key prefix, unlike the State and controller-session entries
			// that CreateNotification adds under the key.
			dataToSend.Add(new KeyValuePair<String, String>("Workstation.State","FullCapacity"));
			QuerySessionParametersCbv1.CBPv1ConditionallyAddDataToSend(dataToSend, key, ".LogonTime", legacySessionId);

			Boolean notified;
			// Throws if the sink call fails, in which case the CBP log below is skipped.
			SendNotification(notification, dataToSend, out notified);

			if (CbpLogging.IsEnabled)
			{
				CbpLogging.LogCbpNotifyListenerStateChange(TracePrefix.AgentTracePrefix, SessionBrokeringMode.SingleSession.ToString(), CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, protocol.ToString(), listenState.ToString(), notified, (m_Sink != null));
			}

			Log.BrokerAgent.TraceExit("NotifyListenerStateChange");
		}

		public void NotifyConnectEvent(AgentProtocol protocol)
		{                 
			Log.BrokerAgent.TraceEntry("NotifyConnectEvent_1 - enter for protocol: '{0}'", protocol);

			Boolean notified;
			String legacySessionId = LaunchManager.QueryLegacySessionId(Guid.Empty);
			String key;
			List<KeyValuePair<String, String>> dataToSend;
			// Same request shape as a listener change, with the fixed state Connected and no extra
			// properties.
			var notification = CreateNotification("GenericWorkerQuery", "Connected", out key, out dataToSend, true, legacySessionId);

			SendNotification(notification, dataToSend, out notified);

			if (CbpLogging.IsEnabled)
			{
				CbpLogging.LogCbpNotifyConnectEvent(TracePrefix.AgentTracePrefix,SessionBrokeringMode.SingleSession.ToString(),CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, protocol.ToString(), notified, (m_Sink != null));
			}

			Log.BrokerAgent.TraceEntry("NotifyConnectEvent");
		}

		public void NotifySessionEvent(NotifySessionEntry sessionEntry)
		{
			List<KeyValuePair<String, String>> dataToSend = null;
			String key;
			Boolean notified;
			Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest notification = null;

			var sessionKey = sessionEntry.SessionKey;
			var sessionEvent = sessionEntry.SessionEvent;
			var reasonCode = sessionEntry.ReasonCode;
			var thisSessionsData = sessionEntry.ThisSessionsData;
			// Runs before the switch so the legacy id is created, saved, read or removed according
			// to the event; it returns empty if that step throws.
			String legacySessionId = PreprocessNotification(sessionKey, sessionEntry.SessionEvent);

			Log.BrokerAgent.TraceEntry("NotifySessionEvent_1 - enter for sessionEvent: '{0}'", sessionEvent);

			switch (sessionEvent)
			{
			case AgentSessionEvent.Logon:
				// Session events pass an empty stackState, so CreateNotification adds no State
				// property.
				notification = CreateNotification("GenericWorkerQuery", String.Empty, out key, out dataToSend, true, legacySessionId);
				QuerySessionParametersCbv1.CBPv1AddSessionParameters(key, thisSessionsData, dataToSend, "FullCapacity", legacySessionId, true);
				break;
			case AgentSessionEvent.Logoff:
			case AgentSessionEvent.Terminate:
				// False: a logoff or terminate request carries no controller session id.
				notification = CreateNotification("GenericWorkerQuery", String.Empty, out key, out dataToSend, false, legacySessionId);
				dataToSend.Add(new KeyValuePair<String, String>("Workstation.State","Available"));
				// A null value marks the key itself as deleted, and SendNotification traces it as
				// Deleted; when the reason is Registration the key is not deleted.
				if (reasonCode != TerminateReasonCode.Registration)
				{
					dataToSend.Add(new KeyValuePair<String, String>(key, null));
				}
				// Forces AddBrokerControllerSessionId to query the id again for the next session.
				m_ControllerSessionId = String.Empty;
				break;
			case AgentSessionEvent.Disconnect:
				notification = CreateNotification("GenericWorkerQuery", String.Empty, out key, out dataToSend, true, legacySessionId);
				QuerySessionParametersCbv1.CBPv1AddDisconnectSessionParameters(key, thisSessionsData, dataToSend, legacySessionId);
				m_ControllerSessionId = String.Empty;
				break;
			case AgentSessionEvent.Reconnect:
				notification = CreateNotification("GenericWorkerQuery", String.Empty, out key, out dataToSend, true, legacySessionId);
				QuerySessionParametersCbv1.CBPv1AddReconnectSessionParameters(key, thisSessionsData, dataToSend, legacySessionId);
				break;
			case AgentSessionEvent.ShadowConnect:
			case AgentSessionEvent.ShadowDisconnect:
			case AgentSessionEvent.Linger:
			case AgentSessionEvent.PreLogoff:
				// Like invalid events, these leave notification null, so SendNotification sends
				// nothing but still raises the broker-agent CDE event.
				Log.BrokerAgent.TraceError("NotifySessionEvent - sessionEvent not implemented");
				break;
			default:
				// 'Not valid for CBP_V1
				Log.BrokerAgent.TraceError("NotifySessionEvent - Invalid sessionEvent");
				break;
			}

			// Also reached with a null notification and null dataToSend from the unhandled cases
			// above.
			SendNotification(notification, dataToSend, out notified);

			if (CbpLogging.IsEnabled)
			{
				CbpLogging.LogCbpNotifySessionEvent(TracePrefix.AgentTracePrefix, sessionEvent.ToString(), SessionBrokeringMode.SingleSession.ToString(), CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, sessionKey, -1, (thisSessionsData != null) ? thisSessionsData.UserSid : null, null, notified, false, (m_Sink != null));
			}

			Log.BrokerAgent.TraceExit("NotifySessionEvent");
		}

		public void NotifyAppEvent(NotifyAppEntry appEntry)
		{
			var sessionKey = appEntry.SessionKey;
			var appEvent = appEntry.AppEvent;
			var browserName = appEntry.BrowserName;
			var thisSessionsData = appEntry.ThisSessionsData;
			var sessionApplications = appEntry.SessionApplications;

			Log.BrokerAgent.TraceEntry("NotifyAppEvent_1 - enter for appEvent: '{0}' sessionKey: '{1}'  browserName: '{2}'", appEvent, sessionKey, browserName);

			switch (appEvent)
			{
			case AgentAppEvent.Resume:
			case AgentAppEvent.Lingering:
				// CB SINGLE SESSION
				Boolean dummy;
				String legacySessionId;
				// Unlike session events, the legacy id is only read here; nothing is created or
				// removed.
				QuerySessionParametersCbv1.ReadLegacySessionId(sessionKey, out legacySessionId, out dummy);
				String key;
				List<KeyValuePair<String, String>> dataToSend;
				var notification = CreateNotification("GenericWorkerQuery", "Active", out key, out dataToSend, true, legacySessionId);
				QuerySessionParametersCbv1.CBPv1AddSessionParameters(key, thisSessionsData, dataToSend, "FullCapacity", legacySessionId, false);
				if (sessionApplications != null)
				{
					// Adds one Instances count per application; for example an entry named calc
					// whose value holds 2 items yields key.Applications.calc.Instances = 2.
					dataToSend.AddRange(
						sessionApplications.Select(app => new {app, appCount = app.Value})
											.Select(a => new KeyValuePair<String, String>(key + ".Applications." + a.app.Key + ".Instances", a.appCount.Count.ToString(CultureInfo.InvariantCulture)))
						);
				}
				else
				{
					// The request is still sent, just without application counts.
					Log.BrokerAgent.TraceError("NotifyAppEvent - No session application information");
				}

				Boolean notified;
				SendNotification(notification, dataToSend, out notified);

				// CB SINGLE SESSION
				if (CbpLogging.IsEnabled)
				{
					CbpLogging.LogCbpNotifyApp(TracePrefix.AgentTracePrefix,SessionBrokeringMode.SingleSession.ToString(),CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, sessionKey, (Int32)appEvent, browserName, -1, (sessionApplications != null) ? String.Join(",", sessionApplications.Select(x => x.Key + "=" + x.Value.Count).ToArray()) : String.Empty, (thisSessionsData != null) ? thisSessionsData.UserSid : null, notified, false, (m_Sink != null), (thisSessionsData != null) ? thisSessionsData.AppState.ToString() : "<UNKNOWN>", false);
				}

				break;
			default:
				Log.BrokerAgent.TraceError("NotifyAppEvent -Invalid appEvent");
				break;
			}

			Log.BrokerAgent.TraceExit("NotifyAppEvent");
		}

		public void NotifyUserToken(Guid sessionKey, IntPtr userToken, Boolean logonComplete, String UserSID)
		{
			Log.BrokerAgent.TraceEntry("NotifyUserToken_1 - enter for session: '{0}' userToken '{1}'", sessionKey, userToken);

			// Disposed at the end of the block; the SID sent is read from the token's identity,
			// and an identity without a User gives an empty SID.
			using (var identity = new WindowsIdentity(userToken))
			{
				String userSid = (identity.User != null) ? identity.User.ToString() : String.Empty;
				Boolean notified;

				// CB-SINGLE SESSION 
				String legacySessionId;
				Boolean dummy;
				QuerySessionParametersCbv1.ReadLegacySessionId(sessionKey, out legacySessionId, out dummy);	// CB-Single Session
				String key;
				List<KeyValuePair<String, String>> dataToSend;
				// UserOnlyQuery uses the second timestamp chain and carries no state or controller
				// session id.
				var notification = CreateNotification("UserOnlyQuery", String.Empty, out key, out dataToSend, false, legacySessionId);

				// UserSid is the only property of this request.
				dataToSend.Add(new KeyValuePair<String, String>(key + ".UserSid", userSid));
				SendNotification(notification, dataToSend, out notified);

				// CB-SINGLE SESSION
				if (CbpLogging.IsEnabled)
				{
					CbpLogging.LogCbpNotifyUserToken(TracePrefix.AgentTracePrefix,SessionBrokeringMode.SingleSession.ToString(),CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, sessionKey, -1, userSid, notified, false, (m_Sink != null));
				}
			}

			Log.BrokerAgent.TraceExit("NotifyUserToken");
		}

		/// <summary>
		/// Stamps a new request and starts its property list: key comes from CBPv1CreateKey over
		/// launchTimeStamp, which every caller here fills with a legacy session id. A State entry
		/// is added only for a non-empty stackState, and the controller session id only when
		/// addControllerSessionId is set.
		/// </summary>
		private Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest CreateNotification( String notificationType, String stackState, out String key, out List<KeyValuePair<String, String>> dataToSend, Boolean addControllerSessionId, String launchTimeStamp)
		{
			var notificationRequest = new Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest();
			PopulateNotifyObject(notificationRequest, notificationType);

			dataToSend = new List<KeyValuePair<string, string>>();
			key = QuerySessionParametersCbv1.CBPv1CreateKey(launchTimeStamp);

			if (!String.IsNullOrEmpty(stackState))
			{
				dataToSend.Add(new KeyValuePair<String, String>(key + ".State",stackState));
			}

			if (addControllerSessionId)
			{
				AddBrokerControllerSessionId(key, dataToSend);
			}

			return notificationRequest;
		}

		/// <summary>
		/// Fills the header fields. The current UTC ticks become TimeStamp, and under the lock the
		/// chain for this query type swaps: if the last GenericWorkerQuery was stamped T1 and this
		/// one T2, this request gets PreviousTimeStamp T1 and the field becomes T2.
		/// </summary>
		private void PopulateNotifyObject(Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest notification, string notificationType)
		{
			notification.ControllerData = m_InformationManager.ControllerData;
			notification.TimeStamp = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
			notification.QueryId = notificationType;
			lock (LastNotificationLock)
			{
				if(notificationType == "GenericWorkerQuery")
				{
					notification.PreviousTimeStamp = m_LastGenericWorkerQueryNotificationSent;
					m_LastGenericWorkerQueryNotificationSent = notification.TimeStamp;
				}
				else // UserQuery
				{
					// Any type other than GenericWorkerQuery falls through to the user-only chain.
					notification.PreviousTimeStamp = m_LastUserOnlyQueryNotificationSent;
					m_LastUserOnlyQueryNotificationSent = notification.TimeStamp;
				}
			}	
		}

		/// <summary>
		/// Queries the id lazily and caches it in m_ControllerSessionId; when the query returns
		/// empty nothing is added and the next call queries again.
		/// </summary>
		private void AddBrokerControllerSessionId(String key, List<KeyValuePair<String, String>> dataToSend)
		{
			if (String.IsNullOrEmpty(m_ControllerSessionId))
			{
				m_ControllerSessionId = LaunchManager.QueryBrokerControllerSessionId(Guid.Empty, "Brokering.ControllerSessionID");
			}

			// ControllerSessionId may be Empty
			if (!String.IsNullOrEmpty(m_ControllerSessionId))
			{
				dataToSend.Add(new KeyValuePair<String, String>(key + ".Brokering.ControllerSessionID", m_ControllerSessionId));
			}
		}

		/// <summary>
		/// Keeps the per-session legacy id store in step with the session lifecycle and returns the
		/// id to put in the key.
		/// </summary>
		private static String PreprocessNotification(Guid sessionKey, AgentSessionEvent sessionEvent)
		{
			String legacySessionId = String.Empty;

			try
			{
				Boolean dummy;
				switch (sessionEvent)
				{
				case AgentSessionEvent.Logon:
					legacySessionId = LaunchManager.QueryLegacySessionId(sessionKey);	// CB-single session
					// This should never happen, CDA will send it when the launch is processed, but just in case...
					if (String.IsNullOrEmpty(legacySessionId))
					{
						// Logon with no brokered id: a new id is created and saved for this
						// session key.
						legacySessionId = QuerySessionParametersCbv1.CreateAndSaveLegacySessionId(sessionKey);
					}
					else
					{
						// Otherwise the brokered id is saved against the session key so later
						// events can read it.
						QuerySessionParametersCbv1.SavedBrokeredLegacySessionId(sessionKey, legacySessionId);
					}
					break;
				case AgentSessionEvent.Terminate:
					QuerySessionParametersCbv1.ReadLegacySessionId(sessionKey, out legacySessionId, out dummy);
					// Read before the removal so the Terminate notification still carries the id.
					QuerySessionParametersCbv1.RemoveLegacySessionId(sessionKey);
					break;
				default:
					QuerySessionParametersCbv1.ReadLegacySessionId(sessionKey, out legacySessionId, out dummy);
					break;				
				}
			}
			catch (Exception ex)
			{
				// Swallowed: the notification still goes out, using whatever value legacySessionId
				// held when the exception occurred, at first String.Empty.
				Log.BrokerAgent.TraceInformation("Exception pre-processing CBPv1 notificaitons for session key {0}, exception {1}",sessionKey, ex);
			}

			return legacySessionId;
		}

		/// <summary>
		/// Attaches the properties and calls m_Sink.Notify, setting notified only after that call
		/// returns. A failure, including the null-reference error when no channel is open, is
		/// traced and rethrown, so the CDE event at the end is raised only after a successful send
		/// or for a null notification.
		/// </summary>
		private void SendNotification(Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest notification, List<KeyValuePair<String, String>> dataToSend, out Boolean notified)
		{
			notified = false;
			if (notification != null)
			{
				if (dataToSend != null)
				{
					// Copied into an array, so later changes to the list do not reach the request.
					notification.Properties = dataToSend.ToArray();
				}

				try
				{
					Log.BrokerAgent.TraceInformation("=========>>>>> Notification manager CBPv1");
					Log.BrokerAgent.TraceInformation("  Notification.QueryId           : {0}", notification.QueryId);
					Log.BrokerAgent.TraceInformation("  Notification.TimeStamp         : {0}", notification.TimeStamp);
					Log.BrokerAgent.TraceInformation("  Notification.PreviousTimeStamp : {0}", notification.PreviousTimeStamp);
					if (notification.Properties == null || notification.Properties.Count == 0)
					{
						Log.BrokerAgent.TraceInformation("  Notification.Properties        : Empty");
					}
					else
					{
						Log.BrokerAgent.TraceInformation("  Notification.Properties");
						foreach (var property in notification.Properties)
						{
							// Null values are the deletions added for logoff and terminate.
							Log.BrokerAgent.TraceInformation("      {0} : {1}", property.Key, property.Value ?? "Deleted");
						}
					}
					m_Sink.Notify(notification);
					notified = true;
				}
				catch (Exception e)
				{
					Log.BrokerAgent.TraceError("A WCF error has occured while trying to send a Notify, Exception {0} of type {1}", e.Message, e.GetType());
					throw;
				}
			}

			CdeEvents.BrokerAgentEvents.BrokerAgentNotify((notification != null ? notification.QueryId : "No Query ID provided."));
		}

		/// <summary>
		/// Creates the sink without impersonation and replaces any previous one.
		/// </summary>
		public void OpenChannel()
		{
			// secure IPC
			m_Sink = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<IDynamicDataSink>(m_SinkServices, true, m_InformationManager.SupportMultipleForestEnvironment, true);

			IncrementOpenChannelCount();
		}

		/// <summary>
		/// Builds the sink inside RunImpersonated, so the channel is created under the token's
		/// user; the identity is disposed after the callback returns. The factory flags differ from
		/// the plain overload.
		/// </summary>
		public void OpenChannel(IntPtr userToken)
		{
			// WCF RPC call can be made with the impersonated user token
			using (WindowsIdentity userIdentity = new WindowsIdentity(userToken))
			{
				// The channel is created while impersonating the token's user, as the comment above
				// explains.
				WindowsIdentity.RunImpersonated(userIdentity.AccessToken, () =>
				{
					m_Sink = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<IDynamicDataSink>(m_SinkServices, true, true, false);

					IncrementOpenChannelCount();
				});
			}
		}

		public void OpenChannel(String TicketCache, Int32 Uid)
		{
		}

		public void CloseChannel()
		{
			// The global factory derives the channel from the sink; when it returns null the sink
			// and counter are left unchanged.
			IAgentClientChannel channel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref m_Sink);
			if (channel != null)
			{
				// Decremented before closing, so the count drops even if closing throws.
				DecrementOpenChannelCount();

				m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(channel);
				channel = null;
				// With the sink nulled, later notifications fail in SendNotification until
				// OpenChannel runs again.
				m_Sink = null;
			}
		}

		private void IncrementOpenChannelCount()
		{
			// A count above one means OpenChannel ran again without CloseChannel; the trace is the
			// only effect.
			if (++m_OpenChannelCount > 1)
			{
				Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1 Increment m_OpenChannelCount > 1 error = {0}", m_OpenChannelCount);
			}
		}

		private void DecrementOpenChannelCount()
		{
			// A count still above zero after a close means more opens than closes; again only
			// traced.
			if (--m_OpenChannelCount > 0)
			{
				Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1 Decrement m_OpenChannelCount > 0 error = {0}", m_OpenChannelCount);
			}
		}

	}
}
