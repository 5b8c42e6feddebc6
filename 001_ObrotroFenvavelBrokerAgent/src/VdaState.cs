/*
 * Keeps the agent's assignment and registration state in two places: settings written through
 * PolicyUtilities.PolicyWriter under the IVdaParametersAccessors type, and two WMI objects that
 * are built once from the shared factory and published through InformationManager.g_WmiHelper.
 * AssignVdaStateInfo and UpdateImageOutOfDateVdaStateInfo fill in the current state from broker
 * data. RegisterVdaStateInfo and ChangeRegisterVdaStateInfo record the registration, publish the
 * current object and fire a registration event. DeRegisterVdaStateInfo copies values into the
 * previous-state object and publishes it, then ClearVdaStateInfo empties the "State" registry
 * subkey and resets and republishes the current object. Each public method runs its main work
 * inside a try/catch that logs the exception instead of rethrowing it.
 */
using System;
using System.Globalization;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.WMI;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Static, so every caller in the process shares the same two WMI objects and the same cached
    /// registry key; each method changes those shared objects in place.
    /// </summary>
    public static class VdaState
    {
        /// <summary>
        /// WMI Object for host
        /// </summary>
        static readonly IObrotroVdaParameters ObrotroVdaParameters = InformationManager.g_ObrotroWmiObjectFactory.CreateObrotroVdaParameters();

        /// <summary>
        /// Previous-registration counterpart of the object above. FillInPreviousVdaStateInfo fills
        /// it from the settings store, and only DeRegisterVdaStateInfo publishes it.
        /// </summary>
        static readonly IObrotroPreviousVdaParameters ObrotroPreviousVdaParameters = InformationManager.g_ObrotroWmiObjectFactory.CreateObrotroPreviousVdaParameters();

        /// <summary>
        /// For efficiency, need to cache the registry write key, but not known at class construction yet.
        /// </summary>
        static IRegistryKey m_RegistryWriteKey = null;

        /// <summary>
        /// Copies broker-supplied worker settings into the policy store and the shared WMI object.
        /// A string setting is written only when it is non-empty, so a null or empty field leaves
        /// whatever value was stored before. The WMI properties are all assigned, including null
        /// values. The port, license flag, broker version, image flag and operational mode are
        /// written unconditionally. No Publish call is made here, so the WMI values become visible
        /// only when a later method publishes the same shared object.
        /// </summary>
        public static void AssignVdaStateInfo(WorkerSettings workerSettings, string[] desktopTags, bool highAvailabilityMode)
        {
            try
            {
                Log.BrokerAgent.TraceInformation(
                    "VdaState.AssignVdaStateInfo - enter: desktopCatalogName {0}, desktopGroupName {1}, farmName {2}, ",
                    workerSettings.DesktopCatalogName,
                    workerSettings.DesktopGroupName,
                    workerSettings.FarmName);

                    // The same guard repeats for each optional string below: when the value is
                    // empty, the policy write is skipped rather than storing an empty value.
                    if (!string.IsNullOrEmpty(workerSettings.ProductEdition))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "ProductEdition", workerSettings.ProductEdition);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.ProductLicenseName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "ProductLicenseName", workerSettings.ProductLicenseName);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.LicensingModel))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "LicensingModel", workerSettings.LicensingModel);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.LicenseBurnInDate))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "LicenseBurnInDate", workerSettings.LicenseBurnInDate);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.LicenseServerName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "LicenseServerName", workerSettings.LicenseServerName);
                    }
                    // Port and license validity are value types with no emptiness check, so they
                    // are always written, even when zero or false.
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "LicenseServerPort", workerSettings.LicenseServerPort);
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "HasValidLicense", workerSettings.HasValidLicense);
                    if (!string.IsNullOrEmpty(workerSettings.DesktopKind))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopKind", workerSettings.DesktopKind);
                    }
                    // Tags are written only when the array is non-null and holds at least one
                    // entry; an empty array keeps the old stored tags.
                    if ((desktopTags != null) && (desktopTags.Length != 0))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopTags", desktopTags);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.DesktopGroupName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopGroupName", workerSettings.DesktopGroupName);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.DesktopGroupId))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopGroupId", workerSettings.DesktopGroupId);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.FarmName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "FarmName", workerSettings.FarmName);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.FarmId))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "FarmId", workerSettings.FarmId);
                    }

                    var brokerVersion = workerSettings.BrokerVersion != null ? workerSettings.BrokerVersion.ToString() : "0.0.0.0";
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "BrokerVersion", brokerVersion);
                    if (!string.IsNullOrEmpty(workerSettings.DesktopCatalogId))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopCatalogId", workerSettings.DesktopCatalogId);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.DesktopCatalogName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopCatalogName", workerSettings.DesktopCatalogName);
                    }

                    if (!string.IsNullOrEmpty(workerSettings.HypervisorConnectionName))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "HypervisorConnectionName", workerSettings.HypervisorConnectionName);
                    }
                    if (!string.IsNullOrEmpty(workerSettings.HypervisorConnectionId))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "HypervisorConnectionId", workerSettings.HypervisorConnectionId);
                    }

                    if (!string.IsNullOrEmpty(workerSettings.AssignmentType))
                    {
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "AssignmentType", workerSettings.AssignmentType);
                    }


                    // Stays empty unless features are present, so the WMI property is cleared when
                    // the list is null or has no entries.
                    string definedFeatures = string.Empty;
                    if (workerSettings.DefinedFeatures != null && workerSettings.DefinedFeatures.Count > 0)
                    {
                        // The WMI object gets one string joined with an apostrophe, while the
                        // policy gets the collection itself; for example, features A and B become
                        // "A'B".
                        definedFeatures = string.Join("'", workerSettings.DefinedFeatures);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DefinedFeatures", workerSettings.DefinedFeatures);
                    }

                    string enabledFeatures = string.Empty;
                    if (workerSettings.EnabledFeatures != null && workerSettings.EnabledFeatures.Count > 0)
                    {
                        enabledFeatures = string.Join("'", workerSettings.EnabledFeatures);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "EnabledFeatures", workerSettings.EnabledFeatures);
                    }
                    //don't have to check if this is a valid value
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "ImageOutOfDate", workerSettings.ImageOutOfDate);
                    // True selects BrokeredHA and false selects Brokered; the enum value goes to
                    // policy and its name to WMI.
                    var agentOperationalMode = (highAvailabilityMode) ? AgentOperationalMode.BrokeredHA : AgentOperationalMode.Brokered;
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "AgentOperationalMode", agentOperationalMode);

                    //Update the WMI object
                    ObrotroVdaParameters.ProductEdition = workerSettings.ProductEdition;
                    ObrotroVdaParameters.ProductLicenseName = workerSettings.ProductLicenseName;
                    ObrotroVdaParameters.LicensingModel = workerSettings.LicensingModel;
                    ObrotroVdaParameters.LicenseBurninDate = workerSettings.LicenseBurnInDate;
                    ObrotroVdaParameters.LicenseServerName = workerSettings.LicenseServerName;
                    ObrotroVdaParameters.LicenseServerport = workerSettings.LicenseServerPort;
                    ObrotroVdaParameters.HasValidLicense = workerSettings.HasValidLicense;
                    ObrotroVdaParameters.DesktopKind = workerSettings.DesktopKind;
                    // Assigned without the emptiness check used for the policy write, so a null or
                    // empty tag array clears the WMI property even though the stored setting is
                    // kept.
                    ObrotroVdaParameters.DesktopTags = desktopTags;
                    ObrotroVdaParameters.DesktopGroupName = workerSettings.DesktopGroupName;
                    ObrotroVdaParameters.DesktopGroupId = workerSettings.DesktopGroupId;
                    ObrotroVdaParameters.FarmName = workerSettings.FarmName;
                    ObrotroVdaParameters.FarmId = workerSettings.FarmId;
                    ObrotroVdaParameters.BrokerVersion = brokerVersion;
                    ObrotroVdaParameters.DesktopCatalogId = workerSettings.DesktopCatalogId;
                    ObrotroVdaParameters.DesktopCatalogName = workerSettings.DesktopCatalogName;
                    ObrotroVdaParameters.HypervisorConnectionName = workerSettings.HypervisorConnectionName;
                    ObrotroVdaParameters.HypervisorConnectionId = workerSettings.HypervisorConnectionId;
                    ObrotroVdaParameters.AssignmentType = workerSettings.AssignmentType;
                    // Stored as the enum's name, for example "BrokeredHA".
                    ObrotroVdaParameters.AgentOperationMode = agentOperationalMode.ToString();
                    ObrotroVdaParameters.ImageOutOfDate = workerSettings.ImageOutOfDate;
                    ObrotroVdaParameters.DefinedFeatures = definedFeatures;
                    ObrotroVdaParameters.EnabledFeatures = enabledFeatures;

                }
                catch (Exception Exc)
                {
                    // A failure part-way leaves the settings written before the exception in
                    // place; nothing is rolled back.
                    Log.BrokerAgent.TraceInformation("VdaState.AssignVdaStateInfo Failure: ", new object[] { Exc });
                }
        }

        /// <summary>
        /// Null means no new information: both the policy write and the WMI update are skipped.
        /// </summary>
        public static void UpdateImageOutOfDateVdaStateInfo(bool? imageOutOfDate)
        {
            // The comparison with true logs False for both null and false, so the log cannot tell
            // those two apart.
            Log.BrokerAgent.TraceInformation("VdaState.UpdateImageOutOfDateVdaStateInfo - enter: ImageOutOfDate {0}", imageOutOfDate == true);
            try
            {
                if (imageOutOfDate.HasValue)
                {
                    //Write to the Policy.
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "ImageOutOfDate", imageOutOfDate);

                    //Update the WMI object
                    ObrotroVdaParameters.ImageOutOfDate = imageOutOfDate == true;
                }
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("VdaState.UpdateImageOutOfDateVdaStateInfo Failure: ", new object[] { Exc });
            }
        }
        
        /// <summary>
        /// Records a new registration: it maps the protocol-level enums to stored values, writes
        /// them to policy, mirrors them on the WMI object, then publishes the object and fires a
        /// Registered event. Fields that AssignVdaStateInfo set earlier on the shared object are
        /// published along with these.
        /// </summary>
        public static void RegisterVdaStateInfo(RegisteredModeValue registeredMode, string registeredTime, CbpVersion cbpVersion, string desktopId,
                                                string registeredDdcFqdn, SessionBrokeringMode brokeredSessionMode, FarmDiscoveryMethod siteDiscoveryMethod)
        {
            Log.BrokerAgent.TraceInformation("VdaState.RegisterVdaStateInfo - enter: registeredMode {0}", registeredMode);
            try
            {
                // A missing time is filled with the current UTC time in invariant-culture format,
                // so the stored text does not depend on the machine locale.
                if (string.IsNullOrEmpty(registeredTime))
                {
                    registeredTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                }
                // The desktop id reaches policy only when it is non-empty, but it is assigned to
                // WMI in all cases further down.
                if (!string.IsNullOrEmpty(desktopId))
                {
                    PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "DesktopId", desktopId);
                }

                // Soft maps to SoftRegistered and Hard to HardRegistered; any other mode is stored
                // as NotRegistered, yet the event fired below is still Registered.
                var registeredValue = RegisteredValues.NotRegistered;
                switch (registeredMode)
                {
                    case RegisteredModeValue.Soft:
                        registeredValue = RegisteredValues.SoftRegistered;
                        break;
                    case RegisteredModeValue.Hard:
                        registeredValue = RegisteredValues.HardRegistered;
                        break;
                    default:
                        registeredValue = RegisteredValues.NotRegistered;
                        break;
                }

                // Only CBPv1 and CBPv1_5 are mapped; any other version leaves NotSet in the policy
                // value.
                var cbpVersionValue = CbpVersionEnum.NotSet;
                switch (cbpVersion)
                {
                    case CbpVersion.CBPv1:
                        cbpVersionValue = CbpVersionEnum.CbpV1;
                        break;
                    case CbpVersion.CBPv1_5:
                        cbpVersionValue = CbpVersionEnum.CbpV1_5;
                        break;
                }

                // For example, RegistryBasedFarm is stored as ListOfDdcs and IniFileListOfDDCs as
                // PersonalityIni; an unlisted method leaves NotSet.
                var discoveryMethod = SiteDiscoveryValues.NotSet;
                switch (siteDiscoveryMethod)
                {
                    case FarmDiscoveryMethod.OuBaseFarm:
                        discoveryMethod = SiteDiscoveryValues.FarmGuid;
                        break;
                    case FarmDiscoveryMethod.RegistryBasedFarm:
                        discoveryMethod = SiteDiscoveryValues.ListOfDdcs;
                        break;
                    case FarmDiscoveryMethod.AutoListOfDDCs:
                        discoveryMethod = SiteDiscoveryValues.AutoListOfDdcs;
                        break;
                    case FarmDiscoveryMethod.IniFileListOfDDCs:
                        discoveryMethod = SiteDiscoveryValues.PersonalityIni;
                        break;
                }
                //Write to the policy.
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "Registered", registeredValue);
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "RegisteredTime", registeredTime);
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "CbpVersion", cbpVersionValue);
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "RegisteredDdcFqdn", registeredDdcFqdn);
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "BrokeredSessionMode", brokeredSessionMode);
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "SiteDiscoveryMethod", discoveryMethod);

                //Update the WMI object
                ObrotroVdaParameters.IsRegistered = (int) registeredValue;
                ObrotroVdaParameters.RegisteredTime = registeredTime;
                // WMI gets the name of the incoming CbpVersion value, not the mapped policy value,
                // so an unmapped version still shows its own name here.
                ObrotroVdaParameters.CbpVersion = cbpVersion.ToString();
                ObrotroVdaParameters.Desktopid = desktopId;
                ObrotroVdaParameters.RegisteredDdcFqdn = registeredDdcFqdn;
                ObrotroVdaParameters.BrokeredSessionMode = brokeredSessionMode.ToString();
                ObrotroVdaParameters.SiteDiscoveryMethod = discoveryMethod.ToString();

                // The object is published before the event is fired, so the published values are
                // already in place when the event goes out.
                PublishWmiVdaRegistrationInfo(ObrotroVdaParameters);
                FireRegistrationEvent(VdaRegistrationType.Registered);
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("RegisterVdaStateInfo Failure: ", Exc);
            }
        }

        /// <summary>
        /// Changes only the registered mode; all other stored and WMI fields keep their values.
        /// </summary>
        public static void ChangeRegisterVdaStateInfo(RegisteredModeValue registeredMode)
        {
            Log.BrokerAgent.TraceInformation("VdaState.ChangeRegisterVdaStateInfo - enter: registeredMode {0}", registeredMode);
            try
            {
                // Starts as Registered and switches to NotRegistered only in the default branch,
                // so the event type follows the mode.
                var type = VdaRegistrationType.Registered;
                var registeredValue = RegisteredValues.NotRegistered;

                switch (registeredMode)
                {
                    case RegisteredModeValue.Soft:
                        registeredValue = RegisteredValues.SoftRegistered;
                
                        break;
                    case RegisteredModeValue.Hard:
                        registeredValue = RegisteredValues.HardRegistered;
                        break;
                    default:
                        registeredValue = RegisteredValues.NotRegistered;
                        type = VdaRegistrationType.NotRegistered;
                        break;
                }

                //Write to the policy.
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "Registered", registeredValue);

                //Update the WMI object
                ObrotroVdaParameters.IsRegistered = (int) registeredValue;
                // Republishes the whole shared object, including fields set by earlier calls, with
                // only IsRegistered changed.
                PublishWmiVdaRegistrationInfo(ObrotroVdaParameters);
                FireRegistrationEvent(type);
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("ChangeRegisterVdaStateInfo Failure: ", new object[] { Exc });
            }
        }

        /// <summary>
        /// Moves the current registration into the previous-state settings and clears the current
        /// state. The copy happens only when the freshly read settings show a registration. The
        /// publish, clear and NotRegistered event run in every case, so calling this when nothing
        /// is registered still resets the current state.
        /// </summary>
        public static void DeRegisterVdaStateInfo()
        {
            Log.BrokerAgent.TraceInformation("VdaState.DeRegisterVdaStateInfo - enter");
            try
            {
                // Reads with no lock and no cache, so the check and the copied values reflect the
                // store as it is now rather than a cached snapshot.
                using (var vdaAccessors = PolicyUtilities.PolicySettingsFactory.CreateVdaParametersAccessors(LockSetting.No, CacheSetting.No))
                {
                    if (vdaAccessors.Registered != RegisteredValues.NotRegistered)
                    {
                        // Must run before the writes below, because they read the previous-state
                        // WMI object that this call fills.
                        FillInPreviousVdaStateInfo();

                        //Write to the policy.
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousProductEdition", ObrotroPreviousVdaParameters.PreviousProductEdition);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopId", ObrotroPreviousVdaParameters.PreviousDesktopid);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousProductLicenseName", ObrotroPreviousVdaParameters.PreviousProductLicenseName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousLicensingModel", ObrotroPreviousVdaParameters.PreviousLicensingModel);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousLicenseBurnInDate", ObrotroPreviousVdaParameters.PreviousLicenseBurninDate);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousLicenseServerName", ObrotroPreviousVdaParameters.PreviousLicenseServerName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousLicenseServerPort", ObrotroPreviousVdaParameters.PreviousLicenseServerport);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousHasValidLicense", ObrotroPreviousVdaParameters.PreviousHasValidLicense);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopKind", ObrotroPreviousVdaParameters.PreviousDesktopKind);
                        // Tags, CBP version, hypervisor connection, assignment type and registered
                        // controller come straight from the current settings here, while most
                        // other previous values come from the WMI object.
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopTags", vdaAccessors.DesktopTags);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopGroupName", ObrotroPreviousVdaParameters.PreviousDesktopGroupName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopGroupId", ObrotroPreviousVdaParameters.PreviousDesktopGroupId);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousFarmName", ObrotroPreviousVdaParameters.PreviousFarmName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousFarmId", ObrotroPreviousVdaParameters.PreviousFarmId);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousBrokerVersion", ObrotroPreviousVdaParameters.PreviousBrokerVersion);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopCatalogId", ObrotroPreviousVdaParameters.PreviousDesktopCatalogId);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDesktopCatalogName", ObrotroPreviousVdaParameters.PreviousDesktopCatalogName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousRegisteredTime", ObrotroPreviousVdaParameters.PreviousRegisteredTime);
                        // The stored session mode was turned into its enum name in
                        // FillInPreviousVdaStateInfo, so it is parsed back to the enum before
                        // writing; for example, the text "Foo" becomes SessionBrokeringMode.Foo.
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousBrokeredSessionMode", (SessionBrokeringMode)System.Enum.Parse(typeof(SessionBrokeringMode), ObrotroPreviousVdaParameters.PreviousBrokeredSessionMode));
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousImageOutOfDate", ObrotroPreviousVdaParameters.PreviousImageOutOfDate);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousCbpVersion", vdaAccessors.CbpVersion);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousHypervisorConnectionName", vdaAccessors.HypervisorConnectionName);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousHypervisorConnectionId", vdaAccessors.HypervisorConnectionId);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousAssignmentType", vdaAccessors.AssignmentType);
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousRegisteredDdcFqdn", vdaAccessors.RegisteredDdcFqdn);
                        // Reverses the comma join done in FillInPreviousVdaStateInfo; for example,
                        // "A,B" becomes an array of two entries, A and B.
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousDefinedFeatures", ObrotroPreviousVdaParameters.PreviousDefinedFeatures.Split(new char[] { ',' }));
                        PolicyUtilities.PolicyWriter.SetSetting(typeof(IVdaParametersAccessors), "PreviousEnabledFeatures", ObrotroPreviousVdaParameters.PreviousEnabledFeatures.Split(new char[] { ',' }));
                    }

                    // The previous-state object is published before the clear, so its values are
                    // visible before the current state is emptied.
                    PublishWmiPreviousVdaRegistrationInfo(ObrotroPreviousVdaParameters);
                    ClearVdaStateInfo();
                    FireRegistrationEvent(VdaRegistrationType.NotRegistered);
                }
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("DeRegisterVdaStateInfo Failure: ", Exc);
            }
        }

        /// <summary>
        /// Fills the previous-state WMI object from the settings store. Most fields come from the
        /// stored Previous* settings, and a few are taken from the current ones. Exceptions are
        /// logged and swallowed, so DeRegisterVdaStateInfo carries on with whatever fields were
        /// assigned before the failure.
        /// </summary>
        private static void FillInPreviousVdaStateInfo()
        {
            try
            {
                using (var vdaAccessors = PolicyUtilities.PolicySettingsFactory.CreateVdaParametersAccessors(LockSetting.No, CacheSetting.No))
                {
                    ObrotroPreviousVdaParameters.PreviousProductEdition = vdaAccessors.PreviousProductEdition;
                    ObrotroPreviousVdaParameters.PreviousDesktopid = vdaAccessors.PreviousDesktopId;
                    ObrotroPreviousVdaParameters.PreviousProductLicenseName = vdaAccessors.PreviousProductLicenseName;
                    ObrotroPreviousVdaParameters.PreviousLicensingModel = vdaAccessors.PreviousLicensingModel;
                    ObrotroPreviousVdaParameters.PreviousLicenseBurninDate = vdaAccessors.PreviousLicenseBurnInDate;
                    ObrotroPreviousVdaParameters.PreviousLicenseServerName = vdaAccessors.PreviousLicenseServerName;
                    ObrotroPreviousVdaParameters.PreviousLicenseServerport = vdaAccessors.PreviousLicenseServerPort;
                    ObrotroPreviousVdaParameters.PreviousHasValidLicense = vdaAccessors.PreviousHasValidLicense;
                    ObrotroPreviousVdaParameters.PreviousDesktopKind = vdaAccessors.PreviousDesktopKind;
                    ObrotroPreviousVdaParameters.PreviousDesktopGroupName = vdaAccessors.PreviousDesktopGroupName;
                    ObrotroPreviousVdaParameters.PreviousDesktopGroupId = vdaAccessors.PreviousDesktopGroupId;
                    ObrotroPreviousVdaParameters.PreviousFarmName = vdaAccessors.PreviousFarmName;
                    ObrotroPreviousVdaParameters.PreviousFarmId = vdaAccessors.PreviousFarmId;
                    ObrotroPreviousVdaParameters.PreviousBrokerVersion = vdaAccessors.PreviousBrokerVersion;
                    ObrotroPreviousVdaParameters.PreviousDesktopCatalogId = vdaAccessors.PreviousDesktopCatalogId;
                    ObrotroPreviousVdaParameters.PreviousDesktopCatalogName = vdaAccessors.PreviousDesktopCatalogName;
                    ObrotroPreviousVdaParameters.PreviousRegisteredTime = vdaAccessors.PreviousRegisteredTime;
                    
                    // The enum is stored on WMI as its name.
                    ObrotroPreviousVdaParameters.PreviousCbpVersion = vdaAccessors.PreviousCbpVersion.ToString();
                    ObrotroPreviousVdaParameters.PreviousHypervisorConnectionName = vdaAccessors.PreviousHypervisorConnectionName;
                    ObrotroPreviousVdaParameters.PreviousHypervisorConnectionId = vdaAccessors.PreviousHypervisorConnectionId;
                    ObrotroPreviousVdaParameters.PreviousAssignmentType = vdaAccessors.PreviousAssignmentType;
                    ObrotroPreviousVdaParameters.PreviousImageOutOfDate = vdaAccessors.PreviousImageOutOfDate;

                    // These come from the current settings, not from Previous* ones, so they
                    // capture the registration that is ending.
                    ObrotroPreviousVdaParameters.PreviousRegisteredDdcFqdn = vdaAccessors.RegisteredDdcFqdn;
                    ObrotroPreviousVdaParameters.PreviousBrokeredSessionMode = vdaAccessors.BrokeredSessionMode.ToString();
                    ObrotroPreviousVdaParameters.PreviousSiteDiscoveryMethod = vdaAccessors.SiteDiscoveryMethod.ToString();
                    // Features are joined with a comma here; the deregistration writes split on
                    // the same comma to rebuild the arrays.
                    ObrotroPreviousVdaParameters.PreviousDefinedFeatures = string.Join(",", vdaAccessors.DefinedFeatures);
                    ObrotroPreviousVdaParameters.PreviousEnabledFeatures = string.Join(",", vdaAccessors.EnabledFeatures);

                }
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("FillInPreviousVdaStateInfo Failure: ", new object[] { Exc });
            }
        }

        /// <summary>
        /// A new event object is created for each call and handed to the shared WMI helper to fire.
        /// </summary>
        private static void FireRegistrationEvent(VdaRegistrationType type)
        {
            var obrotroVdaRegistrationEvent = InformationManager.g_ObrotroWmiObjectFactory.CreateObrotroVdaRegistrationEvent(type);
            InformationManager.g_WmiHelper.Fire(obrotroVdaRegistrationEvent);
        }

        /// <summary>
        /// Thin wrapper that adds a trace line around publishing the current-state object.
        /// </summary>
        private static void PublishWmiVdaRegistrationInfo(IObrotroVdaParameters obrotroVdaParameters)
        {
            Log.BrokerAgent.TraceInformation("PublishWmiVdaRegistrationInfo called");
            InformationManager.g_WmiHelper.Publish(obrotroVdaParameters);
        }

        /// <summary>
        /// Same as above, but for the previous-state object.
        /// </summary>
        private static void PublishWmiPreviousVdaRegistrationInfo(IObrotroPreviousVdaParameters obrotroPreviousVdaParameters)
        {
            Log.BrokerAgent.TraceInformation("PublishWmiPreviousVdaRegistrationInfo called");
            InformationManager.g_WmiHelper.Publish(obrotroPreviousVdaParameters);
        }

        /// <summary>
        /// Only the policy flag is written; neither WMI object is changed, and nothing is
        /// published.
        /// </summary>
        public static void ManageInHighAvailabilityMode(bool haModeActive)
        {
            try
            {
                PolicyUtilities.PolicyWriter.SetSetting(typeof (IVdaParametersAccessors), "InHighAvailabilityMode",
                                                        haModeActive);
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceInformation("ManageInHighAvailabilityMode: exception thown: {0}", ex);
            }
        }
        
        
        /// <summary>
        /// Resets the current state. It deletes and recreates the "State" registry subkey, blanks
        /// every WMI property and republishes the object. The registry step has its own catch, so a
        /// registry failure is logged and the WMI reset still runs.
        /// </summary>
        public static void ClearVdaStateInfo()
        {
            Log.BrokerAgent.TraceInformation("VdaState.ClearVdaStateInf - enter");
            try
            {
                // Opens and caches the writable key on first use; if it cannot be opened, the
                // field stays null and the registry step is skipped.
                CheckForRegistryWriteKey();
                if (m_RegistryWriteKey != null)
                {
                    try
                    {
                        Log.BrokerAgent.TraceInformation("Clear VDA State Values");
                        // Deleting the whole subtree and then creating the subkey again leaves an
                        // empty "State" key behind.
                        m_RegistryWriteKey.DeleteSubkeyTree("State");
                        m_RegistryWriteKey.CreateSubkey("State", false);
                    }
                    catch (Exception e)
                    {
                        Log.BrokerAgent.TraceInformation("ClearVdaStateInfo: exception thown: {0}", e);
                    }
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("ClearVdaStateInfo: Virtual Desktop Agent key not present.");
                }

                // Strings go to empty, numbers to zero and flags to false, while tags become null;
                // this is the same shape the published object has after a deregistration.
                ObrotroVdaParameters.ProductEdition = string.Empty;
                ObrotroVdaParameters.Desktopid = string.Empty;
                ObrotroVdaParameters.ProductLicenseName = string.Empty;
                ObrotroVdaParameters.LicensingModel = string.Empty;
                ObrotroVdaParameters.LicenseBurninDate = string.Empty;
                ObrotroVdaParameters.LicenseServerName = string.Empty;
                ObrotroVdaParameters.LicenseServerport = 0;
                ObrotroVdaParameters.HasValidLicense = false;
                ObrotroVdaParameters.DesktopKind = string.Empty;
                ObrotroVdaParameters.DesktopTags = null;
                ObrotroVdaParameters.DesktopGroupName = string.Empty;
                ObrotroVdaParameters.DesktopGroupId = string.Empty;
                ObrotroVdaParameters.FarmName = string.Empty;
                ObrotroVdaParameters.FarmId = string.Empty;
                ObrotroVdaParameters.BrokerVersion = string.Empty;
                ObrotroVdaParameters.DesktopCatalogId = string.Empty;
                ObrotroVdaParameters.DesktopCatalogName = string.Empty;
                ObrotroVdaParameters.IsRegistered = 0;
                ObrotroVdaParameters.RegisteredTime = string.Empty;
                ObrotroVdaParameters.CbpVersion = string.Empty;
                ObrotroVdaParameters.HypervisorConnectionName = string.Empty;
                ObrotroVdaParameters.HypervisorConnectionId = string.Empty;
                ObrotroVdaParameters.AssignmentType = string.Empty;
                ObrotroVdaParameters.AgentOperationMode = string.Empty;
                ObrotroVdaParameters.RegisteredDdcFqdn = string.Empty;
                ObrotroVdaParameters.BrokeredSessionMode = string.Empty;
                ObrotroVdaParameters.ImageOutOfDate = false;
                ObrotroVdaParameters.SiteDiscoveryMethod = string.Empty;
                ObrotroVdaParameters.DefinedFeatures = string.Empty;
                ObrotroVdaParameters.EnabledFeatures = string.Empty;

                // Publishing the blanked object replaces the previously published values.
                PublishWmiVdaRegistrationInfo(ObrotroVdaParameters);
            }
            catch (Exception Exc)
            {
                Log.BrokerAgent.TraceInformation("ClearVdaStateInfo Failure: ", new object[] { Exc });
            }
        }

        /// <summary>
        /// Try to create a writeable registry key, for managing the VDA State
        /// </summary>
        private static void CheckForRegistryWriteKey()
            {
            // The key is opened only once and then reused; if opening throws, the field stays null
            // and the next call tries again.
            if (m_RegistryWriteKey == null)
            {
                try
                {
                    var key = InformationManager.g_RegistryFactory.NewInstance().LocalMachine;
                    // The second argument requests write access, which the delete and create calls
                    // in ClearVdaStateInfo rely on.
                    m_RegistryWriteKey = key.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true);
                }
                catch (Exception e)
                {
                    // The exception is only logged, so callers learn of the failure through the
                    // still-null field.
                    Log.BrokerAgent.TraceInformation("An error occurred accessing the registry key\n{0}", e);
                }
            }
        }
    }
}
