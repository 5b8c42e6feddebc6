/*
 * Builds an in-memory controller list from the host names passed to Initialize instead of reading
 * one from a directory. Initialize can expand each name through DNS, and then CreateControllerInfo
 * turns each resulting name into an ADControllerInfo with one registrar endpoint built from the
 * name and port. FindControllers returns the stored list, which stays null until Initialize
 * produces at least one name. The members that would change or read directory objects (adding,
 * removing and updating controllers, disabling SCPs, and CurrentMachineDN) log an error and throw
 * ADSupportException with InvalidOperation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    public class VdaRegistryBasedFarm : IAgentADFarm
    {
        #region Private Members

        private const string DefaultRegistrarAddressFormat = @"http://{0}:{1}/Obrotro/FenvavelController/IRegistrar";
        private const string DefaultRegistrarBinding = @"WsHttpBindingIRegistrarEndpoint";
        private const string DefaultRegistrarContract = "Obrotro.Fenvavel.Protocol.Controller.IRegistrar";

        #endregion

        #region Construction and Destruction

        internal VdaRegistryBasedFarm()
        {
            m_ControllerSidLock = new Object();
        }

        ~VdaRegistryBasedFarm()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose managed resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // No resources are held, so neither path releases anything.
            if (disposing)
            {
            }
        }

        #endregion

        public void AddControllerToFarm(string controllerDn)
        {
            Log.BrokerAgent.TraceError("VDARegistryBasedFarm - AddControllerToFarm not implemented");
            // Always throws; the controller set can change only through Initialize.
            throw new ADSupportException(ADSupportError.InvalidOperation,
                new NotImplementedException("Cannot add controllers to a registry-based farm"));
        }

        public void RemoveControllerFromFarm(string controllerDn)
        {
            Log.BrokerAgent.TraceError("VDARegistryBasedFarm - RemoveControllerFromFarm not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation,
                new NotImplementedException("Cannot remove controllers from a registry-based farm"));
        }

        public void UpdateControllerScp(string controllerDn, IList<RegistrarEndpointInfo> wcfEndpoints)
        {
            Log.BrokerAgent.TraceError("VDARegistryBasedFarm - UpdateControllerScp not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation,
                new NotImplementedException("Cannot update controller SCP in a registry-based farm"));
        }


        public void DisableStaleScpsForCurrentController()
        {
            Log.BrokerAgent.TraceError("VDARegistryBasedFarm - DisableStaleScpsForCurrentController not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation,
                new NotImplementedException("Cannot disable controllers SCP's in a registry-based farm"));
        }

        public string CurrentMachineDN
        {
            get
            {
                Log.BrokerAgent.TraceError("VDARegistryBasedFarm - CurrentMachineDN not implemented");
                throw new ADSupportException(ADSupportError.InvalidOperation,
                    new NotImplementedException("Cannot retrieve controllers CN in a registry-based farm"));
            }
        }

        /// <summary>
        /// Returns the stored list object itself, or null if Initialize has not yet produced any
        /// controllers.
        /// </summary>
        public IList<IAgentADControllerInfo> FindControllers()
        {
            Log.BrokerAgent.TraceEntry("VDARegistryBasedFarm - FindControllers");

            Log.BrokerAgent.TraceExit("VDARegistryBasedFarm - FindControllers");
            return m_ControllerInfoList;
        }

        /// <summary>
        /// Always null for this farm.
        /// </summary>
        public SecurityIdentifier ControllersGroupSid => null;

        public void Initialize(ReadOnlyCollection<string> ddcs, int port, ReadOnlyCollection<string> sids,
            string endpointPattern, bool supportMultipleForestEnvironment, bool useCnameLookup,
            bool cnameSuppressOrgFqdnLookup)
        {
            Log.BrokerAgent.TraceEntry("VDARegistryBasedFarm.Initialize");

            List<SecurityIdentifier> securityIdentifierList = null;

            // With null ddcs nothing is rebuilt, and any previous controller list is kept.
            if (ddcs != null)
            {
                foreach (string ddc in ddcs)
                {
                    Log.BrokerAgent.TraceInformation(String.Format(CultureInfo.InvariantCulture, "\t{0}", ddc));
                }

                List<string> dnList = new List<string>();

                // When SIDs are supplied, the names are used as given without any DNS lookup; the
                // SIDs themselves are only logged.
                if (sids != null)
                {
                    // Special case: we've been explicitly given a list of SIDs (by the command-line install); assume they're correct & skip the lookup
                    Log.BrokerAgent.TraceInformation(
                        "VDARegistryBasedFarm.Initialize - Found hard-coded list of SIDs: {0}", sids);

                    dnList.AddRange(ddcs);
                }
                else
                {
                    foreach (string ddc in ddcs)
                    {
                        try
                        {
                            // With useCnameLookup false the try block does nothing, and the
                            // finally block adds the name.
                            if (useCnameLookup)
                            {
                                IPHostEntry entry = Dns.GetHostEntry(ddc);
                                Log.BrokerAgent.TraceInformation(
                                    "VDARegistryBasedFarm.Initialize - Using CNAME Lookup: ddc {0} got dns {1}", ddc,
                                    entry.HostName);
                                // The canonical name and every alias are all added without
                                // checking for duplicates; only the original name is checked
                                // below. For example, "ddc1" resolving to "ddc1.corp" with alias
                                // "x" gives ["ddc1.corp", "x", "ddc1"].
                                dnList.Add(entry.HostName);
                                dnList.AddRange(entry.Aliases);
                                foreach (string dns in entry.Aliases)
                                {
                                    Log.BrokerAgent.TraceInformation(
                                        "VDARegistryBasedFarm.Initialize - ddc {0} got dns alias {1}", ddc, dns);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The finally block still runs after a failure, so whether the
                            // original name is kept depends only on the flags there.
                            Log.BrokerAgent.TraceError(
                                "VDARegistryBasedFarm.Initialize - Failed to find '{0}' in DNS; discarding from list. Exception: {1}",
                                ddc, ex);
                        }
                        finally
                        {
                            // The non-short-circuit & gives the same result as && here. The
                            // original name is dropped only when both flags are set, so the list
                            // holds only the DNS results, and a failed lookup then adds nothing
                            // for that name.
                            if (useCnameLookup & cnameSuppressOrgFqdnLookup)
                            {
                                Log.BrokerAgent.TraceInformation(
                                    "VDARegistryBasedFarm.Initialize - CNameSuppressOrgFqdnLookup is set");
                            }
                            else
                            {
                                // Otherwise the name is added unless DNS already returned it, for
                                // example as the host name.
                                if (!dnList.Contains(ddc))
                                    dnList.Add(ddc);
                            }
                        }
                    }
                }

                // Translate DNS entries into controllers
                CreateControllerInfo(dnList, securityIdentifierList, port);
            }

            Log.BrokerAgent.TraceExit("VDARegistryBasedFarm.Initialize");
        }

        /// <summary>
        /// Each name yields one controller whose DNS name and display name are both that name.
        /// </summary>
        private void CreateControllerInfo(IList<string> controllers, List<SecurityIdentifier> hardcodedSIDs, int port)
        {
            List<IAgentADControllerInfo> controllerList = new List<IAgentADControllerInfo>();

            Log.BrokerAgent.TraceInformation("Creating controller info for {0} controllers", controllers.Count);

            foreach (string controller in controllers)
            {
                ADControllerInfo controllerInfo = new ADControllerInfo();
                controllerInfo.ControllerDN = "Fake DN";
                controllerInfo.ControllerDns = controller;
                controllerInfo.ControllerName = controller;

                RegistrarEndpointInfo registrarInfo = new RegistrarEndpointInfo
                {
                    Address = String.Format(CultureInfo.InvariantCulture, DefaultRegistrarAddressFormat,
                        controllerInfo.ControllerDns, port),
                    Binding = DefaultRegistrarBinding,
                    Contract = DefaultRegistrarContract
                };
                // Appends the single endpoint built for this controller.
                controllerInfo.ControllerRegistrarInfo.Add(registrarInfo);

                controllerList.Add(controllerInfo);

                Log.BrokerAgent.TraceInformation("Adding controller to list: {0}, {1}, {2}",
                    controllerInfo.ControllerDns, controllerInfo.ControllerName,
                    controllerInfo.ControllerRegistrarInfo[0].Address);
            }

            // An empty name list leaves the previous list in place instead of clearing it.
            if (controllerList.Count > 0)
            {
                m_ControllerInfoList = controllerList;
            }
        }

        #region Private Members

        private readonly Object m_ControllerSidLock;

        /// <summary>
        /// Null until a non-empty CreateControllerInfo run; after that it is replaced as a whole
        /// and never changed in place.
        /// </summary>
        private List<IAgentADControllerInfo> m_ControllerInfoList;

        #endregion
    }
}
