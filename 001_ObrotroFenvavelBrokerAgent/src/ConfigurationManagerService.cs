/*
 * Handles the broker's configuration Set call. Initialize must run first, because every method
 * reads the information manager from one static field. SetInternal accepts a request only when its
 * worker settings carry a broker version. ProcessWorkerSettings then stores the settings, updates
 * VDA state and feature info, and, unless the VDA runs as a simulated secondary, applies policies
 * and persists controller lists; after that the site information and stack features are set. Any
 * exception there turns the result into Rejected. A request without a broker version is rejected
 * and triggers re-registration with any controller. The result is then written to the CBP log when
 * enabled and reported in a CDE set event.
 */
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Worker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Receives and processes Set call from Broker  
    /// </summary>
    public class ConfigurationManagerService : IConfiguration
    {
        #region Public Methods

        /// <summary>
        /// API to pass the information manager
        /// </summary>
        public static void Initialize(IInformationManager informationManager)
        {
            // The field is static, so all instances and the static SetInternal share the manager
            // set here. Until this runs, the field is null.
            m_InformationManager = informationManager;
        }

        /// <summary>
        /// Instance entry point for IConfiguration; all the work is done in the static SetInternal.
        /// </summary>
        public SetResult Set(SetRequest request)
        {
            return SetInternal(request);
        }

        /// <summary>
        /// Accepts Config Set/Update parameters from broker
        /// </summary>
        /// <param name="request">object contains broker information</param>
        public static SetResult SetInternal(SetRequest request)
        {
            Log.BrokerAgent.TraceInformation("=========>>>>> CONFIGURATION SET ConfigurationManagerService.Set enter");

            // The result starts at the SetResult zero value and changes only to Rejected on the
            // failure paths, so a successful call returns that zero value.
            SetResult result = default(SetResult);

            try
            {
                // WorkerSettings is dereferenced here, outside the inner catch blocks, so it must
                // be non-null. An exception from this line runs only the finally block before it
                // reaches the caller.
                if (request.WorkerSettings.BrokerVersion != null)
                {
                    try
                    {
                        // Process broker request
                        ProcessWorkerSettings(request.WorkerSettings, request.ControllerCapabilities);
                        // The site information is stored only after ProcessWorkerSettings returns,
                        // so if that call throws, the previous site information stays in place.
                        m_InformationManager.BrokerSiteInformation = request.SiteInformation;

                        string tracePolicyDefinition;
                        // Policies and tags are joined with commas for the trace only. Empty or
                        // missing lists are shown as placeholder text.
                        if (request.WorkerSettings != null && request.WorkerSettings.Policies != null && request.WorkerSettings.Policies.Count > 0)
                        {
                            tracePolicyDefinition = string.Join(",", request.WorkerSettings.Policies);
                        }
                        else
                        {
                            tracePolicyDefinition = "NULL_WORKERSETTINGS OR NULL_POLICIES";
                        }
                        string traceTagId;
                        if (request.WorkerSettings != null && request.WorkerSettings.DesktopTags != null && request.WorkerSettings.DesktopTags.Count() > 0)
                        {
                            traceTagId = string.Join(",", request.WorkerSettings.DesktopTags);
                        }
                        else
                        {
                            traceTagId = "NULL_WORKERSETTINGS OR NULL_DESKTOPTAGS";
                        }

                        // for personal, set the FIPsStackFeatures flag to any post for newer DDC, set it for usesspi only on set call
                        if (m_InformationManager.LogonType == LogonType.Personal)
                        {
                            // Personal logons pass a fixed 1 as the second argument. Other logon
                            // types pass the last negotiated credential security algorithm,
                            // converted to uint.
                            m_InformationManager.StackManager.SetStackFeatures(0, 1);
                        }
                        else
                        {
                            m_InformationManager.StackManager.SetStackFeatures(0, (uint)m_InformationManager.LastNegotiatedCredentialSecurityAlgorithm);
                        }

                        // This line is reached only when every step above succeeded. The settings
                        // hash is the GetHashCode result of the WorkerSettings object.
                        AoTracing.AoTraceInfo("CONFIGURATION SET Configuration Set Success: VDA machine SID: {0}, Broker IP addresses: {1}, List of blob GUIDs: {2}, List of tag IDs: {3}, Licensing data: [product:{4}, edition:{5}, model:{6}], Settings hash value: {7}",
                            (m_InformationManager != null && m_InformationManager.ComputerSID != null) ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                            (m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null) ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                            tracePolicyDefinition,
                            traceTagId,
                            request.WorkerSettings.ProductLicenseName != null ? request.WorkerSettings.ProductLicenseName : "NULL_PRODUCT",
                            request.WorkerSettings.ProductEdition != null ? request.WorkerSettings.ProductEdition : "NULL_PRODUCTEDITION",
                            request.WorkerSettings.LicensingModel != null ? request.WorkerSettings.LicensingModel : "NULL_LICENSINGMODEL",
                            request.WorkerSettings.GetHashCode());
                    }
                    catch (MxPolicyManagerException exp)
                    {
                        // C# requires MxPolicyManagerException to be caught before the general
                        // Exception clause. Both paths reject the request and trace the exception
                        // type.
                        Log.BrokerAgent.TraceError("ConfigurationManagerService.Set Exception:{0}", exp);
                        result = SetResult.Rejected;

                        AoTracing.AoTraceError("CONFIGURATION SET Config Set Fail: VDA machine SID: {0}, Broker IP addresses: {1}, Error code: {2}",
                            (m_InformationManager != null && m_InformationManager.ComputerSID != null) ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                            (m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null) ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                            exp.GetType());
                    }
                    catch (Exception exp)
                    {
                        Log.BrokerAgent.TraceError("ConfigurationManagerService.Set Exception:{0}", exp.ToString());
                        result = SetResult.Rejected;

                        AoTracing.AoTraceError("CONFIGURATION SET Config Set Fail: VDA machine SID: {0}, Broker IP addresses: {1}, Error code: {2}",
                            (m_InformationManager != null && m_InformationManager.ComputerSID != null) ? m_InformationManager.ComputerSID: "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID", 
                            (m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null) ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                            exp.GetType());
                    }
                }
                else
                {
                    // A request without a broker version is treated as coming from a pre-5.0
                    // broker, and the Set is rejected.
                    Log.BrokerAgent.TraceError("ConfigurationManagerService.Set - ERROR: Pre-XD5 Broker, failed the Set call");
                    // This is pre-5.0 Broker - fall back to any XD4 broker
                    result = SetResult.Rejected;

                    AoTracing.AoTraceError("CONFIGURATION SET Config Set Fail: VDA machine SID: {0}, Broker IP addresses: {1}, Error code: {2}",
                            (m_InformationManager != null && m_InformationManager.ComputerSID != null) ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                            (m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null) ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                            result.ToString());
                    // ReRegisterWithAnyDdc is called with a reason text, true and 0. It is skipped
                    // when Initialize never supplied a manager.
                    if (m_InformationManager != null)
                        m_InformationManager.RegistrationManager.ReRegisterWithAnyDdc("Pre-XD5 DDC", true, 0);
                }
            }
            finally
            {
                // The finally block also runs when an exception escapes from the broker-version
                // check, and the logged result is then still the initial zero value.
                if (CbpLogging.IsEnabled)
                {
                    CbpLogging.LogCbpSet(TracePrefix.AgentTracePrefix, m_InformationManager.ComputerSID, result.ToString());
                }
            }

            // Send CDE "set" event
            CdeEvents.BrokerAgentEvents.BrokerAgentSet(
                request.WorkerSettings.Controllers == null ? string.Empty : string.Join(",", request.WorkerSettings.Controllers),
                request.WorkerSettings.ControllerSids == null ? string.Empty : string.Join(",", request.WorkerSettings.ControllerSids),
                request.WorkerSettings.DesktopCatalogName,
                request.WorkerSettings.DesktopGroupName,
                result.ToString());

            // Done
            Log.BrokerAgent.TraceInformation("ConfigurationManagerService.Set exit return<{0}>", result);

            // This return is reached only when no exception escaped. The CDE set event just raised
            // carries the same result text, with empty strings for missing controller lists.
            return result;
        }

        /// <summary>
        /// Processes the worker settings
        /// </summary>
        private static void ProcessWorkerSettings(WorkerSettings workerSettings, IEnumerable<string> controllerCapabilities)
        {
            // A null settings object makes this method do nothing. Otherwise the settings are
            // saved before any processing, so they stay stored even if a later step throws.
            if (workerSettings != null)
            {
                // The empty-array default means the VDA state and policy calls always receive a
                // non-null tag list.
                string[] vdaTags = new string[0];

                if (workerSettings.DesktopTags != null)
                {
                    vdaTags = workerSettings.DesktopTags.Select(tag => tag.ToString()).ToArray();
                }
        
                // Save this information - update the info-container
                m_InformationManager.BrokerWorkerSettings = workerSettings;

                VdaState.AssignVdaStateInfo(workerSettings, vdaTags, m_InformationManager.HighAvailabilityActive);
                TraceAgentInfo.SetFeatureInfo(workerSettings.DefinedFeatures, workerSettings.EnabledFeatures);
                // Process the policy info - only push new policies unless the client desktop is degraded
                if (m_InformationManager.VdaExecutionModeValue != VdaExecutionMode.SimulatedSecondary)
                {
                    // This block is skipped, along with controller-list persistence, in
                    // SimulatedSecondary execution mode. An exception from ProcessMxPolicy
                    // propagates to SetInternal, which returns Rejected, and the controller lists
                    // are then not persisted.
                    m_InformationManager.MxPolicyManager.ProcessMxPolicy(workerSettings.CurrentPolicyRuleVersion,
                                                                         workerSettings.PolicyRules,
                                                                         workerSettings.Policies,
                                                                         m_InformationManager.VdaParentOUGuid,
                                                                         workerSettings.DesktopKind,
                                                                         workerSettings.DesktopTypeUuid,
                                                                         vdaTags,
                                                                         controllerCapabilities);

                    // Persist changes to ListOfDDCs and ListOfSIDs one time
                    if (workerSettings.Controllers != null && workerSettings.ControllerSids != null)
                    {
                        Log.BrokerAgent.TraceInformation("ConfigurationManagerService.ProcessWorkerSettings received ListOfDDCs {0}, ListOfSids {1}", string.Join(",", workerSettings.Controllers), string.Join(",", workerSettings.ControllerSids));
                    }
                    else
                    {
                        Log.BrokerAgent.TraceInformation("ConfigurationManagerService.ProcessWorkerSettings No ListOfDDCs or ListOfSids");
                    }

                    // Controller groups are used when present. Otherwise the flat Controllers list
                    // becomes a single group, so [A, B] becomes [[A, B]]. With neither list, null
                    // is passed.
                    IList<IList<string>> listOfDDCs = workerSettings.ControllerGroups
                        ?? (workerSettings.Controllers == null ? null : new List<IList<string>> { workerSettings.Controllers });

                    // This call is made even when listOfDDCs or the SIDs are null; the trace above
                    // only records whether both lists arrived.
                    m_InformationManager.RegistrationManager.PersistListOfDDCsListOfSids(listOfDDCs, workerSettings.ControllerSids);
                }
            }
        }

        #endregion ------------------------- Public Methods -----------------------------------

        /// <summary>
        /// Static state set by Initialize and read by every method here.
        /// </summary>
        private static IInformationManager m_InformationManager;
    }
}
