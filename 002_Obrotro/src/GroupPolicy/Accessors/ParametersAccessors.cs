/*
 * Presents four groups of stored settings as read-only typed properties, and each class also
 * implements its matching accessor interface. Every getter calls FindSetting<object> from
 * PolicySettingsBase with its own name, then passes the raw object to SettingValue.To<T> for the
 * property's type. None of the classes keeps a field, so each property read goes back through the
 * base, and any caching or locking is done there. The PolicySetting attribute beside each getter
 * repeats that name as its Value and adds the phase and key path; bool properties alone also carry
 * Default = false.
 */
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Accessors;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// The agent-wide trace switches, machine policy under Software\Policies\Obrotro\VirtualDesktopAgent. Each value is named after its property;
    /// a missing one reads as its type's default. The Linux* subclasses pick the session, locking and caching.
    /// </summary>
    public abstract class AgentParametersAccessors : PolicySettingsBase, IAgentParametersAccessors
    {
        /// <summary>
        /// The string passed to FindSetting is typed out again beside the attribute's Value.
        /// Throughout these classes those two and the property name are identical, so renaming a
        /// setting means changing all three together.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "TraceSessionParameters", Default = false)]
        public bool TraceSessionParameters => SettingValue.To<bool>(FindSetting<object>("TraceSessionParameters"));

        /// <summary>
        /// FindSetting is asked for object rather than bool, so the stored value arrives untyped,
        /// and SettingValue.To&lt;bool&gt; alone decides how it becomes a bool.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "TraceLoadBalancingGroupPolicy", Default = false)]
        public bool TraceLoadBalancingGroupPolicy => SettingValue.To<bool>(FindSetting<object>("TraceLoadBalancingGroupPolicy"));

        /// <summary>
        /// This is a different entry from TraceLoadBalancingGroupPolicy despite the shared prefix.
        /// Each getter reads only its own name, so setting one switch leaves the other unchanged.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "TraceLoadBalancing", Default = false)]
        public bool TraceLoadBalancing => SettingValue.To<bool>(FindSetting<object>("TraceLoadBalancing"));

        /// <summary>
        /// Because the getter is expression-bodied, it calls FindSetting on every access. A caller
        /// that checks this flag before each trace line pays for that lookup each time, unless the
        /// base caches.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "TraceNotifications", Default = false)]
        public bool TraceNotifications => SettingValue.To<bool>(FindSetting<object>("TraceNotifications"));
    }

    /// <summary>
    /// One session's values, under Software\Obrotro\Ica\Session\[session id]\Connection (where the session key is too). Each value is named after its property;
    /// a missing one reads as its type's default. The Linux* subclasses pick the session, locking and caching.
    /// </summary>
    public abstract class SessionParametersAccessors : PolicySettingsBase, ISessionParametersAccessors
    {
        /// <summary>
        /// Read as a string, not a Guid, so no parsing or format check happens here. To match it
        /// against the Guid taken by the key-bound constructors, both must first be brought to one
        /// common form.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SessionGUID")]
        public string SessionGUID => SettingValue.To<string>(FindSetting<object>("SessionGUID"));

        /// <summary>
        /// Phase.Session, BasePath and Path are the same on every property of this class, so all of
        /// its values come from one location. Moving that location means editing each attribute one
        /// by one.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientName")]
        public string ClientName => SettingValue.To<string>(FindSetting<object>("ClientName"));

        /// <summary>
        /// DomainName and UserName are separate entries, each fetched on its own; this class never
        /// joins them into one account name.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "DomainName")]
        public string DomainName => SettingValue.To<string>(FindSetting<object>("DomainName"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UserName")]
        public string UserName => SettingValue.To<string>(FindSetting<object>("UserName"));

        /// <summary>
        /// WorkDirectory and InitialProgram come back as strings. These getters do no path check or
        /// expansion beyond whatever SettingValue.To&lt;string&gt; does.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WorkDirectory")]
        public string WorkDirectory => SettingValue.To<string>(FindSetting<object>("WorkDirectory"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "InitialProgram")]
        public string InitialProgram => SettingValue.To<string>(FindSetting<object>("InitialProgram"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "DesktopName")]
        public string DesktopName => SettingValue.To<string>(FindSetting<object>("DesktopName"));

        /// <summary>
        /// The address is held as text. Its family comes from the separate ClientAddressFamily
        /// entry, and nothing here checks that the two agree.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientAddress")]
        public string ClientAddress => SettingValue.To<string>(FindSetting<object>("ClientAddress"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientDirectory")]
        public string ClientDirectory => SettingValue.To<string>(FindSetting<object>("ClientDirectory"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientLicense")]
        public string ClientLicense => SettingValue.To<string>(FindSetting<object>("ClientLicense"));

        /// <summary>
        /// ClientType is text, while ClientProductId further down is an int; they are separate
        /// entries and are not derived from each other here.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientType")]
        public string ClientType => SettingValue.To<string>(FindSetting<object>("ClientType"));

        /// <summary>
        /// ClientVersion is a string and ClientBuildNumber below is an int. The two are read from
        /// different entries, and this class never computes one from the other.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientVersion")]
        public string ClientVersion => SettingValue.To<string>(FindSetting<object>("ClientVersion"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AudioDriverName")]
        public string AudioDriverName => SettingValue.To<string>(FindSetting<object>("AudioDriverName"));

        /// <summary>
        /// In this class every bool carries Default = false in its attribute, while the int,
        /// string, enum and sequence properties declare no Default at all.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "InternetClient", Default = false)]
        public bool InternetClient => SettingValue.To<bool>(FindSetting<object>("InternetClient"));

        /// <summary>
        /// SettingValue.To&lt;Encryption_Level&gt; converts the stored object to the enum. This
        /// getter adds no check that the result names a defined member.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "EncryptionLevel")]
        public Encryption_Level EncryptionLevel => SettingValue.To<Encryption_Level>(FindSetting<object>("EncryptionLevel"));

        /// <summary>
        /// This is read by its own FindSetting call, so ClientAddress and its family are two
        /// lookups; nothing in this class fetches them together as one pair.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientAddressFamily")]
        public Ip_Address_Family ClientAddressFamily => SettingValue.To<Ip_Address_Family>(FindSetting<object>("ClientAddressFamily"));

        /// <summary>
        /// VRes and HRes are separate ints. A caller wanting both, for example HRes 1920 and VRes
        /// 1080, makes two lookups, and neither getter clamps or validates the number it returns.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "VRes")]
        public int VRes => SettingValue.To<int>(FindSetting<object>("VRes"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "HRes")]
        public int HRes => SettingValue.To<int>(FindSetting<object>("HRes"));

        /// <summary>
        /// ColorDepth and NegotiatedColorDepth are two entries. When they differ, this class
        /// returns each as stored and does not choose between them.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ColorDepth")]
        public int ColorDepth => SettingValue.To<int>(FindSetting<object>("ColorDepth"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "NegotiatedColorDepth")]
        public int NegotiatedColorDepth => SettingValue.To<int>(FindSetting<object>("NegotiatedColorDepth"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SerialNumber")]
        public int SerialNumber => SettingValue.To<int>(FindSetting<object>("SerialNumber"));

        /// <summary>
        /// The property's type is the Protocol enum, so SettingValue.To&lt;Protocol&gt; handles the
        /// stored object. The entry is still named ProtocolType, after the property rather than the
        /// type.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ProtocolType")]
        public Protocol ProtocolType => SettingValue.To<Protocol>(FindSetting<object>("ProtocolType"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientBuildNumber")]
        public int ClientBuildNumber => SettingValue.To<int>(FindSetting<object>("ClientBuildNumber"));

        /// <summary>
        /// Identifiers here are ints, while SessionGUID, UserSid and the session keys are strings.
        /// The declared property type decides which conversion SettingValue.To applies.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientHardwareId")]
        public int ClientHardwareId => SettingValue.To<int>(FindSetting<object>("ClientHardwareId"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientProductId")]
        public int ClientProductId => SettingValue.To<int>(FindSetting<object>("ClientProductId"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "OutBufCountHost")]
        public int OutBufCountHost => SettingValue.To<int>(FindSetting<object>("OutBufCountHost"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "OutBufCountClient")]
        public int OutBufCountClient => SettingValue.To<int>(FindSetting<object>("OutBufCountClient"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "OutBufLength")]
        public int OutBufLength => SettingValue.To<int>(FindSetting<object>("OutBufLength"));

        /// <summary>
        /// KeyboardLayout and ClientCodePage come back as raw ints; this class maps neither to a
        /// culture nor to an encoding.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "KeyboardLayout")]
        public int KeyboardLayout => SettingValue.To<int>(FindSetting<object>("KeyboardLayout"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ClientCodePage")]
        public int ClientCodePage => SettingValue.To<int>(FindSetting<object>("ClientCodePage"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UIModuleVersionH")]
        public int UIModuleVersionH => SettingValue.To<int>(FindSetting<object>("UIModuleVersionH"));

        /// <summary>
        /// Flag words such as UIModuleFlags and WdFlag are plain ints with no flags enum applied.
        /// Testing a bit, as in (UIModuleFlags &amp; mask) != 0, is left to the caller.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UIModuleFlags")]
        public int UIModuleFlags => SettingValue.To<int>(FindSetting<object>("UIModuleFlags"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UIFontSmoothingType")]
        public int UIFontSmoothingType => SettingValue.To<int>(FindSetting<object>("UIFontSmoothingType"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UIPreferredIconBPP")]
        public int UIPreferredIconBPP => SettingValue.To<int>(FindSetting<object>("UIPreferredIconBPP"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WDModuleVersionH")]
        public int WDModuleVersionH => SettingValue.To<int>(FindSetting<object>("WDModuleVersionH"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WDICABUfferLength")]
        public int WDICABUfferLength => SettingValue.To<int>(FindSetting<object>("WDICABUfferLength"));

        /// <summary>
        /// PublishedName is read independently of IsPublishedApp below, so this getter returns the
        /// stored text whatever that flag holds.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "PublishedName")]
        public string PublishedName => SettingValue.To<string>(FindSetting<object>("PublishedName"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "OEMID")]
        public string OEMID => SettingValue.To<string>(FindSetting<object>("OEMID"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "IsPublishedApp", Default = false)]
        public bool IsPublishedApp => SettingValue.To<bool>(FindSetting<object>("IsPublishedApp"));

        /// <summary>
        /// Like the other enum properties here, it declares no Default. What an absent entry
        /// converts to is therefore settled in the base and in SettingValue, not in this attribute.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UserShadowSettings")]
        public Enum_CTX_Shadow UserShadowSettings => SettingValue.To<Enum_CTX_Shadow>(FindSetting<object>("UserShadowSettings"));

        /// <summary>
        /// WDName, WdDLL, WsxDLL, CfgDLL and WdPrefix are returned as strings; these getters only
        /// read them and act on them in no other way.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WDName")]
        public string WDName => SettingValue.To<string>(FindSetting<object>("WDName"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WdDLL")]
        public string WdDLL => SettingValue.To<string>(FindSetting<object>("WdDLL"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WsxDLL")]
        public string WsxDLL => SettingValue.To<string>(FindSetting<object>("WsxDLL"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "CfgDLL")]
        public string CfgDLL => SettingValue.To<string>(FindSetting<object>("CfgDLL"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WdPrefix")]
        public string WdPrefix => SettingValue.To<string>(FindSetting<object>("WdPrefix"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WdFlag")]
        public int WdFlag => SettingValue.To<int>(FindSetting<object>("WdFlag"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WdInputBufferLength")]
        public int WdInputBufferLength => SettingValue.To<int>(FindSetting<object>("WdInputBufferLength"));

        /// <summary>
        /// AppNames and AGTags are this class's only sequence-typed values. Both go through
        /// SettingValue.To&lt;IEnumerable&lt;string&gt;&gt;, so how the stored object becomes a
        /// sequence is decided there.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AppNames")]
        public IEnumerable<string> AppNames => SettingValue.To<IEnumerable<string>>(FindSetting<object>("AppNames"));

        /// <summary>
        /// AGInUse is an int rather than a bool, so callers compare it as a number; its attribute
        /// has no Default.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AGInUse")]
        public int AGInUse => SettingValue.To<int>(FindSetting<object>("AGInUse"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AGFarm")]
        public string AGFarm => SettingValue.To<string>(FindSetting<object>("AGFarm"));

        /// <summary>
        /// AGTags is tied to AGFarm and AGInUse by name only. The three are unrelated lookups, so a
        /// tag list can be read even while AGInUse is zero.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AGTags")]
        public IEnumerable<string> AGTags => SettingValue.To<IEnumerable<string>>(FindSetting<object>("AGTags"));

        /// <summary>
        /// SessionSharingKey and CtxSessionKey below are separate string entries. Both are read
        /// independently of the Guid given to the key-bound constructors.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SessionSharingKey")]
        public string SessionSharingKey => SettingValue.To<string>(FindSetting<object>("SessionSharingKey"));

        /// <summary>
        /// AppState and AppStateChangeTime are two lookups. The change time stays a string here, so
        /// this class does no date parsing or time-zone handling.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AppState")]
        public App_State AppState => SettingValue.To<App_State>(FindSetting<object>("AppState"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "AppStateChangeTime")]
        public string AppStateChangeTime => SettingValue.To<string>(FindSetting<object>("AppStateChangeTime"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "WanScalersPresent", Default = false)]
        public bool WanScalersPresent => SettingValue.To<bool>(FindSetting<object>("WanScalersPresent"));

        /// <summary>
        /// This is an int, unlike the bool flags around it, so it carries no Default = false and
        /// should be tested as a number.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SessionInPreLogoff")]
        public int SessionInPreLogoff => SettingValue.To<int>(FindSetting<object>("SessionInPreLogoff"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "CtxSessionKey")]
        public string CtxSessionKey => SettingValue.To<string>(FindSetting<object>("CtxSessionKey"));

        /// <summary>
        /// UserSid and UserLogonTime are kept as text; turning them into a security identifier or a
        /// time happens outside this class.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UserSid")]
        public string UserSid => SettingValue.To<string>(FindSetting<object>("UserSid"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "UserLogonTime")]
        public string UserLogonTime => SettingValue.To<string>(FindSetting<object>("UserLogonTime"));

        /// <summary>
        /// Each read of SessionState is a fresh FindSetting call. Two reads in a row can therefore
        /// differ if the stored state changes between them and the base does not cache.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SessionState")]
        public Session_State SessionState => SettingValue.To<Session_State>(FindSetting<object>("SessionState"));

        /// <summary>
        /// Read on its own; it does not consult BrokeredSessionMode, which is a machine-phase entry
        /// in VdaParametersAccessors.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "IsBrokered", Default = false)]
        public bool IsBrokered => SettingValue.To<bool>(FindSetting<object>("IsBrokered"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "RDSCalId")]
        public int RDSCalId => SettingValue.To<int>(FindSetting<object>("RDSCalId"));

        /// <summary>
        /// As with ClientAddress, this address and the family on the next property are two
        /// independent reads with no consistency check here.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ConnectedViaIpAddress")]
        public string ConnectedViaIpAddress => SettingValue.To<string>(FindSetting<object>("ConnectedViaIpAddress"));

        /// <summary>
        /// Uses the same Ip_Address_Family enum as ClientAddressFamily, so the client's family and
        /// the connected-via family can be compared directly.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ConnectedViaIpAddressFamily")]
        public Ip_Address_Family ConnectedViaIpAddressFamily => SettingValue.To<Ip_Address_Family>(FindSetting<object>("ConnectedViaIpAddressFamily"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "IsPassThrough", Default = false)]
        public bool IsPassThrough => SettingValue.To<bool>(FindSetting<object>("IsPassThrough"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "IsAnonymousSession", Default = false)]
        public bool IsAnonymousSession => SettingValue.To<bool>(FindSetting<object>("IsAnonymousSession"));

        /// <summary>
        /// Another enum read through SettingValue.To&lt;Connection_Mode&gt;. A caller switching on
        /// it should keep a default branch, since this getter does not limit the result to named
        /// members.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "ConnectionMode")]
        public Connection_Mode ConnectionMode => SettingValue.To<Connection_Mode>(FindSetting<object>("ConnectionMode"));

        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "SessionToLingerAfterLastApp", Default = false)]
        public bool SessionToLingerAfterLastApp => SettingValue.To<bool>(FindSetting<object>("SessionToLingerAfterLastApp"));

        /// <summary>
        /// A string entry of its own, read like the rest. No property here returns the int session
        /// id that was given to the id-bound constructors.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "LegacySessionId")]
        public string LegacySessionId => SettingValue.To<string>(FindSetting<object>("LegacySessionId"));

        /// <summary>
        /// The last session flag. As with every bool here, Default = false sits in the attribute,
        /// while the getter itself supplies no fallback.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, BasePath = @"Software\Obrotro\Ica\Session", Path = @"", Value = "IsNsapAllowed", Default = false)]
        public bool IsNsapAllowed => SettingValue.To<bool>(FindSetting<object>("IsNsapAllowed"));
    }

    /// <summary>
    /// The VDA's registration state and settings from the controller, under Software\Obrotro\VirtualDesktopAgent\State. Each value is named after its property;
    /// a missing one reads as its type's default. The Linux* subclasses pick the session, locking and caching.
    /// </summary>
    public abstract class VdaParametersAccessors : PolicySettingsBase, IVdaParametersAccessors
    {
        /// <summary>
        /// Every property of this class uses Phase.Machine with the same BasePath and Path, so all
        /// of them resolve in one key. Moving that key means editing each attribute.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "BrokerVersion")]
        public string BrokerVersion => SettingValue.To<string>(FindSetting<object>("BrokerVersion"));

        /// <summary>
        /// The ids and names of the catalog, farm and desktop group are stored as separate string
        /// pairs, and nothing here keeps each id in step with its name.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopCatalogId")]
        public string DesktopCatalogId => SettingValue.To<string>(FindSetting<object>("DesktopCatalogId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopCatalogName")]
        public string DesktopCatalogName => SettingValue.To<string>(FindSetting<object>("DesktopCatalogName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "FarmId")]
        public string FarmId => SettingValue.To<string>(FindSetting<object>("FarmId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "FarmName")]
        public string FarmName => SettingValue.To<string>(FindSetting<object>("FarmName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopGroupId")]
        public string DesktopGroupId => SettingValue.To<string>(FindSetting<object>("DesktopGroupId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopGroupName")]
        public string DesktopGroupName => SettingValue.To<string>(FindSetting<object>("DesktopGroupName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopKind")]
        public string DesktopKind => SettingValue.To<string>(FindSetting<object>("DesktopKind"));

        /// <summary>
        /// Reports the stored flag only; this getter makes no licence check of its own.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "HasValidLicense", Default = false)]
        public bool HasValidLicense => SettingValue.To<bool>(FindSetting<object>("HasValidLicense"));

        /// <summary>
        /// The port and the server name are two lookups, returned as an int and a string; no
        /// endpoint is built from them here.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "LicenseServerPort")]
        public int LicenseServerPort => SettingValue.To<int>(FindSetting<object>("LicenseServerPort"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "LicenseServerName")]
        public string LicenseServerName => SettingValue.To<string>(FindSetting<object>("LicenseServerName"));

        /// <summary>
        /// Dates such as LicenseBurnInDate and RegisteredTime stay strings in this class, in
        /// whatever form SettingValue.To&lt;string&gt; yields.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "LicenseBurnInDate")]
        public string LicenseBurnInDate => SettingValue.To<string>(FindSetting<object>("LicenseBurnInDate"));

        /// <summary>
        /// LicensingModel, ProductLicenseName and ProductEdition are strings rather than enums, so
        /// no list of allowed values is enforced when they are read.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "LicensingModel")]
        public string LicensingModel => SettingValue.To<string>(FindSetting<object>("LicensingModel"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "ProductLicenseName")]
        public string ProductLicenseName => SettingValue.To<string>(FindSetting<object>("ProductLicenseName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopId")]
        public string DesktopId => SettingValue.To<string>(FindSetting<object>("DesktopId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "ProductEdition")]
        public string ProductEdition => SettingValue.To<string>(FindSetting<object>("ProductEdition"));

        /// <summary>
        /// SettingValue.To&lt;RegisteredValues&gt; turns the stored object into the registration
        /// state; this getter does no range check on the result.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "Registered")]
        public RegisteredValues Registered => SettingValue.To<RegisteredValues>(FindSetting<object>("Registered"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "SiteDiscoveryMethod")]
        public SiteDiscoveryValues SiteDiscoveryMethod => SettingValue.To<SiteDiscoveryValues>(FindSetting<object>("SiteDiscoveryMethod"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "RegisteredTime")]
        public string RegisteredTime => SettingValue.To<string>(FindSetting<object>("RegisteredTime"));

        /// <summary>
        /// DesktopTags comes back as IEnumerable&lt;string&gt;. Callers should assume no particular
        /// collection type beyond that, because the object is whatever SettingValue.To produced.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DesktopTags")]
        public IEnumerable<string> DesktopTags => SettingValue.To<IEnumerable<string>>(FindSetting<object>("DesktopTags"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "RegisteredDdcFqdn")]
        public string RegisteredDdcFqdn => SettingValue.To<string>(FindSetting<object>("RegisteredDdcFqdn"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "InHighAvailabilityMode", Default = false)]
        public bool InHighAvailabilityMode => SettingValue.To<bool>(FindSetting<object>("InHighAvailabilityMode"));

        /// <summary>
        /// IdentityLocation and AgentInstallFolder are returned as stored strings; the getters
        /// neither check that a folder exists nor normalise the path.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "IdentityLocation")]
        public string IdentityLocation => SettingValue.To<string>(FindSetting<object>("IdentityLocation"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "AgentInstallFolder")]
        public string AgentInstallFolder => SettingValue.To<string>(FindSetting<object>("AgentInstallFolder"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "RemoteFxEnable", Default = false)]
        public bool RemoteFxEnable => SettingValue.To<bool>(FindSetting<object>("RemoteFxEnable"));

        /// <summary>
        /// CbpVersion is an enum while BrokerVersion at the top is a string. They are separate
        /// entries, and neither is derived from the other here.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "CbpVersion")]
        public CbpVersionEnum CbpVersion => SettingValue.To<CbpVersionEnum>(FindSetting<object>("CbpVersion"));

        /// <summary>
        /// BrokeredSessionMode and SessionMode further down share the BrokeredSessionMode type but
        /// read different entries, so they can hold different values.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "BrokeredSessionMode")]
        public BrokeredSessionMode BrokeredSessionMode => SettingValue.To<BrokeredSessionMode>(FindSetting<object>("BrokeredSessionMode"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "AgentOperationalMode")]
        public AgentOperationalMode AgentOperationalMode => SettingValue.To<AgentOperationalMode>(FindSetting<object>("AgentOperationalMode"));

        /// <summary>
        /// The hypervisor connection's name and id are read as separate strings, like the catalog
        /// and group pairs.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "HypervisorConnectionName")]
        public string HypervisorConnectionName => SettingValue.To<string>(FindSetting<object>("HypervisorConnectionName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "HypervisorConnectionId")]
        public string HypervisorConnectionId => SettingValue.To<string>(FindSetting<object>("HypervisorConnectionId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "AssignmentType")]
        public string AssignmentType => SettingValue.To<string>(FindSetting<object>("AssignmentType"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "ImageOutOfDate", Default = false)]
        public bool ImageOutOfDate => SettingValue.To<bool>(FindSetting<object>("ImageOutOfDate"));

        /// <summary>
        /// From here on, many current entries have a Previous counterpart of the same type under
        /// its own name. These getters never copy current to previous; they only read both.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousBrokerVersion")]
        public string PreviousBrokerVersion => SettingValue.To<string>(FindSetting<object>("PreviousBrokerVersion"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopCatalogId")]
        public string PreviousDesktopCatalogId => SettingValue.To<string>(FindSetting<object>("PreviousDesktopCatalogId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopCatalogName")]
        public string PreviousDesktopCatalogName => SettingValue.To<string>(FindSetting<object>("PreviousDesktopCatalogName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousFarmId")]
        public string PreviousFarmId => SettingValue.To<string>(FindSetting<object>("PreviousFarmId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousFarmName")]
        public string PreviousFarmName => SettingValue.To<string>(FindSetting<object>("PreviousFarmName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopGroupId")]
        public string PreviousDesktopGroupId => SettingValue.To<string>(FindSetting<object>("PreviousDesktopGroupId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopGroupName")]
        public string PreviousDesktopGroupName => SettingValue.To<string>(FindSetting<object>("PreviousDesktopGroupName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopKind")]
        public string PreviousDesktopKind => SettingValue.To<string>(FindSetting<object>("PreviousDesktopKind"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousHasValidLicense", Default = false)]
        public bool PreviousHasValidLicense => SettingValue.To<bool>(FindSetting<object>("PreviousHasValidLicense"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousLicenseServerPort")]
        public int PreviousLicenseServerPort => SettingValue.To<int>(FindSetting<object>("PreviousLicenseServerPort"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousLicenseServerName")]
        public string PreviousLicenseServerName => SettingValue.To<string>(FindSetting<object>("PreviousLicenseServerName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousLicenseBurnInDate")]
        public string PreviousLicenseBurnInDate => SettingValue.To<string>(FindSetting<object>("PreviousLicenseBurnInDate"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousLicensingModel")]
        public string PreviousLicensingModel => SettingValue.To<string>(FindSetting<object>("PreviousLicensingModel"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousProductLicenseName")]
        public string PreviousProductLicenseName => SettingValue.To<string>(FindSetting<object>("PreviousProductLicenseName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopId")]
        public string PreviousDesktopId => SettingValue.To<string>(FindSetting<object>("PreviousDesktopId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousProductEdition")]
        public string PreviousProductEdition => SettingValue.To<string>(FindSetting<object>("PreviousProductEdition"));

        /// <summary>
        /// Shares CbpVersionEnum with CbpVersion, so the two can be compared directly with ==.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousCbpVersion")]
        public CbpVersionEnum PreviousCbpVersion => SettingValue.To<CbpVersionEnum>(FindSetting<object>("PreviousCbpVersion"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousBrokeredSessionMode")]
        public BrokeredSessionMode PreviousBrokeredSessionMode => SettingValue.To<BrokeredSessionMode>(FindSetting<object>("PreviousBrokeredSessionMode"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousRegisteredTime")]
        public string PreviousRegisteredTime => SettingValue.To<string>(FindSetting<object>("PreviousRegisteredTime"));

        /// <summary>
        /// To compare this with DesktopTags, use an element-wise check such as SequenceEqual,
        /// because == on two IEnumerable&lt;string&gt; values compares references.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDesktopTags")]
        public IEnumerable<string> PreviousDesktopTags => SettingValue.To<IEnumerable<string>>(FindSetting<object>("PreviousDesktopTags"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousHypervisorConnectionName")]
        public string PreviousHypervisorConnectionName => SettingValue.To<string>(FindSetting<object>("PreviousHypervisorConnectionName"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousHypervisorConnectionId")]
        public string PreviousHypervisorConnectionId => SettingValue.To<string>(FindSetting<object>("PreviousHypervisorConnectionId"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousAssignmentType")]
        public string PreviousAssignmentType => SettingValue.To<string>(FindSetting<object>("PreviousAssignmentType"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousImageOutOfDate", Default = false)]
        public bool PreviousImageOutOfDate => SettingValue.To<bool>(FindSetting<object>("PreviousImageOutOfDate"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousRegisteredDdcFqdn")]
        public string PreviousRegisteredDdcFqdn => SettingValue.To<string>(FindSetting<object>("PreviousRegisteredDdcFqdn"));

        /// <summary>
        /// PvdStatus, PvdPercentDone, PvdErrorText and PvdEstimatedTimeToCompletion are four
        /// separate lookups. Nothing here reads them as one snapshot, so a status and a percentage
        /// can come from different moments.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PvdStatus")]
        public PvdStatus PvdStatus => SettingValue.To<PvdStatus>(FindSetting<object>("PvdStatus"));

        /// <summary>
        /// Returned as the stored int with no clamping here, so a value outside 0 to 100 reaches
        /// the caller unchanged.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PvdPercentDone")]
        public int PvdPercentDone => SettingValue.To<int>(FindSetting<object>("PvdPercentDone"));

        /// <summary>
        /// The text is read whatever PvdStatus holds; this getter does not look at the status.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PvdErrorText")]
        public string PvdErrorText => SettingValue.To<string>(FindSetting<object>("PvdErrorText"));

        /// <summary>
        /// An int with no unit in this class; the getter does not convert it to a TimeSpan.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PvdEstimatedTimeToCompletion")]
        public int PvdEstimatedTimeToCompletion => SettingValue.To<int>(FindSetting<object>("PvdEstimatedTimeToCompletion"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "SessionMode")]
        public BrokeredSessionMode SessionMode => SettingValue.To<BrokeredSessionMode>(FindSetting<object>("SessionMode"));

        /// <summary>
        /// MaxCredSecAlg and NegCredSecAlg are read as two independent ints, and no relation
        /// between them is enforced here.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "MaxCredSecAlg")]
        public int MaxCredSecAlg => SettingValue.To<int>(FindSetting<object>("MaxCredSecAlg"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "NegCredSecAlg")]
        public int NegCredSecAlg => SettingValue.To<int>(FindSetting<object>("NegCredSecAlg"));

        /// <summary>
        /// DefinedFeatures and EnabledFeatures are independent sequences; this class does not check
        /// that every enabled name is also defined.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "DefinedFeatures")]
        public IEnumerable<string> DefinedFeatures => SettingValue.To<IEnumerable<string>>(FindSetting<object>("DefinedFeatures"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "EnabledFeatures")]
        public IEnumerable<string> EnabledFeatures => SettingValue.To<IEnumerable<string>>(FindSetting<object>("EnabledFeatures"));

        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousDefinedFeatures")]
        public IEnumerable<string> PreviousDefinedFeatures => SettingValue.To<IEnumerable<string>>(FindSetting<object>("PreviousDefinedFeatures"));

        /// <summary>
        /// The class has no setters, so none of these getters can fill or update a Previous entry;
        /// they only report what is stored.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, BasePath = @"Software\Obrotro\VirtualDesktopAgent", Path = @"State", Value = "PreviousEnabledFeatures")]
        public IEnumerable<string> PreviousEnabledFeatures => SettingValue.To<IEnumerable<string>>(FindSetting<object>("PreviousEnabledFeatures"));
    }

    /// <summary>
    /// The VDA's machine policy, under Software\Policies\Obrotro\VirtualDesktopAgent. Each value is named after its property;
    /// a missing one reads as its type's default. The Linux* subclasses pick the session, locking and caching.
    /// </summary>
    public abstract class VirtualDesktopAgentAccessors : PolicySettingsBase, IVirtualDesktopAgentAccessors
    {
        /// <summary>
        /// Uses the same Phase.Machine and Path as AgentParametersAccessors with no BasePath, so
        /// the two classes read side by side in one key and differ only in value names.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "SiteGUID")]
        public string SiteGUID => SettingValue.To<string>(FindSetting<object>("SiteGUID"));

        /// <summary>
        /// The IPv6-only flag and ControllerRegistrationIPv6Netmask are read independently. The
        /// netmask stays a string and is neither parsed nor checked against the flag here.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "OnlyUseIPv6ControllerRegistration", Default = false)]
        public bool OnlyUseIPv6ControllerRegistration => SettingValue.To<bool>(FindSetting<object>("OnlyUseIPv6ControllerRegistration"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ControllerRegistrationIPv6Netmask")]
        public string ControllerRegistrationIPv6Netmask => SettingValue.To<string>(FindSetting<object>("ControllerRegistrationIPv6Netmask"));

        /// <summary>
        /// Controllers and ControllerSIDs are each one string, not a sequence like the list entries
        /// in VdaParametersAccessors, and this class does not split them into separate items.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "Controllers")]
        public string Controllers => SettingValue.To<string>(FindSetting<object>("Controllers"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ControllerSIDs")]
        public string ControllerSIDs => SettingValue.To<string>(FindSetting<object>("ControllerSIDs"));

        /// <summary>
        /// An int with no Default and no range check here, so a value beyond 65535 is returned as
        /// stored.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ControllerRegistrationPort")]
        public int ControllerRegistrationPort => SettingValue.To<int>(FindSetting<object>("ControllerRegistrationPort"));

        /// <summary>
        /// Only reports the stored switch; whatever this flag holds, these getters never rewrite
        /// Controllers.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "EnableAutoUpdateOfControllers", Default = false)]
        public bool EnableAutoUpdateOfControllers => SettingValue.To<bool>(FindSetting<object>("EnableAutoUpdateOfControllers"));

        /// <summary>
        /// Enable, threshold and period are three separate entries. The threshold and period
        /// getters do not consult the Enable flag, so they return their stored numbers even while
        /// it is false.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "CPUUsageMonitoring_Enable", Default = false)]
        public bool CPUUsageMonitoring_Enable => SettingValue.To<bool>(FindSetting<object>("CPUUsageMonitoring_Enable"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "CPUUsageMonitoring_Threshold")]
        public int CPUUsageMonitoring_Threshold => SettingValue.To<int>(FindSetting<object>("CPUUsageMonitoring_Threshold"));

        /// <summary>
        /// The period and the threshold have no unit in this class; both come back as the stored
        /// ints without conversion to a TimeSpan or a percentage.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "CPUUsageMonitoring_Period")]
        public int CPUUsageMonitoring_Period => SettingValue.To<int>(FindSetting<object>("CPUUsageMonitoring_Period"));

        /// <summary>
        /// Follows the same three-entry pattern as the CPU monitoring settings, with each part
        /// fetched by its own FindSetting call.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ICALatencyMonitoring_Enable", Default = false)]
        public bool ICALatencyMonitoring_Enable => SettingValue.To<bool>(FindSetting<object>("ICALatencyMonitoring_Enable"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ICALatencyMonitoring_Threshold")]
        public int ICALatencyMonitoring_Threshold => SettingValue.To<int>(FindSetting<object>("ICALatencyMonitoring_Threshold"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ICALatencyMonitoring_Period")]
        public int ICALatencyMonitoring_Period => SettingValue.To<int>(FindSetting<object>("ICALatencyMonitoring_Period"));

        /// <summary>
        /// The Enable flag and the threshold on the next property are separate reads, as with the
        /// CPU and latency groups.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ProfileLoadTimeMonitoring_Enable", Default = false)]
        public bool ProfileLoadTimeMonitoring_Enable => SettingValue.To<bool>(FindSetting<object>("ProfileLoadTimeMonitoring_Enable"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "ProfileLoadTimeMonitoring_Threshold")]
        public int ProfileLoadTimeMonitoring_Threshold => SettingValue.To<int>(FindSetting<object>("ProfileLoadTimeMonitoring_Threshold"));

        /// <summary>
        /// EnableResourceMonitoring and EnableProcessMonitoring are two separate switches, and
        /// neither getter reads or implies the other.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "EnableResourceMonitoring", Default = false)]
        public bool EnableResourceMonitoring => SettingValue.To<bool>(FindSetting<object>("EnableResourceMonitoring"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "EnableProcessMonitoring", Default = false)]
        public bool EnableProcessMonitoring => SettingValue.To<bool>(FindSetting<object>("EnableProcessMonitoring"));

        /// <summary>
        /// Unlike the other Enable entries, this one is an int without Default = false, so it can
        /// hold more than two values and is not read as a bool.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "EnableAppFailureMonitoring")]
        public int EnableAppFailureMonitoring => SettingValue.To<int>(FindSetting<object>("EnableAppFailureMonitoring"));

        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "EnableWorkstationVDAFaultMonitoring", Default = false)]
        public bool EnableWorkstationVDAFaultMonitoring => SettingValue.To<bool>(FindSetting<object>("EnableWorkstationVDAFaultMonitoring"));

        /// <summary>
        /// One string rather than IEnumerable&lt;string&gt;; the getter returns it whole and does
        /// not split it into separate exclusions.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = @"VirtualDesktopAgent", Value = "AppFailureExclusionList")]
        public string AppFailureExclusionList => SettingValue.To<string>(FindSetting<object>("AppFailureExclusionList"));
    }
}
