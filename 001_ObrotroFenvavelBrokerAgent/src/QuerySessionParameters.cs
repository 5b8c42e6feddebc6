/*
 * Collects one session's parameters into an AgentSessionData snapshot and answers narrower
 * per-session questions such as user SID, per-application counts, protocol and key validity.
 * AgentSessionData copies every value from an ISessionParametersAccessors in a single pass, either
 * from one it opens and disposes itself for a session key or from one the caller supplies and
 * keeps. Along the way it normalizes the logon time, client addresses, app-state duration and user
 * SID. QuerySessionParameters reads a trace flag into a static field when constructed, then opens
 * a fresh accessor per query inside a using block. Most queries turn exceptions into false, empty
 * or Undefined results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class AgentSessionData
    {
        /// <summary>
        /// Indices into the comma-separated UserLogonTime string, which must hold exactly six
        /// fields in the order year, month, day, hour, minute, second.
        /// </summary>
        private const int UserLogonTimeYear = 0;
        private const int UserLogonTimeMonth = 1;
        private const int UserLogonTimeDay = 2;
        private const int UserLogonTimeHour = 3;
        private const int UserLogonTimeMinute = 4;
        private const int UserLogonTimeSecond = 5;

        // From common session data
        public Guid SessionKey { get; set; }
        public Accessors.Protocol Protocol { get; set; }
        public bool IsBrokered { get; set; }

        // From policies
        public AppState AppState { get; private set; }
        public TimeSpan AppStateDuration { get; private set; }
        /// <summary>
        /// Stays null when the accessor reports no app names; otherwise it is a new list built by
        /// ToList, separate from the accessor's sequence.
        /// </summary>
        public IList<String> Applications { get; private set; }
        public String PublishedName { get; private set; }
        public String InitialProgram { get; private set; }
        /// <summary>
        /// Defaults to the UTC time the object was built unless the accessor supplies a parseable
        /// six-field logon time.
        /// </summary>
        public DateTime LogonTime { get; set; }
        public String UserSid { get; set;}
        /// <summary>
        /// Always holds a string that IPAddress.Parse accepted, or the loopback fallback when the
        /// accessor's value did not parse.
        /// </summary>
        public String ClientIP { get; set; }
        public IpAddressType ClientIpType { get; private set; }
        public String ConnectedViaIP { get; set; }
        public IpAddressType ConnectedViaIPType { get; set; }
        public String ClientName { get; private set; }
        public String ClientVersion { get; private set; }
        public int ClientHardwareId { get; private set; }
        public int ClientProductId { get; set; }
        public String ClientBuildNumber { get; private set; }
        /// <summary>
        /// Raw client address exactly as the accessor reported it, kept even when it failed to
        /// parse and ClientIP fell back to loopback.
        /// </summary>
        public String ClientAddress { get; private set; }
        public int DisplayHorizontalResolution { get; private set; }
        public int DisplayVerticalResolution { get; private set; }
        public EncryptionLevel EncryptionLevel { get; private set; }
        public IcaSessionState SessionState { get; private set; }
        public String DomainName { get; set; }
        public String UserName { get; set; }
        public bool PreLogoff { get; private set; }
        public bool IsAnonymous { get; private set; }
        public bool SessionToLingerAfterLastApp { get; private set; }
        // Additional Summary info not from Policies
        public AgentConnectionMode ConnectionMode { get; private set; }

        // Support for tracking
        public Guid TenantId { get; private set; }
        /// <summary>
        /// Empty string and TenantId is Guid.Empty when the object is loaded by session key alone.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// Leaves every property at its default, so Applications and the string properties are null
        /// until set.
        /// </summary>
        public AgentSessionData()
        {
        }

        // Constructor to load session data when under WorkerService process
        public AgentSessionData(Guid sessionKey)
        {
            // The accessor is disposed when this block ends, so all reads must finish inside
            // AgentSessionDataInternal.
            using (ISessionParametersAccessors sessionParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
            {
                // No tracking context exists on this path, so tenant and user fall back to
                // Guid.Empty and an empty string.
                AgentSessionDataInternal(sessionParametersAccessors, sessionKey, Guid.Empty, string.Empty);
            }
        }

        /// <summary>
        /// The caller owns the accessor, and this constructor does not dispose it.
        /// </summary>
        public AgentSessionData(ISessionParametersAccessors sessionParametersAccessors, Guid sessionKey, Guid tentantId, string userId)
        {
            AgentSessionDataInternal(sessionParametersAccessors, sessionKey, tentantId, userId);
        }

        /// <summary>
        /// Fills every property in one pass. Reads that are not wrapped in try, including the
        /// six-field logon-time conversion, throw out of the constructor.
        /// QuerySessionParameterDetails catches such exceptions and reports false.
        /// </summary>
        private void AgentSessionDataInternal(ISessionParametersAccessors sessionParametersAccessors, Guid sessionKey, Guid tentantId, string userId)
        {
            // Session data not from policies
            Log.SessionParameters.TraceInformation("AgentSessionData.AgentSessionDataInternal: Found session {0}", sessionParametersAccessors.CtxSessionKey);
            SessionKey = sessionKey;
            this.Protocol = sessionParametersAccessors.ProtocolType;
            IsBrokered = sessionParametersAccessors.IsBrokered;

            // Policies
            if (sessionParametersAccessors.AppNames != null)
                this.Applications = sessionParametersAccessors.AppNames.ToList<String>();

            // Fallback value, overwritten only by a successfully parsed six-part UserLogonTime
            // below.
            this.LogonTime = DateTime.UtcNow;
            this.PublishedName = sessionParametersAccessors.PublishedName;
            this.InitialProgram = sessionParametersAccessors.InitialProgram;

            String RDPLogonTime;
            // An exception while reading the logon time counts as "no value", so LogonTime keeps
            // the current UTC time.
            try
            {
                RDPLogonTime = sessionParametersAccessors.UserLogonTime;
            }
            catch
            {
                RDPLogonTime = string.Empty;
            }

            if (!string.IsNullOrEmpty(RDPLogonTime))
            {
                String[] timeSplits = RDPLogonTime.Split(',');
                // Any other field count, such as "a,b" with two parts, skips parsing and keeps the
                // default. Six parts with a non-numeric or out-of-range field throw from
                // Convert.ToInt32 or the DateTime constructor.
                if (timeSplits.Length == 6)
                {
                    // Set the logon time using year, month, day, hour, minute and second
                    this.LogonTime = new DateTime(Convert.ToInt32(timeSplits[UserLogonTimeYear], CultureInfo.InvariantCulture),
                                                  Convert.ToInt32(timeSplits[UserLogonTimeMonth], CultureInfo.InvariantCulture),
                                                  Convert.ToInt32(timeSplits[UserLogonTimeDay], CultureInfo.InvariantCulture),
                                                  Convert.ToInt32(timeSplits[UserLogonTimeHour], CultureInfo.InvariantCulture),
                                                  Convert.ToInt32(timeSplits[UserLogonTimeMinute], CultureInfo.InvariantCulture),
                                                  Convert.ToInt32(timeSplits[UserLogonTimeSecond], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                }
            }
            // Direct cast with no range check, so an unrecognized number becomes an unnamed
            // EncryptionLevel value.
            this.EncryptionLevel = (EncryptionLevel)sessionParametersAccessors.EncryptionLevel;
            try
            {
                // The parse result is discarded and serves only as validation. A null or malformed
                // address throws and is replaced by loopback.
                System.Net.IPAddress.Parse(sessionParametersAccessors.ClientAddress);
                this.ClientIP = sessionParametersAccessors.ClientAddress;
            }
            catch
            {
                this.ClientIP = "127.0.0.1";
            }
            // The family is mapped from the accessor independently, so it describes the reported
            // address even when ClientIP fell back to loopback.
            ClientIpType = Stack2Agent.StackAddressFamilyToIpType(sessionParametersAccessors.ClientAddressFamily);
            this.ClientName = sessionParametersAccessors.ClientName;
            this.ClientAddress = sessionParametersAccessors.ClientAddress;
            this.ClientVersion = sessionParametersAccessors.ClientVersion;
            this.ClientHardwareId = sessionParametersAccessors.ClientHardwareId;
            this.ClientProductId = sessionParametersAccessors.ClientProductId;
            // Invariant culture keeps the text independent of the machine's regional settings.
            this.ClientBuildNumber = sessionParametersAccessors.ClientBuildNumber.ToString(CultureInfo.InvariantCulture);

            this.DisplayHorizontalResolution = sessionParametersAccessors.HRes;
            this.DisplayVerticalResolution = sessionParametersAccessors.VRes;
            
            this.ConnectionMode = Stack2Agent.StackConnectionModeToAgentConnectionMode(sessionParametersAccessors.ConnectionMode);
            this.AppState = Stack2Cbp.StackAppStateToCbpAppState(sessionParametersAccessors.AppState);
            try
            {
                // ParseExact needs exactly this layout with two-digit month, day and time fields.
                // If the change happened ten minutes ago, AppStateDuration becomes 00:10:00.
                DateTime m_AppStateChangeTime = DateTime.ParseExact(sessionParametersAccessors.AppStateChangeTime, "yyyy,MM,dd,HH,mm,ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                this.AppStateDuration = DateTime.UtcNow.Subtract(m_AppStateChangeTime);
            }
            catch
            {
                // If the application just did a transition there is a small window where the time might be garbage
                // In that case, we want to say this app is completely new
                this.AppStateDuration = new TimeSpan(0);
            }
            this.SessionToLingerAfterLastApp = sessionParametersAccessors.SessionToLingerAfterLastApp;
            this.SessionState = Stack2Agent.NormalizeSessionState(sessionParametersAccessors.SessionState);
            // Any nonzero value means pre-logoff, for example 1 gives true and 0 gives false.
            this.PreLogoff = (sessionParametersAccessors.SessionInPreLogoff != 0);
            try
            {
                // Same validate-then-fallback pattern as ClientIP, so ConnectedViaIP is either
                // parseable or loopback.
                System.Net.IPAddress.Parse(sessionParametersAccessors.ConnectedViaIpAddress);
                this.ConnectedViaIP = sessionParametersAccessors.ConnectedViaIpAddress;
            }
            catch
            {
                this.ConnectedViaIP = "127.0.0.1";
            }
            this.ConnectedViaIPType = Stack2Agent.StackAddressFamilyToIpType(sessionParametersAccessors.ConnectedViaIpAddressFamily);
            this.DomainName = sessionParametersAccessors.DomainName;
            this.UserName = sessionParametersAccessors.UserName;
            this.UserSid = sessionParametersAccessors.UserSid;
            this.IsAnonymous = sessionParametersAccessors.IsAnonymousSession;

            // Both an empty SID and, on a client-OS agent, a SID that UserSupport identifies as
            // local end up as null, so consumers cannot tell these cases apart.
            if (String.IsNullOrEmpty(UserSid) || ((InformationManager.g_BrokerAgentOS == BrokerAgentOS.Client) && UserSupport.IsLocalUser(UserSid)))
            {
                this.UserSid = null;
            }

            // Set tracing data
            TenantId = tentantId;
            UserId = userId;
        }
    }

	/// <summary>
	/// Reference type, so an instance fetched from the dictionary can be incremented in place.
	/// </summary>
	public class AppCount
	{
		// Count of number of times the application has been run
		public int Count { get; set; }

		public AppCount()
		{
			Count = 0;
		}
	}

	/// <summary>
	/// Each query method opens its own accessor for the key and disposes it before returning, so no
	/// accessor state is shared between calls.
	/// </summary>
	public class QuerySessionParameters : IQuerySessionParameters
    {
        /// <summary>
        /// Static, so constructing any instance overwrites the flag seen by every instance.
        /// </summary>
        static bool m_TraceSessionParameters = false;

        public QuerySessionParameters()
        {
            // The setting is read only here, so later changes take effect only when a new instance
            // is constructed.
            IAgentParametersAccessors agentParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateAgentParametersAccessors(LockSetting.No, CacheSetting.No);
            m_TraceSessionParameters = agentParametersAccessors.TraceSessionParameters;
        }

        // callers are responsible for cleanup
        public bool QuerySessionParameterDetails(Guid sessionKey, out AgentSessionData sessionData)
        {
            bool returnValue = false;
            // Callers must check the return value, because sessionData stays null whenever
            // construction throws.
            sessionData = null;
            try
            {
                sessionData = new AgentSessionData(sessionKey);

                if (m_TraceSessionParameters)
                {
                    // Now log the information as needed for the support group
                    Log.SessionParameters.TraceInformation("    SessionKey {0}", sessionData.SessionKey);
                    Log.SessionParameters.TraceInformation("             Protocol {0}", sessionData.Protocol);
                    Log.SessionParameters.TraceInformation("             IsBrokered {0}", sessionData.IsBrokered);
                    Log.SessionParameters.TraceInformation("             AppState {0}", sessionData.AppState);
                    Log.SessionParameters.TraceInformation("             AppStateDuration {0}", sessionData.AppStateDuration);
                    Log.SessionParameters.TraceInformation("             SessionToLingerAfterLastApp {0}", sessionData.SessionToLingerAfterLastApp);
                    // Applications can be null, and string.Join throws on a null sequence, so an
                    // empty sequence is substituted.
                    Log.SessionParameters.TraceInformation("             Applications {0}", string.Join(",", sessionData.Applications ?? Enumerable.Empty<string>()));
                    Log.SessionParameters.TraceInformation("             LogonTime {0}", sessionData.LogonTime);
                    Log.SessionParameters.TraceInformation("             EncryptionLevel {0}", sessionData.EncryptionLevel);
                    Log.SessionParameters.TraceInformation("             ClientIP {0}", sessionData.ClientIP);
                    Log.SessionParameters.TraceInformation("             ClientIpType {0}", sessionData.ClientIpType);
                    Log.SessionParameters.TraceInformation("             ConnectedViaIP {0}", sessionData.ConnectedViaIP);
                    Log.SessionParameters.TraceInformation("             ConnectedViaIPType {0}", sessionData.ConnectedViaIPType);
                    Log.SessionParameters.TraceInformation("             ClientName {0}", sessionData.ClientName);
                    Log.SessionParameters.TraceInformation("             ClientAddress {0}", sessionData.ClientAddress);
                    Log.SessionParameters.TraceInformation("             ClientVersion {0}", sessionData.ClientVersion);
                    // Formatted as eight uppercase hex digits, for example 255 is traced as
                    // 000000FF.
                    Log.SessionParameters.TraceInformation("             ClientHardwareId {0}", sessionData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture));
                    Log.SessionParameters.TraceInformation("             ClientProductId {0}", sessionData.ClientProductId.ToString("X8", CultureInfo.InvariantCulture));
                    Log.SessionParameters.TraceInformation("             ClientBuildNumber {0}", sessionData.ClientBuildNumber);
                    Log.SessionParameters.TraceInformation("             DisplayHorizontalResolution {0}", sessionData.DisplayHorizontalResolution);
                    Log.SessionParameters.TraceInformation("             DisplayVerticalResolution {0}", sessionData.DisplayVerticalResolution);
                    Log.SessionParameters.TraceInformation("             UserSid {0}", sessionData.UserSid);
                    Log.SessionParameters.TraceInformation("             SessionState {0}", sessionData.SessionState);
                    Log.SessionParameters.TraceInformation("             PreLogoff {0}", sessionData.PreLogoff);
                    Log.SessionParameters.TraceInformation("             DomainName {0}", sessionData.DomainName);
                    Log.SessionParameters.TraceInformation("             UserName {0}", sessionData.UserName);
                    Log.SessionParameters.TraceInformation("             IsAnonymous {0}", sessionData.IsAnonymous);
                    Log.SessionParameters.TraceInformation("             ConnectionMode {0}", sessionData.ConnectionMode);
                }

                returnValue = true;
            }
            catch
            {
                // Only the key is logged, so the exception that caused the failure is lost.
                Log.SessionParameters.TraceInformation("QuerySessionParameters.QuerySessionParameterDetails: Unable to find session data for session key {0}", sessionKey);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the accessor's raw SID without the nulling done in AgentSessionData, so the
        /// result can be empty or a local-user SID. On any exception it returns false with an empty
        /// string.
        /// </summary>
        public bool QuerySessionUserSid(Guid sessionKey, out string userSid)
        {
			bool returnValue = false;
			try
			{
				using (ISessionParametersAccessors sessionParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
				{
					userSid = sessionParametersAccessors.UserSid;
				}
				returnValue = true;
			}
			catch
			{
				userSid = string.Empty;
			}

			// Logged on both the success and failure paths.
			Log.SessionParameters.TraceInformation("QuerySessionParameters.QuerySessionUserSid: User Sid {0}", userSid);

            return returnValue;
        }

        public bool QuerySessionAppInfo(Guid sessionKey, out Dictionary<String, AppCount> appInfo)
        {
			bool status;

			// Accessor creation sits outside any try, so a failure to open the session throws to
			// the caller instead of returning false.
			using (ISessionParametersAccessors sessionParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
			{
				status = QuerySessionAppInfo(sessionParametersAccessors, out appInfo);
			}

			return status;
		}

		/// <summary>
		/// Counts occurrences case-insensitively by upper-casing names, so "Notepad", "NOTEPAD" and
		/// "calc" give NOTEPAD=2 and CALC=1. A null list yields null and false, and an empty list
		/// yields an empty dictionary and true.
		/// </summary>
		public bool QuerySessionAppInfo(ISessionParametersAccessors sessionParametersAccessors, out Dictionary<String, AppCount> appInfo)
		{
			appInfo = null;
			try
			{
				// Assigned before the loop, so an exception mid-loop returns false while appInfo
				// keeps the partly filled dictionary.
				appInfo = new Dictionary<String, AppCount>();

				IEnumerable<string> appNames = sessionParametersAccessors.AppNames;

				// Older OSs won't support per-app logging, check for null
				if (appNames == null)
				{
                    Log.SessionParameters.TraceInformation("QuerySessionParameters.QuerySessionAppInfo: No apps");
					appInfo = null;
					return false;
				}

				foreach (String appName in appNames)
				{
					// Check for NULL string
					if (string.IsNullOrEmpty(appName))
					{
						// Null or empty names are skipped and do not affect the counts of other
						// entries.
						Log.SessionParameters.TraceError("QuerySessionParameters.QuerySessionAppInfo: Empty browser name returned, skipping");
						continue;
					}
				
					AppCount appInstance;
					String appKey = appName.ToUpperInvariant();
					if (appInfo.TryGetValue(appKey, out appInstance))
					{
						appInstance.Count += 1;
						appInfo[appKey] = appInstance;
					}
					else
					{
						appInfo[appKey] = new AppCount() { Count = 1 };
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.SessionParameters.TraceError("QuerySessionParameters.QuerySessionAppInfo: Exception thrown : {0}", ex.ToString());

				return false;
			}
        }

        // No need to do explicit session ID checks since QuerySessionParameters will fail
		// if it is an invalid session ID.
        public Accessors.Protocol QuerySessionProtocol(Guid sessionKey)
        {
			// Undefined is also the result when opening the session or reading its protocol
			// throws.
			Accessors.Protocol protocol = Accessors.Protocol.Undefined;
			try
			{
				using (ISessionParametersAccessors sessionParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
				{
					protocol = sessionParametersAccessors.ProtocolType;
				}
			}
			catch
			{
				protocol = Accessors.Protocol.Undefined;
			}

			return protocol;
        }

		/// <summary>
		/// A key counts as valid only if the session can be opened and has moved past its initial
		/// state; a session still in its initial state (Undefined) reports false.
		/// </summary>
		public bool VerifySessionKey(Guid sessionKey)
		{
			bool status = false;
			try
			{
				// Any exception while opening or reading the session counts as an invalid key.
				using (ISessionParametersAccessors sessionParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
				{
					if (sessionParametersAccessors.SessionState != Session_State.Undefined)
					{
						status = true;
					}
				}
			}
			catch (Exception)
			{
				status = false;
			}
			return status;
		}
    }
}
