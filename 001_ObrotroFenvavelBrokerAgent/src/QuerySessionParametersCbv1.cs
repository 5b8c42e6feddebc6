using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

using Dbg = Obrotro.Diagnostics.Tracing;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class QuerySessionParametersCbv1
    {
        /// <summary>
        /// The registry's VDA subkey.
        /// </summary>
        static IRegistryKey m_RegistryKey;
        
        /// <summary>
        /// Initialize the query parameter class.
        /// </summary>
        /// <param name="informationManager">Information manager.</param>
        public static void Initialize(IInformationManager informationManager)
        {
            // Every registry method below does nothing while this field is null, so Initialize
            // must run before any legacy id is saved or read.
            m_RegistryKey = informationManager.VdaRegistryKey;

            // Create a volatile registry key for the legacy session Id.
            CreateVolatileLegaceSessionIdKey();
        }
                
        /// <summary>
        /// Get the CBP 1.0 query string to request the current state of a session using the user's SID to support brokered users without Windows logon accounts.
        /// </summary>
        /// <param name="key">Base key for each piece of session status data.</param>
        /// <param name="agentSessionData">Agent session data class instance.</param>
        /// <param name="dataToSend">List to which to add session status data strings.</param>
        /// <param name="workstationState">Workstation state.</param>
        /// <param name="launchTimestamp">Unique timestamp for this session, formatted using UTC Round Trip pattern.</param>
        /// <param name="addSessionState">Indicates whether to add a session state variable.</param>
        public static void CBPv1AddSessionParameters(string key, AgentSessionData agentSessionData, List<KeyValuePair<string, string>> dataToSend, String workstationState, string launchTimestamp, bool addSessionState)
        {
            if (agentSessionData != null)
            {
                //if it's a RDP request on a TS that is not brokered, then it mean a Windows on Linux VDA, then use console protocol for that case
                if (agentSessionData.Protocol == Accessors.Protocol.Rdp && !agentSessionData.IsBrokered)
                    agentSessionData.Protocol = Accessors.Protocol.Console;
              
                // Added before the protocol branch so both the console and the remote path report
                // the logon time.
                CBPv1ConditionallyAddDataToSend(dataToSend, key, ".LogonTime", launchTimestamp);

                if (agentSessionData.Protocol != Accessors.Protocol.Console)
                {
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".ConnectedViaIP", agentSessionData.ConnectedViaIP);

                    // Broker Agent will get a blank UserSid if this is a session 0 RDP connection
                    if (!String.IsNullOrEmpty(agentSessionData.UserSid))
                    {
                        CBPv1ConditionallyAddDataToSend(dataToSend, key, ".UserSid", agentSessionData.UserSid.ToString(CultureInfo.InvariantCulture));
                        CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Brokering.UserSid", agentSessionData.UserSid.ToString(CultureInfo.InvariantCulture));
                    }
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Connection.Protocol", agentSessionData.Protocol.ToString());
                    string encryptionLevelString;

                    // The enum is turned into the numeric code sent to the broker; any level not
                    // listed is sent as "0".
                    switch (agentSessionData.EncryptionLevel)
                    {
                        case EncryptionLevel.BasicNone:
                            encryptionLevelString = "1";
                            break;

                        case EncryptionLevel.BasicBasic:
                            encryptionLevelString = "2";
                            break;

                        case EncryptionLevel.RC5Login:
                            encryptionLevelString = "10";
                            break;

                        case EncryptionLevel.RC540:
                            encryptionLevelString = "20";
                            break;

                        case EncryptionLevel.RC556:
                            encryptionLevelString = "30";
                            break;

                        case EncryptionLevel.RC5128:
                            encryptionLevelString = "40";
                            break;

                        default:
                            encryptionLevelString = "0";
                            break;
                    }
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Connection.EncryptionLevel", encryptionLevelString);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Address", agentSessionData.ClientIP);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Name", agentSessionData.ClientName);
                    // "X8" gives eight uppercase hex digits with zero padding, so 255 is sent as
                    // "000000FF".
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.HardwareId", agentSessionData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Version", agentSessionData.ClientVersion.ToString(CultureInfo.CurrentCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.ClientBuildNumber", agentSessionData.ClientBuildNumber);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Display.HorizontalResolution", agentSessionData.DisplayHorizontalResolution.ToString(CultureInfo.CurrentCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Display.VerticalResolution", agentSessionData.DisplayVerticalResolution.ToString(CultureInfo.CurrentCulture));
                    // When the session state is added, both values come from SessionState and the
                    // workstationState argument is not used on this path.
                    if (addSessionState)
                    {
                        string sessionStateString = null;
                        string workstationStateString = null;

                        switch (agentSessionData.SessionState)
                        {
                            // Undefined is reported as a deleted session on an available machine,
                            // while every live state reports the machine as full.
                            case IcaSessionState.Undefined:
                                workstationStateString = "Deleted";
                                sessionStateString = "Available";
                                break;

                            case IcaSessionState.Active:
                                workstationStateString = "Active";
                                sessionStateString = "FullCapacity";
                                break;

                            case IcaSessionState.Connected:
                                workstationStateString = "Connected";
                                sessionStateString = "FullCapacity";
                                break;

                            case IcaSessionState.Disconnected:
                                workstationStateString = "Disconnected";
                                sessionStateString = "FullCapacity";
                                break;

                            // For any other state both strings stay null, so ".State" is left out
                            // but "Workstation.State" is still added with a null value.
                            default:
                                break;
                        }

                        CBPv1ConditionallyAddDataToSend(dataToSend, key, ".State", workstationStateString);
                        // "Workstation.State" has no session key prefix and is added directly, so
                        // it is always present even when its value is null or empty.
                        dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", sessionStateString));
                    }
                    else
                    {
                        dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", workstationState));
                    }
                }
                else
                {
                    // A console session reports only the logon time, a fixed "ConsoleLoggedIn"
                    // state, the SID and the machine state given by the caller.
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".State", "ConsoleLoggedIn");
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".UserSid", agentSessionData.UserSid);
                    dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", workstationState));
                }
            }
        }
        
        /// <summary>
        /// Get the CBP 1.0 query string to request the current state of a session using the user's SID to support brokered users without Windows logon accounts after a reconnect.
        /// </summary>
        /// <param name="key">Base key for each piece of session status data.</param>
        /// <param name="agentSessionData">Agent session data class instance.</param>
        /// <param name="dataToSend">List to which to add session status data strings.</param>        
        /// <param name="launchTimestamp">Unique timestamp for this session, formatted using UTC Round Trip pattern.</param>
        public static void CBPv1AddReconnectSessionParameters(string key, AgentSessionData agentSessionData, List<KeyValuePair<string, string>> dataToSend, string launchTimestamp)
        {
            if (agentSessionData != null)
            {
                // After a reconnect the machine is always reported as "FullCapacity", whatever the
                // protocol.
                if (agentSessionData.Protocol == Accessors.Protocol.Console)
                {
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".State", "ConsoleLoggedIn");
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".LogonTime", launchTimestamp);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".UserSid", agentSessionData.UserSid);
                    dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", "FullCapacity"));
                }
                else
                {
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".ConnectedViaIP", agentSessionData.ConnectedViaIP);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Address", agentSessionData.ClientIP);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Name", agentSessionData.ClientName);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.HardwareId", agentSessionData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.Version", agentSessionData.ClientVersion.ToString(CultureInfo.CurrentCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Client.ClientBuildNumber", agentSessionData.ClientBuildNumber);
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Display.HorizontalResolution", agentSessionData.DisplayHorizontalResolution.ToString(CultureInfo.CurrentCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Display.VerticalResolution", agentSessionData.DisplayVerticalResolution.ToString(CultureInfo.CurrentCulture));
                    // This path does not check UserSid, so callers must supply a non-null value
                    // here or the ToString call throws.
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".UserSid", agentSessionData.UserSid.ToString(CultureInfo.InvariantCulture));
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".Connection.Protocol", agentSessionData.Protocol.ToString());
                    CBPv1ConditionallyAddDataToSend(dataToSend, key, ".State", "Active");
                    dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", "FullCapacity"));
                }
            }
        }

        /// <summary>
        /// Get the CBP 1.0 query string to request the current state of a session using the user's SID to support brokered users without Windows logon accounts after a disconnect.
        /// </summary>
        /// <param name="key">Base key for each piece of session status data.</param>
        /// <param name="agentSessionData">Agent session data class instance.</param>
        /// <param name="dataToSend">List to which to add session status data strings.</param>        
        /// <param name="launchTimestamp">Unique timestamp for this session, formatted using UTC Round Trip pattern.</param>
        public static void CBPv1AddDisconnectSessionParameters(string key, AgentSessionData agentSessionData, List<KeyValuePair<string, string>> dataToSend, string launchTimestamp)
        {
            if (agentSessionData != null)
            {
                CBPv1ConditionallyAddDataToSend(dataToSend, key, ".LogonTime", launchTimestamp);
                CBPv1ConditionallyAddDataToSend(dataToSend, key, ".UserSid", agentSessionData.UserSid.ToString(CultureInfo.InvariantCulture));
                CBPv1ConditionallyAddDataToSend(dataToSend, key, ".ConnectedViaIP", agentSessionData.ConnectedViaIP);
            }
            // These two entries are added even when agentSessionData is null, so a disconnect
            // always reports at least the state.
            CBPv1ConditionallyAddDataToSend(dataToSend, key, ".State", "Disconnected");
            dataToSend.Add(new KeyValuePair<string, string>("Workstation.State", "FullCapacity"));
        }

        /// <summary>
        /// Add to the data to send if there is a key value.
        /// </summary>
        /// <param name="dataToSend">List to which to add session status data strings.</param>
        /// <param name="key">Base key for each piece of session status data.</param>
        /// <param name="keyName">Name of key to add.</param>
        /// <param name="keyValue">Value of key to add.</param>
        public static void CBPv1ConditionallyAddDataToSend(List<KeyValuePair<string, string>> dataToSend, string key, string keyName, string keyValue)
        {
            if (!String.IsNullOrEmpty(keyValue))
            {
                // The entry name is the session key followed by the suffix; for example, key
                // "Session.0:T" and ".State" give "Session.0:T.State". Null or empty values are
                // left out.
                dataToSend.Add(new KeyValuePair<string, string>(key + keyName, keyValue));
            }
        }

        /// <summary>
        /// Create a key for a session.
        /// </summary>
        /// <param name="launchTimestamp">The session launch time, in UTC, formatted using the round trip pattern (O).</param>
        /// <returns>The key which will be used to issue queries to the broker.</returns>
        public static string CBPv1CreateKey(string launchTimestamp)
        {
            // The session number part is always "0", so the launch timestamp alone tells sessions
            // apart. A round-trip timestamp contains colons of its own, so the key holds more than
            // one ':'.
            return "Session." + "0" + ":" + launchTimestamp;
        }

        /// <summary>
        /// Save the legacy session Id.
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="legacySessionId">Legacy session Id.</param>
        public static void SavedBrokeredLegacySessionId(Guid sessionKey, string legacySessionId)
        {
            if (!string.IsNullOrEmpty(legacySessionId))
            {
                try
                {                    
                    if (m_RegistryKey != null)
                    {
                        using (IRegistryKey registryKey = m_RegistryKey.OpenSubkey("LegacySessionIds", true))
                        {
                            // The ":B" suffix is what ReadLegacySessionId reads as the brokered
                            // flag. Because the reader splits on ':', a legacySessionId containing
                            // a colon would come back cut at its first colon.
                            registryKey.SetValue(sessionKey.ToString(), legacySessionId + ":B");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Failures are only traced, and the caller gets no sign that the id was not
                    // saved.
                    Log.BrokerAgent.TraceInformation("Exception updating legacy session Id, session key {0}, legacy session id {1}, exception {2}", sessionKey, legacySessionId, exception);
                }
            }
        }        
        
        /// <summary>
        /// Create a legacy session Id and save it in the registry.
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        /// <returns>The legacy session Id.</returns>
        public static string CreateAndSaveLegacySessionId(Guid sessionKey)
        {
            string legacyId = string.Empty;
            
            if (string.IsNullOrEmpty(legacyId))
            {
                try
                {                    
                    // The id is the current UTC tick count in invariant decimal digits, with no
                    // ":B" suffix, so ReadLegacySessionId reports it as not brokered.
                    legacyId = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                    if (m_RegistryKey != null)
                    {
                        using (IRegistryKey registryKey = m_RegistryKey.OpenSubkey("LegacySessionIds", true))
                        {
                            registryKey.SetValue(sessionKey.ToString(), legacyId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.BrokerAgent.TraceInformation("Exception updating legacy session Id, session key {0}, legacy session id {1}, exception {2}", sessionKey, legacyId, exception);
                }
            }
            // The id is returned even when the registry write threw or m_RegistryKey is null, so
            // the caller may hold an id that was never stored.
            return legacyId;
        }

        /// <summary>
        /// Read the saved legacy session Id.
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="legacySessionId">Legacy session Id.</param>
        /// <param name="brokeredSession">Indicates if the session was launched by a broker.</param>
        public static void ReadLegacySessionId(Guid sessionKey, out string legacySessionId, out bool brokeredSession)
        {
            brokeredSession = false;
            legacySessionId = string.Empty;
            try
            {            
                if (m_RegistryKey != null)
                {
                    using (IRegistryKey registryKey = m_RegistryKey.OpenSubkey("LegacySessionIds", true))
                    {
                        legacySessionId = registryKey.GetValue(sessionKey.ToString()) as string;
                        if (!string.IsNullOrEmpty(legacySessionId))
                        {
                            string[] legacyId = legacySessionId.Split(':');
                            // A stored value with a colon is split at each ':'; the first part
                            // becomes the id and a second part of exactly "B" marks a brokered
                            // session. For example, "12345:B" gives id "12345" and brokered true,
                            // while "12345:X" gives id "12345" and brokered false. A value with no
                            // colon is returned whole as non-brokered.
                            if (legacyId.Count() > 1)
                            {
                                if (string.CompareOrdinal(legacyId[1], "B") == 0)
                                {
                                    brokeredSession = true;
                                }
                                legacySessionId = legacyId[0];
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceInformation("Exception reading legacy session Id, session key {0}, exception {1}", sessionKey, exception);
            }
        }

        /// <summary>
        /// Remove the saved legacy session Id.
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        public static void RemoveLegacySessionId(Guid sessionKey)
        {
            try
            {
                if (m_RegistryKey != null)
                {
                    using (IRegistryKey registryKey = m_RegistryKey.OpenSubkey("LegacySessionIds", true))
                    {
                        registryKey.DeleteValue(sessionKey.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceInformation("Exception removing legacy session Id, session key {0}, exception {1}", sessionKey, exception);
            }
        }

        
        /// <summary>
        /// Find a session key which is used for a legacy session Id.
        /// </summary>
        /// <param name="sessionKeyList">Session key list.</param>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="legacySessionKey">Legacy session key.</param>
        public static void FindLegacySessionIdKey(IEnumerable<Guid> sessionKeyList, out Guid sessionKey, out string legacySessionKey)
        {
            bool brokeredSession;
            sessionKey = Guid.Empty;
            legacySessionKey = string.Empty;

            // Scan the session keys in the given list to determine if a session Id was saved for a session.
            foreach (Guid key in sessionKeyList)
            {
                string foundLegacySessionKey;
                ReadLegacySessionId(key, out foundLegacySessionKey, out brokeredSession);
                // If legacy session Id was found, keep scanning unless it is a brokered session.
                if (!string.IsNullOrEmpty(foundLegacySessionKey))
                {
                    sessionKey = key;
                    legacySessionKey = foundLegacySessionKey;
                    // A non-brokered match is kept but the scan goes on, so a later brokered match
                    // replaces it and ends the loop. Without a brokered match the last
                    // non-brokered one in list order wins. If the list is empty or nothing
                    // matches, the outputs stay Guid.Empty and an empty string.
                    if (brokeredSession)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Create a volatile key used for a legacy session Id cross reference.
        /// </summary>
        static void CreateVolatileLegaceSessionIdKey()
        {
            try
            {
                // If the agent key does not exist under LocalMachine, vdKey is null and no subkey
                // is created.
                using (IRegistryKey vdKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
                {
                    if (vdKey != null)
                    {
                        // A volatile key is not written to disk and is gone after a restart, so
                        // saved legacy ids never outlive a reboot. This runs from Initialize so
                        // the "LegacySessionIds" subkey exists before the save, read and remove
                        // methods open it.
                        vdKey.CreateSubkey("LegacySessionIds", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceInformation("Exception creating legacy session Id cross reference key {0}", exception);
            }
        }
    }
}
