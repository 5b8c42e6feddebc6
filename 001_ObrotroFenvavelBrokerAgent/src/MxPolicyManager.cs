using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// XenApp Core Policy Manager - Broker Component
    ///         Policies are received in a blob attached to the Registration Configuration Update Command
    ///         They are stored as a Guid indexed serializable dictionary. There are three elements in each Policy.
    ///         1. The Plug-in Name
    ///            This is the name which will be displayed in the registry. Within the COP components this will
    ///            be the How Obtained.
    ///         2. Priority
    ///            This is used when two or more different policies affect the same target elements(s)
    ///         3. Scope 
    ///            Computer Scope - changes need a reboot
    ///            User Scope - changes take effect on a new launch
    /// </summary>
    public class MxPolicyManager : IMxPolicyManager
    {
        private const string PolicyInputValuesTag = "PolicyInputValues";
        private const string AgFarmNameTag        = "Obrotro.FarmName";
        private const string AgConditionTag       = "Obrotro.Condition";
        private const string AgProductTag         = "Obrotro.SessionProductType";
        private const string AgProductName        = "MSAM";
        
        private const string MGroupPolicyFileName = "GroupPolicyValues.xml";
        private const string PrivateGposPath = "Path";
        private const string PrivateGposFormat = "Format";
        private const string PrivateGposScope = "Scope";
        private const string PrivateGposId = "Id";
        private const string Priority = "Priority";
        private const string PolicyFileExtension = ".gpf";

        //Legacy Defines - Maintained for backward compatibility with 6.5, when the agent communicates with an old controller or is upgraded from an old version
        private const string MachinePolicyRegistry    = "Machine Site Settings";
        private const string UserPolicyRegistry       = "User Site Settings";
        private const string LegacyMachineFileName    = "FAMachinePolicyRules.gpf";
        private const string LegacyUserFileName       = "FAUserPolicyRules.gpf";
        private const string PrivateGpos              = @"SOFTWARE\Obrotro\GroupPolicy\PrivateGPOs";

        private readonly IInformationManager m_InformationManager;

        #region Member Variables
        private string m_SavedVdaParentOUGuid = null;
        private string m_SavedDesktopKind = null;
        private string m_SavedDesktopTypeUuid = null;
        private string[] m_SavedDesktopTags = null;
        private Guid? m_DesktopTypeUuid = null;

        private const int DecompressBufferSize = 1024;

        private readonly object m_PolicyAccessLock = new object();
        private delegate int DllRsopInvoker(int dwFlags, IntPtr hToken);
        #endregion

        public MxPolicyManager(IInformationManager informationManager)
        {
            m_InformationManager = informationManager;
        }

        #region Public Interface

        /// <summary>
        /// Trigger Policy Evaluation
        /// </summary>
        public void TriggerPolicyEvaluation()
        {
            Log.BrokerAgent.TraceEntry("MxPolicyManager:TriggerPolicyEvaluation - =========>>>>> Entering TriggerPolicyEvaluation");
            // Machine evaluation is signalled before the policy key is reset.
            InformationManager.g_PolicyTrigger.TriggerMachinePolicyEvaluation();
            m_InformationManager.ResetPolicyKey();
        }

        /// <summary>
        /// Purge policy input values
        /// </summary>
        /// <param name="policyKey"></param>
        private static void PurgeMachineFilterInputValues(IRegistryKey policyKey)
        {
            Log.BrokerAgent.TraceEntry("PurgeMachineFilterInputValues: entry");
            try
            {
                using (IRegistryKey machineKey = policyKey.OpenSubkey("Machine", true))
                {
                    if (machineKey != null)
                    {
                        using (IRegistryKey policyInputKey = machineKey.OpenSubkey(PolicyInputValuesTag))
                        {
                            if (policyInputKey != null)
                            {
                                // The key is opened first only to test that it exists, because
                                // DeleteSubkeyTree throws when the subkey is absent.
                                machineKey.DeleteSubkeyTree(PolicyInputValuesTag);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("PurgeMachineFilterInputValues: exception thown: {0}", e);
            }
        }

        /// <summary>
        /// Purge policy input values
        /// </summary>
        /// <param name="policyKey"></param>
        /// <param name="sessionStr"></param>
        public static void PurgeSessionFilterInputValues(IRegistryKey policyKey, string sessionStr)
        {
            Log.BrokerAgent.TraceEntry("PurgeSessionFilterInputValues: entry");
            try
            {
                using (IRegistryKey static_sessionContextSubKey = policyKey.OpenSubkey(@"Session\PolicyInputValues\", true))
                {
                    if (static_sessionContextSubKey != null)
                    {
                        // By passing in false for doThrow, there will be no exception thrown if the session specific entries do not exist. 
                        static_sessionContextSubKey.DeleteSubkeyTree(sessionStr, false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("PurgeSessionFilterInputValues: session key {0}, exception thown: {1}", sessionStr, e);
            }
        }

        /// <summary>
        /// Add policy filter values to a registry key
        /// </summary>
        /// <param name="targetKey"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddPolicyFilterValues(IRegistryKey targetKey, string name, object value)
        {
            try
            {
                // Null key, name or value is logged and skipped instead of throwing, so optional
                // filter values can be passed without checks.
                if ((targetKey != null) && (name != null) && (value != null))
                {
                    // The value kind is inferred from the runtime type, so a string array is
                    // stored as a multi-string and an int as a DWORD.
                    targetKey.SetValue(name, value);
                    Log.BrokerAgent.TraceInformation("AddPolicyFilterValues: name: {0}, value: {1}", name, value);
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("AddPolicyFilterValues: null parameter: key<{0}>, name<{1}>, value<{2}>", targetKey != null ? targetKey.ToString() : string.Empty, name, value);
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("AddPolicyFilterValues: Failed to add filter value: {0}", e);
            }
        }

        /// <summary>
        /// Add policy filter values to a registry key
        /// </summary>
        /// <param name="targetKey"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddPolicyFilterValues(IRegistryKey targetKey, string name, object value, RegistryValueKind valueKind)
        {
            // This overload lets the caller fix the registry value kind instead of having it
            // inferred from the runtime type.
            try
            {
                if ((targetKey != null) && (name != null) && (value != null))
                {
                    targetKey.SetValue(name, value, valueKind);
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("AddPolicyFilterValues: null parameter: key<{0}>, name<{1}>, value<{2}>", targetKey != null ? targetKey.ToString() : string.Empty, name, value);
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("AddPolicyFilterValues: Failed to add filter value: {0}", e);
            }
        }

        /// <summary>
        /// Process Mx Policy (CBP v1.5)
        /// </summary>
        /// <param name="currentPolicyRuleVersion"></param>
        /// <param name="policyRules"></param>
        /// <param name="vdaParentOUGuid"></param>
        /// <param name="desktopKind"></param>
        /// <param name="desktopTypeUuid"></param>
        /// <param name="desktopTags"></param>
        /// <param name="controllerCapabilities"></param>
        public void ProcessMxPolicy(
            int? currentPolicyRuleVersion,
            byte[] policyRules,
            IList<Protocol.Cbp.PolicyDefinition> policies,
            string vdaParentOUGuid,
            string desktopKind,
            Guid? desktopTypeUuid,
            string[] desktopTags,
            IEnumerable<string> controllerCapabilities)
        {
            bool change = false;

            var cbpVersion = CbpVersion.CBPv1;
            // This is stored outside the lock and unconditionally. ProcessUserEvidenceValues reads
            // it for DesktopGroup, while the other per-session values come from the saved fields.
            m_DesktopTypeUuid = desktopTypeUuid;

            // The lock serializes policy processing, since several steps share the state file, the
            // policy files and the PrivateGPOs tree. Evaluation is triggered outside the lock.
            lock (m_PolicyAccessLock)
            {
                //Check CBP version
                if (controllerCapabilities != null)
                {
                    // CBPv1.5 is chosen only when the controller advertises that capability,
                    // compared ignoring case. Otherwise the legacy single-blob path is used.
                    if (controllerCapabilities.Any(c => string.Compare(c, Protocol.Constants.CbpCapability.CBPv1_5.ToString(), StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        cbpVersion = CbpVersion.CBPv1_5;
                    }
                }

                if (cbpVersion == CbpVersion.CBPv1_5)
                {
                    change = ProcessMultipleMxPolicies(policies);
                }

                else if (cbpVersion == CbpVersion.CBPv1_0
                    && currentPolicyRuleVersion != null) // Legacy behavior.
                {
                    change = ProcessMxPoliciesForCBPv1_0(currentPolicyRuleVersion, policyRules);
                }
                else
                {
                    Log.BrokerAgent.TraceError("MxPolicyManager:ProcessMxPolicy - No CurrentPolicyRuleVersion was given (cbpVersion:{0}, currentPolicyRuleVersion:{1} {2}", cbpVersion, currentPolicyRuleVersion.HasValue, currentPolicyRuleVersion.HasValue ? (object)currentPolicyRuleVersion.Value : "NO-VALUE");
                }

                // The ouGuid and desktopKind can be null or empty. This hold true except when Device Registration has failed and the InformationManager is the
                // default most permissive Vda. It is possible that the compares will succeed and false will be returned. 
                string desktopTypeUuidString = desktopTypeUuid.ToString();
                // Change is forced when the agent is not registered, so filter values are
                // rewritten even without a policy change. The filter fields from the controller
                // are also compared with the values saved last time.
                if ((!change && (m_InformationManager.RegistrationManager.IsRegistered == false))
                || ((string.Compare(m_SavedVdaParentOUGuid, vdaParentOUGuid, StringComparison.OrdinalIgnoreCase) != 0)
                     || (string.Compare(m_SavedDesktopKind, desktopKind, StringComparison.OrdinalIgnoreCase) != 0)
                     || (string.Compare(m_SavedDesktopTypeUuid, desktopTypeUuidString, StringComparison.OrdinalIgnoreCase) != 0)
                     || !((m_SavedDesktopTags == desktopTags) || ((m_SavedDesktopTags != null) && (desktopTags != null) && m_SavedDesktopTags.SequenceEqual(desktopTags)))))
                {
                    change = true;
                }

                if (change)
                {
                    using (IRegistryKey subKey = m_InformationManager.VdaRegistryKey.OpenSubkey(m_InformationManager.RegistryPolicyName, true))
                    {
                        // Old machine filter values are purged first so that a value now null,
                        // which AddPolicyFilterValues skips, does not survive from an earlier
                        // pass.
                        PurgeMachineFilterInputValues(subKey);
                        using (IRegistryKey machineKeySubKey = subKey.CreateSubkey("Machine"))
                        {
                            using (IRegistryKey policyInputKey = machineKeySubKey.CreateSubkey(PolicyInputValuesTag))
                            {
                                // The saved fields are updated only inside this branch. They are
                                // in-memory only, so after a service restart they are null and the
                                // first call compares against null.
                                m_SavedVdaParentOUGuid = vdaParentOUGuid;
                                m_SavedDesktopKind = desktopKind;
                                m_SavedDesktopTypeUuid = desktopTypeUuidString;
                                m_SavedDesktopTags = desktopTags;

                                // Apply the filter values for this session 
                                AddPolicyFilterValues(policyInputKey, "DesktopOU", m_SavedVdaParentOUGuid);
                                AddPolicyFilterValues(policyInputKey, "DesktopKind", m_SavedDesktopKind);
                                AddPolicyFilterValues(policyInputKey, "DesktopGroup", m_SavedDesktopTypeUuid);
                                AddPolicyFilterValues(policyInputKey, "DesktopTags", m_SavedDesktopTags);
                            }
                        }
                    }
                }
            
            }

            if (change)
            {
                TriggerPolicyEvaluation();
            }

            Log.BrokerAgent.TraceInformation("MxPolicyManager:ProcessMxPolicy - (Processed:{0}, VdaOuGuid:{1}, Desktop Kind:{2}, Desktop Type Uuid:{3}, Desktop Tags:{4}",
                    change,
                    vdaParentOUGuid,
                    desktopKind,
                    desktopTypeUuid,
                    desktopTags);

        }

        /// <summary>
        /// Process user evidence values
        /// </summary>
        /// <param name="settingsNavigator"></param>
        public bool ProcessUserEvidenceValues(XPathNavigator settingsNavigator, Guid sessionKey)
        {
            var policiesProcessed = false;

            // An empty session key writes nothing and returns false, so callers cannot tell it
            // apart from a failed write.
            if (sessionKey != Guid.Empty)
            {
                Log.BrokerAgent.TraceInformation("ProcessUserEvidenceValues : Session Key {0}", sessionKey);
                policiesProcessed = true;

                try
                {
                    using (var vdaListenerKey = m_InformationManager.VdaRegistryKey.OpenSubkey(m_InformationManager.RegistryPolicyName, true))
                    {
                        Log.BrokerAgent.TraceInformation("Registry Key value:{0},{1}", m_InformationManager.PortNumber, m_InformationManager.RegistryPolicyName);

                        // create/open key for the incoming session
                        var perUserPolicyEvidenceRegistryKey = @"Session\PolicyInputValues\" + sessionKey;

                        // Any earlier values for this session key are purged first, so a reconnect
                        // with fewer evidence values leaves none behind.
                        PurgeSessionFilterInputValues(vdaListenerKey, sessionKey.ToString());
                        
                        Log.BrokerAgent.TraceInformation("ProcessUserEvidenceValues : perUserPolicyEvidenceRegistryKey {0}", perUserPolicyEvidenceRegistryKey);

                        // The path contains backslashes, so the Session and PolicyInputValues
                        // levels are created as needed under the policy key.
                        using (var userPolicyEvidenceRegistryKey = vdaListenerKey.CreateSubkey(perUserPolicyEvidenceRegistryKey, true))
                        {
                            if (null != userPolicyEvidenceRegistryKey)
                            {
                                // Add GPO settings that belong per session
                                AddPolicyFilterValues(userPolicyEvidenceRegistryKey, "DesktopOU", m_SavedVdaParentOUGuid);
                                AddPolicyFilterValues(userPolicyEvidenceRegistryKey, "DesktopKind", m_SavedDesktopKind);
                                // DesktopGroup here comes from m_DesktopTypeUuid and not from the
                                // saved string. A null Guid gives an empty string, which is still
                                // written because it is not null.
                                AddPolicyFilterValues(userPolicyEvidenceRegistryKey, "DesktopGroup", m_DesktopTypeUuid.ToString());
                                AddPolicyFilterValues(userPolicyEvidenceRegistryKey, "DesktopTags", m_SavedDesktopTags);

                                if (settingsNavigator != null)
                                {
                                    // processing user evidence values
                                    if (settingsNavigator.MoveToChild(PolicyInputValuesTag, settingsNavigator.NamespaceURI))
                                    {
                                        // The settingsNavigator will be positioned at the "PolicyInputValues" node, so get the XML from that node.
                                        var settingsNavigatorXml = settingsNavigator.OuterXml;

                                        var foundEvidence = !string.IsNullOrEmpty(settingsNavigatorXml);
                                        Log.BrokerAgent.TraceInformation("ProcessUserEvidenceValues - PolicyInputValues {0}",
                                                                         foundEvidence
                                                                             ? Regex.Replace(settingsNavigator.OuterXml,
                                                                                             @"\r\n?|\n", " ")
                                                                             : string.Empty);

                                        if (foundEvidence)
                                        {
                                            var xmlSettings = new XmlDocument();
                                            xmlSettings.LoadXml(settingsNavigatorXml);

                                            ProcessFilterNode(userPolicyEvidenceRegistryKey,
                                                              xmlSettings.DocumentElement);
                                        }
                                        else
                                        {
                                            Log.BrokerAgent.TraceInformation(
                                                "ProcessUserEvidence: no user evidence provided.");
                                        }
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceInformation(
                                            "ProcessUserEvidence: settingsNavigator.MoveToChild(PolicyInputValuesTag, settingsNavigator.NamespaceURI) FAILED.");
                                    }
                                    // Called even when MoveToChild failed. On failure the
                                    // navigator has not moved, so it is taken one level above
                                    // where the caller left it.
                                    settingsNavigator.MoveToParent();
                                }
                                else
                                {
                                    Log.BrokerAgent.TraceInformation(
                                        "ProcessUserEvidence: settingsNavigator is null.");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceInformation("Error writing policy filter values to the registry {0}", e);
                    // Any failure reports false even though some values may already have been
                    // written to the session key.
                    policiesProcessed = false;
                }
            }
            return policiesProcessed;
        }

        public void RemoveUserEvidenceValues(Guid sessionKey)
        {
            Log.BrokerAgent.TraceInformation("RemoveUserEvidenceValues entry : Session Key {0}", sessionKey);

            if (sessionKey != Guid.Empty) 
            {
                try
                {
                    // The session key is removed with DeleteSubkey, so this fails if the session
                    // key has children, for example the SessionContext subkey. All exceptions are
                    // swallowed.
                    using (var vdaListenerKey = m_InformationManager.VdaRegistryKey.OpenSubkey(m_InformationManager.RegistryPolicyName + @"\Session\PolicyInputValues\", true))
                    {
                        vdaListenerKey.DeleteSubkey(sessionKey.ToString());
                    }
                }
                catch { } 
            }
        }

        /// <summary>
        /// Move policy information from a state file to the policy registry
        /// </summary>
        /// <returns></returns>
        public IList<Guid> RestoreGroupPolicyValuesToRegistry()
        {
            var persistentDataLocation = m_InformationManager.PersistentDataLocation;
            var restoredPolicies = new List<Guid>();

            if (!string.IsNullOrEmpty(persistentDataLocation))
            {
                var machinePath = Path.Combine(persistentDataLocation, MGroupPolicyFileName);
                try
                {
                    var savedPolicyFeatures = RestoreSavedGroupPolicyValues(machinePath);
                    if ((savedPolicyFeatures != null) && savedPolicyFeatures.Count > 0)
                    {
                        // The registry is rebuilt only when the state file has entries. An empty
                        // or missing state file leaves existing PrivateGPOs entries untouched.
                        DeleteAllMxPolicyRegistryEntries();

                        using (var groupPolicyRegistryRoot = InformationManager.g_Registry.LocalMachine.CreateSubkey(PrivateGpos))
                        {
                            foreach (var feature in savedPolicyFeatures.Values)
                            {
                                // Verify the internal list is in sync with the disk
                                var policyFileSpec = GetPolicyFileSpec(persistentDataLocation, feature.Id);
                                // Only entries left in Done state with their file still on disk
                                // are re-registered. Others are skipped but remain in the state
                                // file.
                                if ((feature.AgentAction == AgentPolicyAction.Done)
                                    && !string.IsNullOrEmpty(policyFileSpec)
                                    && File.Exists(policyFileSpec))
                                {
                                    CreateMxPolicyRegistryEntry(
                                        groupPolicyRegistryRoot,
                                        feature.Name,
                                        policyFileSpec,
                                        "XML",
                                        feature.Scope.ToString(),
                                        feature.Id.ToString(),
                                        feature.Priority);

                                    Log.BrokerAgent.TraceInformation("Policy found: Name {0}, ID {1}, Filespec {2}, scope {3}", feature.Name, feature.Id, policyFileSpec, feature.Scope);
                                    restoredPolicies.Add(feature.Id);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceInformation("RestoreGroupPolicyValuesToRegistry failed {0}", e);
                }
            }

            return restoredPolicies;
        }

        #endregion

        private static string GetPolicyFileSpec(string persistentDataLocation, Guid policyDefinitionId)
        {
            if (string.IsNullOrEmpty(persistentDataLocation))
            {
                // Throws for a null or empty location. All callers check the location before
                // calling, so this only guards new callers.
                throw new ArgumentNullException("persistentDataLocation");
            }
            // The file name is the policy id plus .gpf, for example
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301.gpf" in the data folder. Any id therefore maps
            // to exactly one file.
            return Path.Combine(persistentDataLocation, policyDefinitionId + PolicyFileExtension);
        }

        /// <summary>
        /// Gets the XML encoded policy data specified by the input and then calls a method to write it to the 
        /// registry and to save a local copy
        /// </summary>
        /// <remarks>
        ///  Policys are uniquely identified by a Guid, only the Guids that are different from the currently saved ones are persisted to disk and a message to re-evaluate policy is generated
        ///  Any policies that were saved before but do not appear in the new list are deleted 
        /// </remarks>
        /// <param name="multiplePolicies"> The list of policy definitions received </param>
        /// <returns> If returns true then there was a change and policy re-evaluation generated </returns>
        private bool ProcessMultipleMxPolicies(IList<Protocol.Cbp.PolicyDefinition> multiplePolicies)
        {
            // Parse the new policy document to obtain the new ids of the incoming policies into a dictionary
            Log.BrokerAgent.TraceInformation("MxPolicyManager:ProcessMultipleMxPolicies - multiplePolicies count{0}", multiplePolicies.Count);

            var policiesProcessed = false;

            var persistentDataLocation = m_InformationManager.PersistentDataLocation;
            if (!string.IsNullOrEmpty(persistentDataLocation))
            {
                var machinePath = Path.Combine(persistentDataLocation, MGroupPolicyFileName);

                try
                {
                    // Obtain the list of all set policies. Note that policies marked as SetEmpty do not appear here. 
                    var groupPolicyValues = RestoreSavedGroupPolicyValues(machinePath);
                    if (groupPolicyValues != null)
                    {
                        // Step 1: Mark all the policies as Delete. Only Policies in the list received will be retained
                        foreach (AgentPolicyDefinition feature in groupPolicyValues.Values)
                        {
                            // Every saved policy starts as Delete. Only ids present in the
                            // incoming list are moved to Unchanged or Add in step 2, so anything
                            // the controller stopped sending ends up removed in step 3.
                            feature.AgentAction = AgentPolicyAction.Delete;
                        }

                        // Step 2: Modify the policies that appear in the list
                        foreach (var definition in multiplePolicies)
                        {
                            var policyFileSpec = GetPolicyFileSpec(persistentDataLocation, definition.Id);

                            AgentPolicyDefinition feature;

                            if (groupPolicyValues.TryGetValue(definition.Id, out feature))
                            {
                                // An entry exists. but if PolicyData == null, this is a SetEmpty policy.
                                // Also, the SetEmpty policy might not actually exist on the agent if it was set while this agent was down,
                                // in which case we need to write a file that represents an empty setting.
                                if (!string.IsNullOrEmpty(policyFileSpec) && File.Exists(policyFileSpec))
                                {
                                    feature.AgentAction = AgentPolicyAction.Unchanged;
                                    continue;
                                }
                                else
                                {
                                    // An entry with no file and no PolicyData cannot be rebuilt.
                                    // The throw is wrapped into an MxPolicyManagerException by the
                                    // outer catch, so steps 3 and 4 never run and the state file
                                    // keeps its previous contents.
                                    if (definition.PolicyData == null)
                                    {
                                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "PolicyDefinition {0} does not contain PolicyData, and does not exist on disk.", definition.Id));
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceInformation("MxPolicyManager:ProcessMultipleMxPolicies - Warning: Expected policy data was not found in location {0}", policyFileSpec);
                                        // The stale entry is removed so that the Add below does
                                        // not hit a duplicate key. Control then falls through into
                                        // the new-policy path instead of hitting continue.
                                        groupPolicyValues.Remove(definition.Id);
                                        // pretend instead that this is a new policy.
                                    }
                                }
                            }

                            // New policy
                            policiesProcessed = true;
                            feature = new AgentPolicyDefinition(definition);
                            feature.AgentAction = AgentPolicyAction.Add;
                            // The Add throws if the incoming list carries the same id twice. The
                            // outer catch turns that into an MxPolicyManagerException before
                            // anything is written.
                            groupPolicyValues.Add(feature.Id, feature);
                        }

                        // Step 3: Create the registry entries and policy files
                        var deleteList = new List<AgentPolicyDefinition>();
                        // The whole PrivateGPOs tree is dropped and rebuilt from the dictionary on
                        // every pass, so a policy marked Delete gets no registry entry simply by
                        // being skipped in the loop below. This must run before the CreateSubkey
                        // on the next line, or that handle would point at a tree that is then
                        // deleted.
                        DeleteAllMxPolicyRegistryEntries();
                        using (var groupPolicyRegistryRoot = InformationManager.g_Registry.LocalMachine.CreateSubkey(PrivateGpos))
                        {
                            foreach (AgentPolicyDefinition feature in groupPolicyValues.Values)
                            {
                                if ((feature.AgentAction == AgentPolicyAction.Add)
                                    || (feature.AgentAction == AgentPolicyAction.Unchanged))
                                {
                                    var policyFileSpec = GetPolicyFileSpec(persistentDataLocation, feature.Id);

                                    // Only Add writes a file. Unchanged reuses the file already on
                                    // disk, and its PolicyData is null once it has been read back
                                    // from the state file.
                                    if (feature.AgentAction == AgentPolicyAction.Add)
                                    {
                                        Log.BrokerAgent.TraceInformation("MxPolicyManager:ProcessMultipleMxPolicies - Writing Policy Data to {0}", policyFileSpec);
                                        WriteSinglePolicy(feature.PolicyData, policyFileSpec);
                                    }
                                    CreateMxPolicyRegistryEntry(
                                        groupPolicyRegistryRoot,
                                        feature.Name,
                                        policyFileSpec,
                                        "XML",
                                        feature.Scope.ToString(),
                                        feature.Id.ToString(),
                                        feature.Priority);

                                    Log.BrokerAgent.TraceInformation("{0} Policy: Name {1}, ID {2}, scope {3}, Filespec  {4}", feature.AgentAction, feature.Name, feature.Id, feature.Scope, policyFileSpec);

                                    // Done is the only state RestoreGroupPolicyValuesToRegistry
                                    // accepts, so every policy that keeps a registry entry here
                                    // must end in this state before the dictionary is persisted.
                                    feature.AgentAction = AgentPolicyAction.Done;
                                }
                                else if (feature.AgentAction == AgentPolicyAction.Delete)
                                {
                                    policiesProcessed = true;
                                    deleteList.Add(feature);
                                    Log.BrokerAgent.TraceInformation("Delete Policy: Name {0}, ID {1}, scope {2}", feature.Name, feature.Id, feature.Scope);
                                }
                            }

                            // In this step we remove the obsolete policies from the list and the file system.
                            foreach (AgentPolicyDefinition feature in deleteList)
                            {
                                var policyFileSpec = GetPolicyFileSpec(persistentDataLocation, feature.Id);
                                // File.Delete does not throw when the file is already gone, so a
                                // policy whose file vanished is still dropped from the list.
                                File.Delete(policyFileSpec);
                                groupPolicyValues.Remove(feature.Id);
                            }
                        }

                        // Step 4: Persist policies in state file to be read back after a service restart.
                        PersistGroupPolicyValues(groupPolicyValues, machinePath);
                    }
                }
                catch (Exception e)
                {
                    throw new MxPolicyManagerException(string.Format(CultureInfo.InvariantCulture, "ProcessMultipleMxPolicies: Error while saving policy settings - Location={0} Exception={1}", persistentDataLocation, e));
                }
            }

            Log.BrokerAgent.TraceExit("MxPolicyManager:ProcessMultipleMxPolicies - Exit policiesProcessed {0}", policiesProcessed);
            return policiesProcessed;
        }

        /// <summary>
        /// Persist policy information in state file
        /// </summary>
        /// <param name="groupPolicyValues"></param>
        /// <param name="targetFileSpec"></param>
        private static void PersistGroupPolicyValues(SerializableDictionary<Guid, AgentPolicyDefinition> groupPolicyValues, string targetFileSpec)
        {
            try
            {
                if (groupPolicyValues != null)
                {
                    foreach (AgentPolicyDefinition feature in groupPolicyValues.Values)
                    {
                        // PolicyData is cleared before serializing so the state file holds only
                        // metadata, and the policy bytes live only in the per-id .gpf files. This
                        // mutates the caller's dictionary, so nothing may read PolicyData after
                        // this call.
                        feature.PolicyData = null;
                    }

                    // StreamWriter truncates any existing file, so the state file always reflects
                    // exactly the dictionary passed in.
                    using (TextWriter textWriter = new StreamWriter(targetFileSpec))
                    {
                        textWriter.Write(Obrotro.Fenvavel.BrokerAgentUtilities.SerializationSupport.Serialize(groupPolicyValues));
                    }
                }
                else
                {
                    // A null dictionary removes the state file, which leaves
                    // RestoreSavedGroupPolicyValues returning an empty dictionary on the next
                    // read.
                    if (File.Exists(targetFileSpec))
                    {
                        File.Delete(targetFileSpec);
                    }
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("PersistGroupPolicyValues failure {0}", e);
            }
        }

        /// <summary>
        /// Read policy information from state file
        /// </summary>
        /// <param name="sourceFileSpec"></param>
        /// <returns></returns>
        private static SerializableDictionary<Guid, AgentPolicyDefinition> RestoreSavedGroupPolicyValues(string sourceFileSpec)
        {
            // A missing file yields an empty dictionary, not null. Callers therefore treat "no
            // saved state" the same as "no policies".
            var returnList = new SerializableDictionary<Guid, AgentPolicyDefinition>();
            if (File.Exists(sourceFileSpec))
            {
                string serializedValues;
                using (TextReader textReader = new StreamReader(sourceFileSpec))
                {
                    serializedValues = textReader.ReadToEnd();
                }

                try
                {
                    returnList = Obrotro.Fenvavel.BrokerAgentUtilities.SerializationSupport.Deserialize<SerializableDictionary<Guid, AgentPolicyDefinition>>(serializedValues);
                }
                catch (Exception e)
                {
                    // The first attempt uses the current serializer. If that fails, the file is
                    // retried as the older XmlSerializer format, so state written by earlier agent
                    // versions is still read.
                    Log.BrokerAgent.TraceError("Failed to read group policy settings - trying legacy, Exception={0}", e);
                    // Try deserializing from the attribute-heavy legacy format. 
                    try
                    {
                        using (var sr = new StringReader(serializedValues))
                        {
                            var deserializer = new XmlSerializer(typeof(SerializableDictionary<Guid, AgentPolicyDefinition>));
                            returnList = (SerializableDictionary<Guid, AgentPolicyDefinition>)deserializer.Deserialize(sr);
                        }
                    }
                    catch
                    {
                        // If both formats fail, the file is deleted and an empty dictionary is
                        // returned. The next processing pass then treats every incoming policy as
                        // new and rewrites all files.
                        File.Delete(sourceFileSpec);
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Create a registry entry specific to each policy Guid, and marked as relating to XML since these policies are delivered as XML blobs 
        /// </summary>
        /// <param name="groupPolicyRegistryRoot"> Registry path where we write the policy settings </param>
        /// <param name="registryKeyPolicyName"> A unique name for the policy entry </param>
        /// <param name="policyPath"> Path to the policy XML file </param>
        /// <param name="policyFormat"> Relates to the encoding type. Legacy is binary and XML is the new encoding type</param>
        /// <param name="policyScope"> Computer or user scope </param>
        /// <param name="policyGuid"> This is the name of the registry entry, also used to get the policy definition </param>
        /// <param name="policyPriority"> COP uses priority when more than one policy alters the same setting. the number with the lowest value "wins" the setting </param>
        private static void CreateMxPolicyRegistryEntry(
            IRegistryKey groupPolicyRegistryRoot,
            string registryKeyPolicyName,
            string policyPath,
            string policyFormat,
            string policyScope,
            string policyGuid,
            int policyPriority)
        {
            // Each policy gets a subkey named by its display name, not its id. Two policies
            // sharing a name write into the same subkey, and the later one wins.
            using (var newPolicyKey = groupPolicyRegistryRoot.CreateSubkey(registryKeyPolicyName))
            {
                if (newPolicyKey != null)
                {
                    newPolicyKey.SetValue(PrivateGposPath, policyPath);
                    newPolicyKey.SetValue(PrivateGposFormat, policyFormat);
                    newPolicyKey.SetValue(PrivateGposScope, policyScope);
                    newPolicyKey.SetValue(PrivateGposId, policyGuid);
                    // Priority is passed as an int, so the platform stores it as a DWORD. Lower
                    // values win when policies overlap.
                    newPolicyKey.SetValue(Priority, policyPriority);
                }
            }
        }

        /// <summary>
        /// Delete all registry entries
        /// </summary>
        private static void DeleteAllMxPolicyRegistryEntries()
        {
            // The false argument makes the delete a no-op when the tree is absent. This uses a
            // fresh registry instance from the factory, while the rebuild uses g_Registry.
            InformationManager.g_RegistryFactory.NewInstance().LocalMachine.DeleteSubkeyTree(PrivateGpos, false);
        }

        /// <summary>
        /// Use FileStream to write a byte array on the disk starting at the beginning. 
        /// </summary>
        /// <param name="policyContent"></param>
        /// <param name="policyFileName"></param>
        private static void WriteSinglePolicy(byte[] policyContent, string policyFileName)
        {
            // A null content or empty name writes nothing, and no existing file is removed.
            if (policyContent != null && !string.IsNullOrEmpty(policyFileName))
            {
                // FileMode.Create truncates an existing file, so a shorter policy never leaves
                // trailing bytes from an older one.
                using (FileStream fileStream = new FileStream(policyFileName, FileMode.Create))
                {
                    fileStream.Write(policyContent, 0, policyContent.Length);
                }
            }
        }

        /// <summary>
        /// Handle incoming policy for non-VUEA 1.0
        /// </summary>
        /// <param name="currentPolicyRuleVersion">       Used to report what CBP is supported by the VDA Agent</param>
        /// <param name="policyRules">                    Policy byte array. Null indicates empty.</param>
        private bool ProcessMxPoliciesForCBPv1_0(int? currentPolicyRuleVersion, byte[] policyRules)
        {
            var policiesProcessed = false;

            Log.BrokerAgent.TraceInformation("MxPolicyManager:ProcessLegacyMxPolicies - CurrentPolicyRuleVersion version {0}, Policy Rules Blob Length {1}",
                                                currentPolicyRuleVersion,
                                                policyRules != null ? policyRules.Length : 0);

            // The version is stored before the blob is written, so it is updated even if the write
            // throws.
            m_InformationManager.CurrentSettingsVersion = currentPolicyRuleVersion;
            
            try
            {
                // An empty blob is not written and reports no change. The version is still
                // recorded above.
                if (policyRules != null && policyRules.Length != 0)
                {
                    policiesProcessed = true;
                    WriteLegacyPolicyBlob(policyRules, LegacyMachineFileName, LegacyUserFileName);
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation("ProcessMxPoliciesForCBPv1_0: {0}", e); 
                throw new MxPolicyManagerException("ProcessMxPoliciesForCBPv1_0: Error while saving policy settings");
            }

            Log.BrokerAgent.TraceExit("MxPolicyManager:ProcessLegacyMxPolicies - Exit policiesProcessed {0}", policiesProcessed);
            return policiesProcessed;
        }

        /// <summary>
        /// When a new policy blob is obtained from the Controller, set a message to perform policy evalution
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="machineFileName"></param>
        /// <param name="userFileName"></param>
        private void WriteLegacyPolicyBlob(byte[] blob, string machineFileName, string userFileName)
        {
            byte[] policyBlob = DecompressPolicyBlob(blob);

            string persistentDataLocation = Path.Combine(m_InformationManager.PersistentDataLocation, "Policy" + @"\");

            if (!string.IsNullOrEmpty(persistentDataLocation) && policyBlob != null)
            {
                var machinePath = Path.Combine(persistentDataLocation, MGroupPolicyFileName);
                // The legacy path builds its own state from scratch and overwrites
                // GroupPolicyValues.xml in the Policy subfolder. This is a different file from the
                // one the CBPv1.5 path keeps.
                var listOfSavedPolicies = new SerializableDictionary<Guid, AgentPolicyDefinition>();

                // Ensure that things are in the same state as the original implementation.
                DeleteAllMxPolicyRegistryEntries();

                using (var groupPolicyRegistryRoot = InformationManager.g_Registry.LocalMachine.CreateSubkey(PrivateGpos))
                {
                    using (var memoryStream = new MemoryStream(policyBlob))
                    {
                        using (var reader = new BinaryReader(memoryStream))
                        {
                            // The decompressed blob layout is two Int32 sizes, machine then user,
                            // followed by that many bytes of each part in that order. For example,
                            // sizes 100 and 40 give a 148-byte blob.
                            int machineDataSize = reader.ReadInt32();
                            int userDataSize = reader.ReadInt32();

                            Log.BrokerAgent.TraceInformation("Machine Size = {0}, User Size = {1}", machineDataSize, userDataSize);

                            // The Policy subfolder must exist before either file is written, and
                            // also before the state file is persisted into it.
                            Directory.CreateDirectory(persistentDataLocation);

                            if (machineDataSize > 0)
                            {
                                Log.BrokerAgent.TraceInformation("Write Machine {0}", machineDataSize);
                                var policyFileSpec = Path.Combine(persistentDataLocation, machineFileName);
                                WriteSinglePolicy(reader.ReadBytes(machineDataSize), policyFileSpec);
                                // Legacy policies get a fresh Guid on every write. Their ids
                                // therefore never match a previous pass, and the registry names
                                // stay fixed.
                                var policyId = Guid.NewGuid();
                                CreateMxPolicyRegistryEntry(
                                    groupPolicyRegistryRoot,
                                    MachinePolicyRegistry,
                                    policyFileSpec,
                                    "XML",
                                    "Computer",
                                    policyId.ToString(),
                                    1);

                                AgentPolicyDefinition legacyMachinePolicy = new AgentPolicyDefinition {
                                    Id = policyId,
                                    Name = "Legacy Machine Policy",
                                    Scope = AgentPolicyScope.Computer,
                                    Priority = 1,
                                    AgentAction = AgentPolicyAction.Done
                                    };
                                listOfSavedPolicies.Add(legacyMachinePolicy.Id, legacyMachinePolicy);
                            }
                            if (userDataSize > 0)
                            {
                                Log.BrokerAgent.TraceInformation("User Machine {0}", userDataSize);
                                var policyFileSpec = Path.Combine(persistentDataLocation, userFileName);
                                WriteSinglePolicy(reader.ReadBytes(userDataSize), policyFileSpec);
                                var policyId = Guid.NewGuid();
                                CreateMxPolicyRegistryEntry(
                                    groupPolicyRegistryRoot,
                                    UserPolicyRegistry,
                                    policyFileSpec,
                                    "XML",
                                    "User",
                                    policyId.ToString(),
                                    1);
                                AgentPolicyDefinition legacyUserPolicy = new AgentPolicyDefinition {
                                    Id=policyId,
                                    Name="Legacy User Policy",
                                    Scope=AgentPolicyScope.User,
                                    Priority=1,
                                    AgentAction=AgentPolicyAction.Done
                                };
                                listOfSavedPolicies.Add(legacyUserPolicy.Id, legacyUserPolicy);
                            }
                            PersistGroupPolicyValues(listOfSavedPolicies, machinePath);
                            Log.BrokerAgent.TraceInformation("Done Writing");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For CBP 1.0 protocol only: 
        /// Decompress a GZipped binary stream and returns a byte array 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static byte[] DecompressPolicyBlob(byte[] data)
        {
            using (var inputStream = new MemoryStream(data))
            {
                using (var outputStream = new MemoryStream())
                {
                    using (var gzip = new GZipStream(inputStream, CompressionMode.Decompress))
                    {
                        int totalRead;
                        do
                        {
                            // The buffer is 1024 bytes. Output grows in chunks of at most that
                            // size until Read returns 0 at the end of the gzip stream.
                            byte[] buffer = new byte[DecompressBufferSize];
                            while ((totalRead = gzip.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                outputStream.Write(buffer, 0, totalRead);
                            }
                        }
                        while (totalRead != 0);
                    }
                    // ToArray is called after the GZipStream is disposed but while the
                    // MemoryStream is still open.
                    return outputStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Recursively process the policy XML blobs on the agent into a hierarchal key structure
        /// </summary>
        /// <param name="key"></param>
        /// <param name="el"></param>
        private void ProcessFilterNode(IRegistryKey key, XmlElement el)
        {
            // No need to write empty tags and applicable except in one place
            if (el.FirstChild == null)
            {
                return;
            }

            // A leaf element, whose first child is text, becomes a single string value named after
            // the element, with InnerXml as the value. Any markup in it is kept escaped.
            if (el.FirstChild.NodeType != XmlNodeType.Element)
            {
                AddPolicyFilterValues(key, el.Name, el.InnerXml);
                return;
            }

            // DesktopTags children are written as one multi-string value, one entry per child's
            // text.
            if (el.Name == "DesktopTags")
            {
                string[] groupDescTagsArray = new string[el.ChildNodes.Count];

                int currentIndex = 0;
                foreach (XmlNode node in el.ChildNodes)
                {
                    groupDescTagsArray[currentIndex++] = node.InnerText;
                }
                if (groupDescTagsArray.Length > 0)
                {
                    AddPolicyFilterValues(key, el.Name, groupDescTagsArray);
                }
            }
            else if (el.Name == "SessionContext")
            {
                // This subkey is never disposed. The handle stays open until collected.
                var subkey = key.CreateSubkey(el.Name, true);

                // The "*" defaults stand for any farm and any tag. They are written only when an
                // app product entry is present but no farm or matching tags were found.
                var currentFarmName = "*";
                var currentFarmTags = new[] { "*" };

                var foundAppStudio = false;
                var foundMsamFarm = false;
                var foundMsamTag = false;

                // The first pass finds the product marker and the farm name. It must finish before
                // the second pass, which compares each filter name against currentFarmName.
                foreach (XmlElement node in el.ChildNodes)
                {
                    // Uses FirstChild without a null check. A product node with no child would
                    // throw here, and the caller catches that and reports false.
                    if (node.GetAttribute("name").Equals(AgProductTag) && AgProductName.Equals(node.FirstChild.InnerText, StringComparison.OrdinalIgnoreCase))
                    {
                        foundAppStudio = true;
                        AddPolicyFilterValues(key, "AGinUse", 1);
                    }

                    if (AgFarmNameTag == node.GetAttribute("name") && node.FirstChild != null)
                    {
                        foundMsamFarm = true;
                        currentFarmName = node.FirstChild.InnerText;
                        AddPolicyFilterValues(key, "AGFarm", currentFarmName);
                    }
                }

                // Each child becomes a multi-string under SessionContext. A child whose name
                // matches the farm, ignoring case, or is the condition tag also supplies AGTags on
                // the parent key. The last match wins.
                foreach (XmlElement node in el.ChildNodes)
                {
                    string[] farmTags = new string[node.ChildNodes.Count];

                    int currentIndex = 0;
                    foreach (XmlNode farmNode in node.ChildNodes)
                    {
                        farmTags[currentIndex++] = farmNode.InnerText;
                    }

                    var filterName = node.GetAttribute("name");
                    if (farmTags.Length > 0)
                    {
                        AddPolicyFilterValues(subkey, filterName, farmTags);

                        // Is this the Farm on which app studio introspections will be reported
                        if (string.Equals(currentFarmName, filterName, StringComparison.OrdinalIgnoreCase)
                            || AgConditionTag.Equals(filterName))
                        {
                            foundMsamTag = true;
                            AddPolicyFilterValues(key, "AGTags", farmTags);
                        }
                    }
                }

                if (foundAppStudio)
                {
                    if (!foundMsamFarm)
                    {
                        AddPolicyFilterValues(key, "AGFarm", currentFarmName);
                    }
                    // AGTags are specified on session launch. Using only defaults if the session is for individual farm
                    if (!foundMsamTag)
                    {
                        AddPolicyFilterValues(key, "AGTags", currentFarmTags);
                    }
                }
            }
            else
            {
                // Preventing PolicyInputValues from double nesting is required for usability.
                if (!string.Equals(el.Name, PolicyInputValuesTag, StringComparison.OrdinalIgnoreCase))
                {
                    using (var subKey = key.CreateSubkey(el.Name, true))
                    {
                        ProcessSubFolderNode(subKey, el);
                    }
                }
                else
                {
                    ProcessSubFolderNode(key, el);
                }
            }
        }

        /// <summary>
        /// Recursion depth follows the XML nesting depth. Each nested element opens one registry
        /// subkey.
        /// </summary>
        private void ProcessSubFolderNode(IRegistryKey subKey, XmlElement el)
        {
            foreach (XmlNode node in el.ChildNodes)
            {
                // The cast assumes every child is an element. Mixed text or comment children would
                // throw and abort the whole evidence write.
                ProcessFilterNode(subKey, (XmlElement)node);
            }
        }
    }
}
