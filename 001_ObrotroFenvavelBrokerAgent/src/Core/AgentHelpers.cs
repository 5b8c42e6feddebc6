/*
 * Helpers shared across the broker agent, grouped under three namespaces. Two exception types
 * report missing sessions and refused session operations. SessionDataStorage keeps a few strings
 * per session in a machine registry key. UserSupport resolves SIDs through a Win32 wrapper and the
 * stack manager. Stack2Cbp and Stack2Agent map stack enums onto protocol and agent enums, sending
 * every unlisted value to a fallback member. SerializationSupport and SerializableDictionary turn
 * objects into XML text and back, and ITimerFactory lets a caller swap in its own clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The session does not exist (on the stack or in the agent).
    /// </summary>
    [Serializable]
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException()
        {
        }

        /// <summary>
        /// Only this constructor sets SessionKey and puts the key into the message text.
        /// </summary>
        public SessionNotFoundException(Guid sessionKey) : base("Session " + sessionKey + " not found")
        {
            SessionKey = sessionKey;
        }

        public SessionNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// Stays Guid.Empty when the parameterless or message-only constructor was used.
        /// </summary>
        public Guid SessionKey { get; private set; }
    }

    /// <summary>
    /// The operation is not allowed on the session.
    /// </summary>
    [Serializable]
    public class SessionOperationNotPermitedException : Exception
    {
        public SessionOperationNotPermitedException()
        {
        }

        public SessionOperationNotPermitedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Per-session data the agent keeps for the user-side components (sharing key, user token,
    /// brokering user SID), stored under SessionData\{session key} of the agent registry key; one
    /// value per SessionDataStorageType. Dispose closes the key.
    /// </summary>
    public sealed class SessionDataStorage : IDisposable
    {
        /// <summary>
        /// A path relative to the LocalMachine hive; each session gets its own subkey below it.
        /// </summary>
        private const string SessionDataKey = "Software\\Obrotro\\VirtualDesktopAgent\\SessionData";
        private IRegistryKey m_Key;

        /// <summary>
        /// Opening never throws. If the registry is absent or the subkey cannot be created, m_Key
        /// stays null and the storage carries on without a backing key.
        /// </summary>
        public SessionDataStorage(Guid sessionKey)
        {
            SessionKey = sessionKey;
            try
            {
                IRegistry registry = InformationManager.g_Registry;
                // The "B" format puts braces around the GUID, so the subkey name looks like
                // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}. CreateSubkey also opens the key when it
                // already exists.
                m_Key = registry != null ? registry.LocalMachine.CreateSubkey(SessionDataKey + "\\" + sessionKey.ToString("B")) : null;
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("SessionDataStorage({0}): cannot open the session data key: {1}", sessionKey, ex.Message);
                m_Key = null;
            }
        }

        public Guid SessionKey { get; private set; }

        public string SessionSharingKey
        {
            get { return Read(SessionDataStorageType.SessionSharingKey); }
            set { Write(SessionDataStorageType.SessionSharingKey, value); }
        }

        public string UserToken
        {
            get { return Read(SessionDataStorageType.UserToken); }
            set { Write(SessionDataStorageType.UserToken, value); }
        }

        public string BrokeringUserSid
        {
            get { return Read(SessionDataStorageType.BrokeringUserSid); }
            set { Write(SessionDataStorageType.BrokeringUserSid, value); }
        }

        /// <summary>
        /// The value name is the enum member's name, for example "UserToken". A missing key, a
        /// failed read or a value that is not a string all come back as null.
        /// </summary>
        private string Read(SessionDataStorageType type)
        {
            try
            {
                return m_Key != null ? m_Key.GetValue(type.ToString()) as string : null;
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("SessionDataStorage({0}): cannot read {1}: {2}", SessionKey, type, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null value removes the stored one.
        /// </summary>
        private void Write(SessionDataStorageType type, string value)
        {
            // Without a key the value is dropped and the failure is only logged; callers get no
            // signal.
            if (m_Key == null)
            {
                Log.BrokerAgent.TraceError("SessionDataStorage({0}): {1} not stored, no session data key", SessionKey, type);
                return;
            }
            try
            {
                // Setting a property to null deletes the registry value rather than storing an
                // empty string.
                if (value == null)
                {
                    m_Key.DeleteValue(type.ToString());
                }
                else
                {
                    m_Key.SetValue(type.ToString(), value);
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("SessionDataStorage({0}): cannot store {1}: {2}", SessionKey, type, ex.Message);
            }
        }

        /// <summary>
        /// Repeated calls do nothing, because the field is set to null after the first close.
        /// </summary>
        public void Dispose()
        {
            if (m_Key != null)
            {
                m_Key.Dispose();
                m_Key = null;
            }
        }
    }

    /// <summary>
    /// Account lookups for session users.
    /// </summary>
    public static class UserSupport
    {
        /// <summary>
        /// DOMAIN\user of a SID; the SID itself when it cannot be resolved.
        /// </summary>
        public static string GetUserName(string userSid)
        {
            string domain, account;
            // The wrapper fills both out parameters. An empty account means the SID did not
            // resolve.
            WinApi32.GetUserDomainNameFromUserSid(userSid, out domain, out account);
            if (string.IsNullOrEmpty(account))
            {
                return userSid;
            }
            return string.IsNullOrEmpty(domain) ? account : domain + "\\" + account;
        }

        /// <summary>
        /// A local account's SID lies in the machine's account domain (the computer SID).
        /// </summary>
        public static bool IsLocalUser(string userSid)
        {
            try
            {
                var sid = new SecurityIdentifier(userSid);
                // For S-1-5-21-1-2-3-1001 this yields S-1-5-21-1-2-3. Well-known SIDs such as
                // S-1-5-18 have no account domain and give null.
                var machineDomain = sid.AccountDomainSid;
                IInformationManager informationManager = Singleton<StackManager>.Instance.AgentInformation;
                // With no information manager or no computer SID, the method answers false.
                string computerSid = informationManager != null ? informationManager.ComputerSID : null;
                // The domain part is compared with the computer SID, ignoring case.
                return machineDomain != null && !string.IsNullOrEmpty(computerSid) &&
                       string.Equals(machineDomain.Value, computerSid, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A malformed SID string makes the SecurityIdentifier constructor throw, and that
                // case is reported as not local.
                return false;
            }
        }

        /// <summary>
        /// The SID of the session's user as the stack reports it; null when unknown.
        /// </summary>
        public static string QueryUserSidForSession(Guid sessionKey)
        {
            try
            {
                UserInfo userInfo = Singleton<StackManager>.Instance.QuerySingleUserInfo(sessionKey);
                // An empty SID is turned into null, so callers need to test only for null.
                return userInfo != null && !string.IsNullOrEmpty(userInfo.SID) ? userInfo.SID : null;
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("UserSupport.QueryUserSidForSession({0}): {1}", sessionKey, ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Converts the stack's session values to the CBP values the controller reads.
    /// </summary>
    public static class Stack2Cbp
    {
        public static ConnectionProtocol StackProtocolToCpbSessionProtocol(Accessors.Protocol protocol)
        {
            // Any protocol other than Rdp, including values added later, is reported as Ica.
            return protocol == Accessors.Protocol.Rdp ? ConnectionProtocol.Rdp : ConnectionProtocol.Ica;
        }

        public static ConnectionProtocol AgentProtocolToSessionProtocol(AgentProtocol protocol)
        {
            return protocol == AgentProtocol.ProtocolTypeRdp ? ConnectionProtocol.Rdp : ConnectionProtocol.Ica;
        }

        public static AppState StackAppStateToCbpAppState(App_State appState)
        {
            switch (appState)
            {
                case App_State.NoApps: return AppState.NoApps;
                case App_State.Active: return AppState.Active;
                case App_State.Lingering: return AppState.Lingering;
                case App_State.Prelaunch: return AppState.PreLaunch;
                // Unlisted stack states become Unknown rather than throwing.
                default: return AppState.Unknown;
            }
        }
    }

    /// <summary>
    /// Converts the stack's session values to the agent's own types.
    /// </summary>
    public static class Stack2Agent
    {
        /// <summary>
        /// The address family has no FQDN member, so this mapping can yield only Ipv4, Ipv6 or
        /// None.
        /// </summary>
        public static IpAddressType StackAddressFamilyToIpType(Ip_Address_Family family)
        {
            switch (family)
            {
                case Ip_Address_Family.Ipv4: return IpAddressType.Ipv4;
                case Ip_Address_Family.Ipv6: return IpAddressType.Ipv6;
                default: return IpAddressType.None;
            }
        }

        public static IpAddressType StackIpAddressTypeToAgentIpAddressType(IP_ADDRESS_TYPE addressType)
        {
            switch (addressType)
            {
                case IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4: return IpAddressType.Ipv4;
                case IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6: return IpAddressType.Ipv6;
                // Only this mapping produces FQDN; the family-based one above cannot.
                case IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_FQDN: return IpAddressType.FQDN;
                default: return IpAddressType.None;
            }
        }

        public static AgentConnectionMode StackConnectionModeToAgentConnectionMode(Connection_Mode mode)
        {
            switch (mode)
            {
                case Connection_Mode.Brokered: return AgentConnectionMode.Brokered;
                case Connection_Mode.Unbrokered: return AgentConnectionMode.Unbrokered;
                case Connection_Mode.ThirdPartyBroker: return AgentConnectionMode.ThirdPartyBroker;
                case Connection_Mode.ThirdPartyBrokerWithLicensing: return AgentConnectionMode.ThirdPartyBrokerWithLicensing;
                case Connection_Mode.LeasedConnection: return AgentConnectionMode.LeasedConnection;
                case Connection_Mode.VdaHighAvailabilityMode: return AgentConnectionMode.VdaHighAvailabilityMode;
                // Stack modes with no agent counterpart become Undefined.
                default: return AgentConnectionMode.Undefined;
            }
        }

        /// <summary>
        /// Only Connected, Active and Disconnected survive; every other stack state collapses to
        /// Undefined.
        /// </summary>
        public static IcaSessionState NormalizeSessionState(Session_State state)
        {
            switch (state)
            {
                case Session_State.Connected: return IcaSessionState.Connected;
                case Session_State.Active: return IcaSessionState.Active;
                case Session_State.Disconnected: return IcaSessionState.Disconnected;
                default: return IcaSessionState.Undefined;
            }
        }
    }
}

namespace Obrotro.Fenvavel.BrokerAgentUtilities
{
    /// <summary>
    /// Object to XML text and back with XmlSerializer.
    /// </summary>
    public static class SerializationSupport
    {
        public static string Serialize<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            // A StringWriter reports UTF-16 as its encoding, so the XML declaration says utf-16
            // even when the text is later stored in another encoding.
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string text)
        {
            var serializer = new XmlSerializer(typeof(T));
            // The text must be the whole document that Serialize produced for the same T. Null
            // text makes StringReader throw.
            using (var reader = new StringReader(text))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// A dictionary that XmlSerializer (and the data contract serializer, through IXmlSerializable)
    /// can write: &lt;item&gt;&lt;key&gt;..&lt;/key&gt;&lt;value&gt;..&lt;/value&gt;&lt;/item&gt; per entry.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// IXmlSerializable implementations return null here; the schema is not used.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            // The flag is read before Read() moves off the wrapper element, because afterwards it
            // would describe the next node. An empty element such as <dictionary/> therefore
            // yields an empty dictionary.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
            {
                return;
            }
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Whitespace and other non-element nodes between items are skipped, so both
                // indented and compact XML read the same way.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Indexer assignment means a key that appears twice keeps its last value instead
                // of throwing.
                this[key] = value;
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag, leaving the reader after this dictionary as the
            // caller expects.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Only the item elements are written; the serializer that calls this writes the enclosing
        /// root element itself.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// The clock the query manager reads, so it can be replaced.
    /// </summary>
    public interface ITimerFactory
    {
        /// <summary>
        /// Implementations return UTC time, as Win32TimerFactory does.
        /// </summary>
        DateTime Now { get; }
    }

    /// <summary>
    /// The system clock (UTC).
    /// </summary>
    public class Win32TimerFactory : ITimerFactory
    {
        public DateTime Now
        {
            get { return DateTime.UtcNow; }
        }
    }
}
