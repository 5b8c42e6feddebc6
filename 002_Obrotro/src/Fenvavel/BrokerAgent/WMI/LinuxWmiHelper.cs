/*
 * Provides Linux implementations of the agent's WMI helper, WMI object and factory interfaces, in
 * which publishing does nothing and the objects are plain in-memory property bags. LinuxWmiHelper
 * accepts events and objects and drops them, so nothing set on an object ever leaves the process
 * through it. LinuxObrotroWmiObjectFactory hands out a new, empty instance on each call: current
 * VDA parameters, previous VDA parameters, version information or a registration event. Each
 * property reads and writes only its own private field, with no validation or change notification,
 * and no instance shares state with another.
 */
namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    /// <summary>
    /// Fire, Publish and Revoke are empty, so they may be called in any order and any number of
    /// times, even with null, without effect.
    /// </summary>
    public class LinuxWmiHelper : IWmiHelper
    {
        public void Fire(IObrotroVdaRegistrationEvent evt) { }
        public void Publish(IObrotroWmiObject obj) { }
        public void Revoke(IObrotroWmiObject obj) { }
    }

    /// <summary>
    /// Minimal object that carries only an id.
    /// </summary>
    public class LinuxObrotroWmiObject : IObrotroWmiObject
    {
        /// <summary>
        /// Backing field for ObjectId; it stays null until assigned.
        /// </summary>
        string id;
        public string ObjectId { get { return id; } set { id = value; } }
    }

    /// <summary>
    /// Until set, string and array properties read null, LicenseServerport and IsRegistered read 0,
    /// and the bool properties read false.
    /// </summary>
    public class LinuxObrotroVdaParameters : IObrotroVdaParameters
    {
        /// <summary>
        /// Backing field for ObjectId, in the same role as in the other object types here.
        /// </summary>
        string id;
        string edition;
        string desktopId;
        string licenseName;
        string licensingModel;
        string licenseBurninDate;
        string licenseServerName;
        int licenseServerPort;
        bool hasValidLicense;
        string desktopKind;
        /// <summary>
        /// The setter stores the caller's array reference, so later changes to that array show
        /// through DesktopTags.
        /// </summary>
        string[] desktopTags;
        string desktopGroupName;
        string desktopGroupId;
        string farmName;
        string farmId;
        string brokerVersion;
        string desktopCatalogId;
        string desktopCatalogName;
        /// <summary>
        /// Kept as an int rather than a bool to match the IObrotroVdaParameters contract.
        /// </summary>
        int isRegistered;
        /// <summary>
        /// Kept as a string, so no date parsing or format check happens on assignment.
        /// </summary>
        string registeredTime;
        string cbpVersion;
        bool inHighAvailabilityMode;
        string hypervisorConnectionName;
        string hypervisorConnectionId;
        string assignmentType;
        string agentOperationMode;
        string brokeredSessionMode;
        string registeredDdcFqdn;
        /// <summary>
        /// Backs the ImageOutOfDate property.
        /// </summary>
        bool imageOutOfData;
        string siteDiscoveryMethod;
        string definedFeatures;
        string enabledFeatures;

        /// <summary>
        /// Each property below is a direct get and set over the field with the matching name, for
        /// example Desktopid over desktopId and LicenseServerport over licenseServerPort.
        /// </summary>
        public string ObjectId { get { return id; } set { id = value; } }
        public string ProductEdition { get { return edition; } set { edition = value; } }
        public string Desktopid { get { return desktopId; } set { desktopId = value; } }
        public string ProductLicenseName { get { return licenseName; } set { licenseName = value; } }
        public string LicensingModel { get { return licensingModel; } set { licensingModel = value; } }
        public string LicenseBurninDate { get { return licenseBurninDate; } set { licenseBurninDate = value; } }
        public string LicenseServerName { get { return licenseServerName; } set { licenseServerName = value; } }
        /// <summary>
        /// The port is stored as any int with no range check, so 0 or a negative value is kept.
        /// </summary>
        public int LicenseServerport { get { return licenseServerPort; } set { licenseServerPort = value; } }
        public bool HasValidLicense { get { return hasValidLicense; } set { hasValidLicense = value; } }
        public string DesktopKind { get { return desktopKind; } set { desktopKind = value; } }
        public string[] DesktopTags { get { return desktopTags; } set { desktopTags = value; } }
        public string DesktopGroupName { get { return desktopGroupName; } set { desktopGroupName = value; } }
        public string DesktopGroupId { get { return desktopGroupId; } set { desktopGroupId = value; } }
        public string FarmName { get { return farmName; } set { farmName = value; } }
        public string FarmId { get { return farmId; } set { farmId = value; } }
        public string BrokerVersion { get { return brokerVersion; } set { brokerVersion = value; } }
        public string DesktopCatalogId { get { return desktopCatalogId; } set { desktopCatalogId = value; } }
        public string DesktopCatalogName { get { return desktopCatalogName; } set { desktopCatalogName = value; } }
        /// <summary>
        /// Backed by an int field, so any int value is accepted, not only 0 and 1.
        /// </summary>
        public int IsRegistered { get { return isRegistered; } set { isRegistered = value; } }
        public string RegisteredTime { get { return registeredTime; } set { registeredTime = value; } }
        public string CbpVersion { get { return cbpVersion; } set { cbpVersion = value; } }
        public bool InHighAvailabilityMode { get { return inHighAvailabilityMode; } set { inHighAvailabilityMode = value; } }
        public string HypervisorConnectionName { get { return hypervisorConnectionName; } set { hypervisorConnectionName = value; } }
        public string HypervisorConnectionId { get { return hypervisorConnectionId; } set { hypervisorConnectionId = value; } }
        public string AssignmentType { get { return assignmentType; } set { assignmentType = value; } }
        public string AgentOperationMode { get { return agentOperationMode; } set { agentOperationMode = value; } }
        public string BrokeredSessionMode { get { return brokeredSessionMode; } set { brokeredSessionMode = value; } }
        public string RegisteredDdcFqdn { get { return registeredDdcFqdn; } set { registeredDdcFqdn = value; } }
        public bool ImageOutOfDate { get { return imageOutOfData;} set {imageOutOfData = value;} }
        public string SiteDiscoveryMethod {get {return siteDiscoveryMethod;} set { siteDiscoveryMethod = value; } }
        public string DefinedFeatures { get { return definedFeatures; } set { definedFeatures = value; } }
        /// <summary>
        /// DefinedFeatures and EnabledFeatures are independent strings; nothing here parses either
        /// one or checks how they relate.
        /// </summary>
        public string EnabledFeatures { get { return enabledFeatures; } set { enabledFeatures = value; } }
    }
        
    /// <summary>
    /// Mirrors LinuxObrotroVdaParameters field for field but exposes each one under a
    /// Previous-prefixed name; its fields are its own, so values set on a current-parameters object
    /// do not appear here.
    /// </summary>
    public class LinuxObrotroPreviousVdaParameters : IObrotroPreviousVdaParameters
    {
        string id;
        string edition;
        string desktopId;
        string licenseName;
        string licensingModel;
        string licenseBurninDate;
        string licenseServerName;
        int licenseServerPort;
        bool hasValidLicense;
        string desktopKind;
        string[] desktopTags;
        string desktopGroupName;
        string desktopGroupId;
        string farmName;
        string farmId;
        string brokerVersion;
        string desktopCatalogId;
        string desktopCatalogName;
        int isRegistered;
        string registeredTime;
        string cbpVersion;
        bool inHighAvailabilityMode;
        string hypervisorConnectionName;
        string hypervisorConnectionId;
        string assignmentType;
        string agentOperationMode;
        string brokeredSessionMode;
        string registeredDdcFqdn;
        bool imageOutOfData;
        string siteDiscoveryMethod;
        string definedFeatures;
        string enabledFeatures;

        /// <summary>
        /// The property order differs from LinuxObrotroVdaParameters here, which has no effect
        /// because every property maps to its own field.
        /// </summary>
        public string PreviousProductEdition { get { return edition; } set { edition = value; } }
        public string ObjectId { get { return id; } set { id = value; } }
        public string PreviousDesktopid { get { return desktopId; } set { desktopId = value; } }
        public string PreviousProductLicenseName { get { return licenseName; } set { licenseName = value; } }
        public string PreviousLicensingModel { get { return licensingModel; } set { licensingModel = value; } }
        public string PreviousLicenseBurninDate { get { return licenseBurninDate; } set { licenseBurninDate = value; } }
        public string PreviousLicenseServerName { get { return licenseServerName; } set { licenseServerName = value; } }
        public int PreviousLicenseServerport { get { return licenseServerPort; } set { licenseServerPort = value; } }
        public bool PreviousHasValidLicense { get { return hasValidLicense; } set { hasValidLicense = value; } }
        public string PreviousDesktopKind { get { return desktopKind; } set { desktopKind = value; } }
        /// <summary>
        /// As with DesktopTags, the array reference is stored, not copied.
        /// </summary>
        public string[] PreviousDesktopTags { get { return desktopTags; } set { desktopTags = value; } }
        public string PreviousDesktopGroupName { get { return desktopGroupName; } set { desktopGroupName = value; } }
        public string PreviousDesktopGroupId { get { return desktopGroupId; } set { desktopGroupId = value; } }
        public string PreviousFarmName { get { return farmName; } set { farmName = value; } }
        public string PreviousFarmId { get { return farmId; } set { farmId = value; } }
        public string PreviousBrokerVersion { get { return brokerVersion; } set { brokerVersion = value; } }
        public string PreviousDesktopCatalogId { get { return desktopCatalogId; } set { desktopCatalogId = value; } }
        public string PreviousDesktopCatalogName { get { return desktopCatalogName; } set { desktopCatalogName = value; } }
        /// <summary>
        /// Accepts any int, like IsRegistered on the current parameters.
        /// </summary>
        public int PreviousIsRegistered { get { return isRegistered; } set { isRegistered = value; } }
        public string PreviousRegisteredTime { get { return registeredTime; } set { registeredTime = value; } }
        public string PreviousCbpVersion { get { return cbpVersion; } set { cbpVersion = value; } }
        public bool PreviousInHighAvailabilityMode { get { return inHighAvailabilityMode; } set { inHighAvailabilityMode = value; } }
        public string PreviousHypervisorConnectionName { get { return hypervisorConnectionName; } set { hypervisorConnectionName = value; } }
        public string PreviousHypervisorConnectionId { get { return hypervisorConnectionId; } set { hypervisorConnectionId = value; } }
        public string PreviousAssignmentType { get { return assignmentType; } set { assignmentType = value; } }
        public string PreviousAgentOperationMode { get { return agentOperationMode; } set { agentOperationMode = value; } }
        public string PreviousBrokeredSessionMode { get { return brokeredSessionMode; } set { brokeredSessionMode = value; } }
        public string PreviousRegisteredDdcFqdn { get { return registeredDdcFqdn; } set { registeredDdcFqdn = value; } }
        /// <summary>
        /// Backed by imageOutOfData, mirroring ImageOutOfDate.
        /// </summary>
        public bool PreviousImageOutOfDate { get { return imageOutOfData; } set { imageOutOfData = value; } }
        public string PreviousSiteDiscoveryMethod { get { return siteDiscoveryMethod; } set { siteDiscoveryMethod = value; } }
        public string PreviousDefinedFeatures { get { return definedFeatures; } set { definedFeatures = value; } }
        public string PreviousEnabledFeatures { get { return enabledFeatures; } set { enabledFeatures = value; } }
    }

    /// <summary>
    /// Holds an object id and version information as a single XML string; the string is stored as
    /// given and is not parsed or checked.
    /// </summary>
    public class LinuxObrotroVersionInformation : IObrotroVersionInformation
    {
        string id;
        string vdaVersionInformationXml;
        public string ObjectId { get { return id; } set { id = value; } }
        /// <summary>
        /// Returns exactly the string last assigned, or null.
        /// </summary>
        public string VdaVersionInformationXml { get { return vdaVersionInformationXml; } set { vdaVersionInformationXml = value; } }
    }


    public class LinuxObrotroVdaRegistrationEvent : IObrotroVdaRegistrationEvent
    {
        /// <summary>
        /// Starts at 0 and changes only through the EventType setter.
        /// </summary>
        int eventType;
        public LinuxObrotroVdaRegistrationEvent(VdaRegistrationType type) {}
        /// <summary>
        /// EventType is an int, so any value can be stored, not only VdaRegistrationType members.
        /// </summary>
        public int EventType { get { return eventType; } set { eventType = value; } }
    }

    /// <summary>
    /// The concrete types are chosen only here; callers receive them through the interfaces.
    /// </summary>
    public class LinuxObrotroWmiObjectFactory : IObrotroWmiObjectFactory
    {
        /// <summary>
        /// Returns a new object with all defaults on each call; nothing is cached or reused.
        /// </summary>
        public IObrotroVdaParameters CreateObrotroVdaParameters()
        {
            return new LinuxObrotroVdaParameters();
        }

        /// <summary>
        /// Also a fresh instance on each call, unrelated to any object from
        /// CreateObrotroVdaParameters.
        /// </summary>
        public IObrotroPreviousVdaParameters CreateObrotroPreviousVdaParameters()
        {
            return new LinuxObrotroPreviousVdaParameters();
        }

        /// <summary>
        /// A new version-information object on each call, with ObjectId and the XML both null.
        /// </summary>
        public IObrotroVersionInformation CreateObrotroVersionInformation()
        {
            return new LinuxObrotroVersionInformation();
        }

        /// <summary>
        /// Returns a new event on each call; its EventType reads 0 until set.
        /// </summary>
        public IObrotroVdaRegistrationEvent CreateObrotroVdaRegistrationEvent(VdaRegistrationType type)
        {
            return new LinuxObrotroVdaRegistrationEvent(type);
        }
    }
}
