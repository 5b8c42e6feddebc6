/*
 * Builds the settings message a SetRequest carries: worker settings, per-protocol settings,
 * controller capability names and site information, each a DataContractSerializer contract.
 * WorkerSettings holds most of it: licensing, desktop group, farm, catalog, policy, controller and
 * feature data. Its members are arranged by Order values 2 through 12, so its elements are written
 * in a fixed sequence. The serializer reads elements only in that sequence and doesn't match
 * out-of-order ones to their members, so Order values must agree on both ends. Every
 * WorkerSettings member but HasConnector is left out at its default; HasConnector is kept true by
 * default through a deserialization callback.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;


    #region Classes
    
    /// <summary>
    /// A set request.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="SetRequest", Namespace="http://schemas.obrotro.com/CBP")]
    public class SetRequest : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Keeps SetRequest elements that no member matched, so that they are written back out on
        /// reserialization.
        /// </summary>
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private WorkerSettings workerSettings;

        /// <summary>
        /// One entry per transport protocol settings block; nothing here prevents two entries with
        /// the same ProtocolName.
        /// </summary>
        private System.Collections.Generic.IList<ProtocolSettings> protocolSettings;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }
        
        /// <summary>
        /// WorkerSettings and ProtocolSettings are left out when null. The four members have no
        /// Order, so they are written alphabetically: ControllerCapabilities, ProtocolSettings,
        /// SiteInformation, WorkerSettings.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public WorkerSettings WorkerSettings
        {
            get
            {
                return this.workerSettings;
            }
            set
            {
                this.workerSettings = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<ProtocolSettings> ProtocolSettings
        {
            get
            {
                return this.protocolSettings;
            }
            set
            {
                this.protocolSettings = value;
            }
        }

        /// <summary>
        /// A list of capability names, left out when null; an empty list is not the default and is
        /// still written.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<string> ControllerCapabilities
        { get; set; }

        /// <summary>
        /// SiteInformation uses the plain attribute, so it is always written, as a nil element when
        /// null, and a missing one reads back as null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SiteInformation SiteInformation { get; set; }
    }
    
    /// <summary>
    /// Apply particular transport protocol settings.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="ProtocolSettings", Namespace="http://schemas.obrotro.com/CBP")]
    public class ProtocolSettings : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string protocolName;

        /// <summary>
        /// Raw XML passed through whole: this contract neither validates nor interprets its
        /// content.
        /// </summary>
        private System.Xml.XmlElement settings;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }
        
        /// <summary>
        /// ProtocolName and Settings are both always written, even when null; nothing here ties a
        /// name to a particular shape of Settings.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ProtocolName
        {
            get
            {
                return this.protocolName;
            }
            set
            {
                this.protocolName = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Xml.XmlElement Settings
        {
            get
            {
                return this.settings;
            }
            set
            {
                this.settings = value;
            }
        }
    }
    
    /// <summary>
    /// Describes the attribute membership settings on a worker.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="WorkerSettings", Namespace="http://schemas.obrotro.com/CBP")]
    public class WorkerSettings : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Holds elements of a WorkerSettings message that no member matched, including
        /// out-of-order elements, so that they survive a read and rewrite.
        /// </summary>
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string productEdition;

        private string productLicenseName;

        private string licensingModel;

        /// <summary>
        /// The burn-in date is a string; it is neither parsed nor compared as a date here.
        /// </summary>
        private string licenseBurnInDate;

        private bool hasValidLicense;

        private string licenseServerName;

        private int licenseServerPort;

        /// <summary>
        /// Raw policy rule bytes, written as base64. This class doesn't inspect them or relate them
        /// to CurrentPolicyRuleVersion.
        /// </summary>
        private byte[] policyRules;

        /// <summary>
        /// Nullable, so that an absent version (null, left out of the message) differs from version
        /// 0, which is written.
        /// </summary>
        private System.Nullable<int> currentPolicyRuleVersion;

        private System.Nullable<System.Guid> desktopTypeUuid;

        private string desktopKind;

        private System.Guid[] desktopTags;

        private string desktopGroupName;

        /// <summary>
        /// Identifiers such as this one, FarmId, DesktopCatalogId and HypervisorConnectionId are
        /// kept as strings, so no format is checked on read.
        /// </summary>
        private string desktopGroupId;

        private string farmName;

        private string farmId;

        /// <summary>
        /// Order=4 places BrokerVersion after all Order=2 and Order=3 members and before the
        /// catalog pair at Order=5.
        /// </summary>
        private System.Version brokerVersion;

        /// <summary>
        /// The catalog name and id share Order=5 and go out as DesktopCatalogId, then
        /// DesktopCatalogName.
        /// </summary>
        private string desktopCatalogName;

        private string desktopCatalogId;

        /// <summary>
        /// Policy entries; this class neither sorts them by Priority nor checks for repeated ids.
        /// </summary>
        private System.Collections.Generic.IList<PolicyDefinition> policies;

        /// <summary>
        /// HypervisorConnectionName and HypervisorConnectionId share Order=6 with the assignment,
        /// controller and policy members. That group is written after the catalog pair and before
        /// ImageOutOfDate at Order=7.
        /// </summary>
        private string hypervisorConnectionName;

        private string hypervisorConnectionId;

        /// <summary>
        /// AssignmentType, like LogonType and PersistUserChanges, is a free string with no allowed
        /// values enforced here, and it is left out when null.
        /// </summary>
        private string assignmentType;

        /// <summary>
        /// Controllers and ControllerSids are two separate lists. This class keeps no link between
        /// them, so any pairing by position is up to the code that fills them.
        /// </summary>
        private System.Collections.Generic.IList<string> controllers;

        private System.Collections.Generic.IList<string> controllerSids;

        /// <summary>
        /// A false value is never written and a missing element reads as false, so only an
        /// out-of-date image shows up on the wire.
        /// </summary>
        private bool imageOutOfDate;

        /// <summary>
        /// Nested lists: each inner list is one group of controller strings. An empty inner list
        /// stays an empty group, and a null outer list is left out.
        /// </summary>
        private System.Collections.Generic.IList<System.Collections.Generic.IList<string>> controllerGroups;

        /// <summary>
        /// DefinedFeatures and EnabledFeatures are separate lists, and nothing here checks that
        /// every enabled feature also appears among the defined ones. They share Order=9 with
        /// LogonType and RoTPublicKeys and are written in that alphabetical order.
        /// </summary>
        private System.Collections.Generic.IList<string> definedFeatures;

        private System.Collections.Generic.IList<string> enabledFeatures;

        private string logonType;

        /// <summary>
        /// PersistUserChanges has Order=10, after LogonType and the other Order=9 members, and
        /// RoutingTemplateUri follows at Order=11.
        /// </summary>
        private string persistUserChanges;
        
        /// <summary>
        /// ProductEdition sets no Order, so it is written first, before every ordered member. The
        /// Order=2 members then follow alphabetically: DesktopGroupId, DesktopGroupName, FarmId,
        /// FarmName, HasValidLicense, LicenseBurnInDate, LicenseServerName, LicenseServerPort,
        /// LicensingModel, ProductLicenseName, whatever sequence the properties are declared in.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string ProductEdition
        {
            get
            {
                return this.productEdition;
            }
            set
            {
                this.productEdition = value;
            }
        }
        
        /// <summary>
        /// The Order=3 members also go out alphabetically: CurrentPolicyRuleVersion, DesktopKind,
        /// DesktopTags, DesktopTypeUuid, PolicyRules. Each is left out at its default, a null
        /// array, string or nullable.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=3, EmitDefaultValue=false, IsRequired=false)]
        public byte[] PolicyRules
        { 
            get
            {
                return this.policyRules;
            }
            set
            {
                this.policyRules = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3, EmitDefaultValue=false, IsRequired=false)]
        public System.Nullable<int> CurrentPolicyRuleVersion
        { 
            get
            {
                return this.currentPolicyRuleVersion;
            }
            set
            {
                this.currentPolicyRuleVersion = value;
            }
        }
        
        /// <summary>
        /// Null leaves the element out; a Guid that is present is written whatever its value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=3, EmitDefaultValue=false, IsRequired=false)]
        public System.Nullable<System.Guid> DesktopTypeUuid
        { 
            get
            {
                return this.desktopTypeUuid;
            }
            set
            {
                this.desktopTypeUuid = value;
            }
        }
        
        /// <summary>
        /// DesktopKind is a free string; this class defines no allowed values for it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=3, EmitDefaultValue=false, IsRequired=false)]
        public string DesktopKind
        { 
            get
            {
                return this.desktopKind;
            }
            set
            {
                this.desktopKind = value;
            }
        }
        
        /// <summary>
        /// An empty DesktopTags array is not null, so it is still written, as an empty element.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=3, EmitDefaultValue=false, IsRequired=false)]
        public System.Guid[] DesktopTags
        { 
            get
            {
                return this.desktopTags;
            }
            set
            {
                this.desktopTags = value;
            }
        }
        
        /// <summary>
        /// DesktopGroupName and DesktopGroupId are independent strings; either may be set without
        /// the other, and each is dropped when null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string DesktopGroupName
        { 
            get
            {
                return this.desktopGroupName;
            }
            set
            {
                this.desktopGroupName = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string DesktopGroupId
        {
            get
            {
                return this.desktopGroupId;
            }
            set
            {
                this.desktopGroupId = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string FarmName
        { 
            get
            {
                return this.farmName;
            }
            set
            {
                this.farmName = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string FarmId
        {
            get
            {
                return this.farmId;
            }
            set
            {
                this.farmId = value;
            }
        }

        /// <summary>
        /// Licensing strings such as LicensingModel and ProductLicenseName are free text here, and
        /// no combination of them with HasValidLicense is checked.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string LicensingModel
        {
            get
            {
                return this.licensingModel;
            }
            set
            {
                this.licensingModel = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string ProductLicenseName
        {
            get
            {
                return this.productLicenseName;
            }
            set
            {
                this.productLicenseName = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string LicenseBurnInDate
        {
            get
            {
                return this.licenseBurnInDate;
            }
            set
            {
                this.licenseBurnInDate = value;
            }
        }

        /// <summary>
        /// A false HasValidLicense is never written and reads back as false when absent, so the
        /// receiver can't tell a missing element from an explicit false.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public bool HasValidLicense
        {
            get
            {
                return this.hasValidLicense;
            }
            set
            {
                this.hasValidLicense = value;
            }
        }

        /// <summary>
        /// A server name without a port, or a port without a name, is accepted; each member is
        /// dropped on its own when it is at its default.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public string LicenseServerName
        {
            get
            {
                return this.licenseServerName;
            }
            set
            {
                this.licenseServerName = value;
            }
        }
    
        
        /// <summary>
        /// A port of 0 is the default and is left out. Any other value, including a negative one,
        /// is written, since nothing here limits the range.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=2, EmitDefaultValue=false, IsRequired=false)]
        public int LicenseServerPort
        {
            get
            {
                return this.licenseServerPort;
            }
            set
            {
                this.licenseServerPort = value;
            }
        }

        /// <summary>
        /// The version of Broker Service.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=4, EmitDefaultValue=false, IsRequired=false)]
        public System.Version BrokerVersion
        {
            get
            {
                return this.brokerVersion;
            }
            set
            {
                this.brokerVersion = value;
            }
        }

        /// <summary>
        /// The name of the desktop catalog.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=5, EmitDefaultValue=false, IsRequired=false)]
        public string DesktopCatalogName
        {
            get
            {
                return this.desktopCatalogName;
            }
            set
            {
                this.desktopCatalogName = value;
            }
        }

        /// <summary>
        /// The identifier of the machine catalog.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=5, EmitDefaultValue=false, IsRequired=false)]
        public string DesktopCatalogId
        {
            get
            {
                return this.desktopCatalogId;
            }
            set
            {
                this.desktopCatalogId = value;
            }
        }

        /// <summary>
        /// List of policies configured.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<PolicyDefinition> Policies
        {
            get
            {
                return this.policies;
            }
            set
            {
                this.policies = value;
            }
        }
        
        /// <summary>
        /// The name of the hypervisor connection associated to the machine catalog for this worker.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public string HypervisorConnectionName
        {
            get
            {
                return this.hypervisorConnectionName;
            }
            set
            {
                this.hypervisorConnectionName = value;
            }
        }
        
        /// <summary>
        /// The identifier of the hypervisor connection.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public string HypervisorConnectionId
        {
            get
            {
                return this.hypervisorConnectionId;
            }
            set
            {
                this.hypervisorConnectionId = value;
            }
        }

        /// <summary>
        /// The type of assignment for the desktop group.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public string AssignmentType
        {
            get
            {
                return this.assignmentType;
            }
            set
            {
                this.assignmentType = value;
            }
        }
        
        /// <summary>
        /// The list of controllers.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<string> Controllers
        {
            get
            {
                return this.controllers;
            }
            set
            {
                this.controllers = value;
            }
        }

        /// <summary>
        /// The list of security identifiers (SIDs) for the controllers listed
        /// in the Controllers element.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=6, EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<string> ControllerSids
        {
            get
            {
                return this.controllerSids;
            }
            set
            {
                this.controllerSids = value;
            }
        }
        
        /// <summary>
        /// Indicates if the desktop image used by the machine catalog is out of date.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=7, EmitDefaultValue=false, IsRequired=false)]
        public bool ImageOutOfDate
        {
            get
            {
                return this.imageOutOfDate;
            }
            set
            {
                this.imageOutOfDate = value;
            }
        }

        /// <summary>
        /// List of controller groups, where each group contains a list of controllers.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=8, EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<System.Collections.Generic.IList<string>> ControllerGroups
        {
            get
            {
                return this.controllerGroups;
            }
            set
            {
                this.controllerGroups = value;
            }
        }

        /// <summary>
        /// The list of all defined features.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 9, EmitDefaultValue=false, IsRequired = false)]
        public System.Collections.Generic.IList<string> DefinedFeatures
        {
            get
            {
                return this.definedFeatures;
            }
            set
            {
                this.definedFeatures = value;
            }
        }

        /// <summary>
        /// The list of all enabled features.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 9, EmitDefaultValue=false, IsRequired = false)]
        public System.Collections.Generic.IList<string> EnabledFeatures
        {
            get
            {
                return this.enabledFeatures;
            }
            set
            {
                this.enabledFeatures = value;
            }
        }

        /// <summary>
        /// The RoT public keys.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 9, EmitDefaultValue=false, IsRequired = false)]
        public RoTPublicKeys RoTPublicKeys
        { get; set; }

        
        /// <summary>
        /// Logon Type determines in what ways a session can log on to a desktop.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 9, EmitDefaultValue=false, IsRequired = false)]
        public string LogonType
        {
            get
            {
                return this.logonType;
            }
            set
            {
                this.logonType = value;
            }
        }

        /// <summary>
        /// Persist User Changes specifies what should happen to local changes made by a user when they log off.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 10, EmitDefaultValue = false, IsRequired = false)]
        public string PersistUserChanges
        {
            get
            {
                return this.persistUserChanges;
            }
            set
            {
                this.persistUserChanges = value;
            }
        }

        /// <summary>
        /// URL of routing template to be used to route session processing
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 11, EmitDefaultValue = false, IsRequired = false)]
        public string RoutingTemplateUri
        {
            // RoutingTemplateUri is an auto-property with Order=11 that is left out when null. As
            // a plain string, it isn't checked to be a well-formed URI.
            get;
            set;
        }

        /// <summary>
        /// Fills with every WorkerSettings element that no member claimed, so passing an object
        /// through this code keeps data from a newer sender.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }

        /// <summary>
        /// Indicates if the device is connected to at least one controller at the time it has been registered.
        /// The default value is true.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 12, EmitDefaultValue = true, IsRequired = false)]
        public bool HasConnector { get; set; } = true;

        /// <summary>
        /// The DataContractSerializer creates the object without running constructors or field
        /// initializers, so the "= true" on HasConnector would not apply when reading. This
        /// callback runs before any element is read and sets it to true. A message that omits
        /// HasConnector therefore reads back as true, while an explicit false element overrides it.
        /// Because HasConnector uses EmitDefaultValue=true, both true and false are always written.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializingAttribute]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            // Must stay true to match the initializer; otherwise messages without the element
            // would read as false.
            this.HasConnector = true;
        }
    }
    
    /// <summary>
    /// A configured policy on the site.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="PolicyDefinition", Namespace="http://schemas.obrotro.com/CBP")]
    public class PolicyDefinition : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// The policy identifier.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id { get; set; }

        /// <summary>
        /// The policy name.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }

        /// <summary>
        /// The policy priority.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Priority { get; set; }

        /// <summary>
        /// The policy scope.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PolicyScope Scope { get; set; }

        /// <summary>
        /// The policy data.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public byte[] PolicyData { get; set; }

        /// <summary>Extension data.</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Contains details about the site.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "SiteInformation", Namespace = "http://schemas.obrotro.com/CBP")]
    public class SiteInformation
    {
        /// <summary>
        /// The customer identifier for the site.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CustomerId { get; set; }

        /// <summary>
        /// The address of the site.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SiteAddress { get; set; }

        /// <summary>
        /// The virtual site identifier for the site.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VirtualSiteId { get; set; }

        /// <summary>Extension data.</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
    
    /// <summary>
    /// RoT public keys.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="RoTPublicKeys", Namespace="http://schemas.obrotro.com/CBP")]
    public class RoTPublicKeys : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>Extension data.</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The public signing keys.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PublicKeys { get; set; }

        /// <summary>
        /// The signing key delay in seconds.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SignKeyDelaySecs { get; set; }
    }

    #endregion
}
