/*
 * Bridges the legacy CBP configuration call to a configuration manager.
 * ProcessIConfigurationMessage parses a legacy SetRequest from the message bytes, and the
 * Convert2CBP helpers turn each legacy protobuf type into its Protocol.Cbp counterpart. Set passes
 * the result to a manager built from ManagerType, and the reply status is turned back into a
 * legacy SetResultMsg and written to the socket. ManagerType is the only shared state and must be
 * assigned before any message is processed, because every read of Manager builds a new instance
 * from it. The converters are static and nest: the set-request converter calls the worker-settings
 * and protocol-settings converters, which call the policy, scope and key converters.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// Proxy class for the IConfiguration interface over CBP
    /// </summary>
    public class ProxyConfiguration
    {

        /// <summary>
        /// Must be set before Manager is read, since it is the type handed to
        /// Activator.CreateInstance; if the created object does not implement
        /// Protocol.Worker.IConfiguration, the as cast makes Manager null.
        /// </summary>
        public static Type ManagerType { get; set; }

        /// <summary>
        /// Provide an interface to DesktopManager
        /// </summary>
        public static Protocol .Worker .IConfiguration Manager
        {
            get
            {
                // A new manager object is created on every read, so no state is kept between calls
                // made through this property.
                return Activator.CreateInstance(ManagerType) as Protocol.Worker.IConfiguration;
            }
        }

        /// <summary>
        /// Convert CBPTypes.PolicyScope to Protocol.Cbp.PolicyScope
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        private static Protocol.Cbp.PolicyScope Convert2CBPPolicyScope(Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyScope scope)
        {
            // Both is the fallback, so any legacy scope value not listed below, such as an
            // unrecognised number read from the wire, maps to Both.
            var ret = Protocol.Cbp.PolicyScope.Both;
            switch (scope)
            {
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyScope.Both:
                    ret = Protocol.Cbp.PolicyScope.Both;
                    break;
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyScope.Computer:
                    ret = Protocol.Cbp.PolicyScope.Computer;
                    break;
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyScope.User:
                    ret = Protocol.Cbp.PolicyScope.User;
                    break;
            }
            return ret;
        }
        
        /// <summary>
        /// Convert CBPTypes.PolicyDefinition to Protocol.Cbp.PolicyDefinition
        /// </summary>
        /// <param name="policyDefinition"></param>
        /// <returns></returns>
        private static Protocol.Cbp.PolicyDefinition Convert2CBPPolicyDefinition(Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyDefinition policyDefinition)
        {
            // A null definition becomes a null entry rather than being skipped, so the list
            // converter keeps one output item per input item; the Id goes through Convert2CBPGuid
            // and PolicyData is copied into a plain byte array.
            return policyDefinition == null ? null : new Protocol.Cbp.PolicyDefinition()
            {
                Id = ProtobufCommon.Convert2CBPGuid(policyDefinition.Id),
                Name = policyDefinition.Name,
                Priority = policyDefinition.Priority,
                Scope = Convert2CBPPolicyScope(policyDefinition.Scope),
                PolicyData = policyDefinition.PolicyData.ToByteArray()
            };
        }

        /// <summary>
        /// Convert CBPTypes.PolicyDefinition to Protocol.Cbp.PolicyDefinition
        /// </summary>
        /// <param name="policyDefinitions"></param>
        /// <returns></returns>
        public static IList<Protocol.Cbp.PolicyDefinition> Convert2CBPListOfPolicyDefinition(IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.PolicyDefinition> policyDefinitions)
        {
            // Null input gives an empty list, never null. Convert2CBPListOfProtocolSettings
            // behaves differently and returns null for null or empty input.
            var ret = new List<Protocol.Cbp.PolicyDefinition>();
            if (policyDefinitions == null)
            {
                return ret;
            }
            // Order and count are kept, and a null element yields a null entry.
            foreach (var policyDef in policyDefinitions)
            {
                ret.Add(Convert2CBPPolicyDefinition(policyDef));
            }
            return ret;
        }

        /// <summary>
        /// Returns null when there are no keys to carry: either the whole message is absent or
        /// PublicKeys equals ProtobufCommon.STRING_NULL. That constant therefore never reaches the
        /// CBP side as a key string.
        /// </summary>
        private static Protocol.Cbp.RoTPublicKeys Convert2CBPRoTPublicKeys(Obrotro.Fenvavel.LegacyCbp.CBPTypes.RoTPublicKeys workerRoTPublicKeys)
        {
            if (workerRoTPublicKeys == null || workerRoTPublicKeys.PublicKeys.Equals(ProtobufCommon .STRING_NULL))
            {
                return null;
            }

            return new Protocol.Cbp.RoTPublicKeys()
            {
                PublicKeys = ProtobufCommon.Convert2CBPString(workerRoTPublicKeys.PublicKeys),
                SignKeyDelaySecs = workerRoTPublicKeys.SignKeyDelaySecs
            };
        }

        /// <summary>
        /// Convert CBPTypes.WorkerSettings to Protocol.Cbp.WorkerSettings
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static Protocol .Cbp .WorkerSettings Convert2CBPWorkerSettings(Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerSettings worker)
        {
            // Most fields are copied one for one. The guid, tag, version, policy, controller-group
            // and RoTPublicKeys fields go through helper converters, and PolicyRules becomes a
            // byte array. A null settings object gives null, which Convert2CBPSetRequest puts
            // straight into the request.
            return worker == null ? null : new Protocol.Cbp.WorkerSettings()
            {
                ProductEdition = worker.ProductEdition,
                ProductLicenseName = worker.ProductLicenseName,
                LicensingModel = worker.LicensingModel,
                LicenseBurnInDate = worker.LicenseBurnInDate,
                HasValidLicense = worker.HasValidLicense,
                LicenseServerName = worker.LicenseServerName,
                LicenseServerPort = worker.LicenseServerPort,
                PolicyRules = worker.PolicyRules.ToByteArray(),
                CurrentPolicyRuleVersion = worker.CurrentPolicyRuleVersion,
                DesktopTypeUuid = ProtobufCommon.Convert2CBPGuid(worker.DesktopTypeUuid),
                DesktopKind = worker.DesktopKind,
                DesktopTags = ProtobufCommon.Convert2CBPArrayOfGuid(worker.DesktopTags),
                DesktopGroupName = worker.DesktopGroupName,
                DesktopGroupId = worker.DesktopGroupId,
                FarmName = worker.FarmName,
                FarmId = worker.FarmId,
                BrokerVersion = ProtobufCommon.Convert2CBPVersion(worker.BrokerVersion),
                DesktopCatalogName = worker.DesktopCatalogName,
                DesktopCatalogId = worker.DesktopCatalogId,
                Policies = Convert2CBPListOfPolicyDefinition(worker.Policies),
                HypervisorConnectionName = worker.HypervisorConnectionName,
                HypervisorConnectionId = worker.HypervisorConnectionId,
                AssignmentType = worker.AssignmentType,
                Controllers = worker.Controllers,
                ControllerSids = worker.ControllerSids,
                ImageOutOfDate = worker.ImageOutOfDate,
                ControllerGroups = ProtobufCommon.Convert2CBPListOfListOfString(worker.ControllerGroups),
                DefinedFeatures = worker.DefinedFeatures,
                EnabledFeatures = worker.EnabledFeatures,
                LogonType = worker.LogonType,
                RoTPublicKeys = Convert2CBPRoTPublicKeys(worker.RoTPublicKeys),
                HasConnector = worker.HasConnector
            };
        }
        
        /// <summary>
        /// Convert CBPTypes.XmlElement to Xml.XmlElement
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        private static System.Xml.XmlElement Convert2CBPProtocolSettingsSetting(Obrotro.Fenvavel.LegacyCbp.CBPTypes.XmlElement setting)
        {
            StringBuilder output = new StringBuilder();
            XmlWriter serializer = XmlWriter.Create(output);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(output.ToString());
            return doc.DocumentElement;
        }

        /// <summary>
        /// Convert CBPTypes.ProtocolSettings to Protocol.Cbp.ProtocolSettings
        /// </summary>
        /// <param name="protocolSetting"></param>
        /// <returns></returns>
        private static Protocol.Cbp.ProtocolSettings Convert2CBPProtocolSettings(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings protocolSetting)
        {
            // The protocol name is passed through Convert2CBPString, and a null input yields a
            // null entry in the list.
            return protocolSetting == null ? null : new Protocol.Cbp.ProtocolSettings()
            {
                ProtocolName = ProtobufCommon.Convert2CBPString(protocolSetting.ProtocolName),
                Settings = null
            };
        }

        /// <summary>
        /// Convert a list of CBPTypes.ProtocolSettings to a list of Protocol.Cbp.ProtocolSettings
        /// </summary>
        /// <param name="protocolSettings"></param>
        /// <returns></returns>
        public static IList<Protocol.Cbp.ProtocolSettings> Convert2CBPListOfProtocolSettings(IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings> protocolSettings)
        {
            var ret = new List<Protocol.Cbp.ProtocolSettings>();
            // Null or empty input yields null, not an empty list, so SetRequest.ProtocolSettings
            // is null when the legacy request had none. For example, a list of 2 items gives a
            // list of 2 converted items in the same order.
            if (protocolSettings == null || protocolSettings.Count == 0)
            {
                return null;
            }
            foreach (var protocolSetting in protocolSettings)
            {
                ret.Add(Convert2CBPProtocolSettings(protocolSetting));
            }
            return ret;
        }

        /// <summary>
        /// Convert CBPTypes.SetRequest to Protocol.Cbp.SetRequest
        /// </summary>
        /// <param name="setRequest"></param>
        /// <returns></returns>
        public static Protocol.Cbp.SetRequest Convert2CBPSetRequest(Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetRequest setRequest)
        {
            // setRequest must not be null, because its members are read directly. SiteInformation
            // is always created, even when the legacy request has none; in that case the ?.
            // operators pass null for each of its three strings to Convert2CBPString.
            return new Protocol.Cbp.SetRequest()
            {
                WorkerSettings = Convert2CBPWorkerSettings(setRequest.WorkerSettings),
                ProtocolSettings = Convert2CBPListOfProtocolSettings(setRequest.ProtocolSettings),
                ControllerCapabilities = setRequest.ControllerCapabilities,
                SiteInformation = new Protocol.Cbp.SiteInformation()
                {
                    CustomerId = ProtobufCommon.Convert2CBPString(setRequest.SiteInformation?.CustomerId),
                    SiteAddress = ProtobufCommon.Convert2CBPString(setRequest.SiteInformation?.SiteAddress),
                    VirtualSiteId = ProtobufCommon.Convert2CBPString(setRequest.SiteInformation?.VirtualSiteId)
                }
            };
        }

        /// <summary>
        /// Convert Protocol.Cbp.SetResult to CBPTypes.SetResultMsg
        /// </summary>
        /// <param name="reply"></param>
        /// <returns></returns>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResultMsg Convert2ProtobufSetResult(Protocol.Cbp.SetResult reply)
        {
            // Default is the fallback for any reply value not matched below, so an unrecognised
            // status is never reported as SuccessSetResult.
            var ret = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default;
            switch (reply)
            {
                case Protocol.Cbp.SetResult.Success:
                    ret = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.SuccessSetResult;
                    break;
                case Protocol.Cbp.SetResult.Rejected:
                    ret = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Rejected;
                    break;
                case Protocol.Cbp.SetResult.DeniedByLocalPolicy:
                    ret = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.DeniedByLocalPolicy;
                    break;
                case Protocol.Cbp.SetResult.InvalidFormat:
                    ret = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.InvalidFormat;
                    break;
            }
            return new Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResultMsg()
            {
                Result = ret
            };
        }

        /// <summary>
        /// Calls set method of the IConfigration Manager implementation.
        /// </summary>
        
        public static Protocol.Cbp.SetResult Set( Protocol.Cbp.SetRequest request)
        {
            // Reading Manager creates a new manager instance here, so each Set goes to a fresh
            // object.
            var reply = Manager.Set(request);
            return reply;
        }

        /// <summary>
        /// Handles one incoming configuration message and writes any reply to the given socket.
        /// Only WorkerMethod.Set is handled; for any other method retVal stays null and nothing is
        /// sent back.
        /// </summary>
        public static void ProcessIConfigurationMessage(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ToWorkerMessage message, Socket socket)
        {
            Log.CBP. TraceEntry("ProcessIConfigurationMessage");
            byte[] retVal = null;
            switch (message.Method)
            {
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.Set:
                    // Parsing, conversion and the manager call are not inside a try, so a
                    // malformed payload or an exception from the manager propagates to the caller
                    // and TraceExit is not logged.
                    var setRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetRequest.Parser.ParseFrom(message.Data);
                    var cbpSetRequest = Convert2CBPSetRequest(setRequest);
                    var cbpReply = Set(cbpSetRequest);
                    // The manager returns a Protocol.Cbp status, which must be translated to the
                    // legacy enum before serialising, because the reply bytes are read back as a
                    // legacy SetResultMsg.
                    var pbSetReply = Convert2ProtobufSetResult(cbpReply);
                    retVal = pbSetReply.ToByteArray();
                    break;
            }
            if (retVal != null)
            {
                Log.CBP.TraceInformation("ProcessIConfigurationMessage: Sending {0} bytes to CBP Proxy.", retVal.Length);
                // The reply is written to the socket passed in by the caller.
                UDS.SendAll(socket, retVal);
            }
            Log.CBP.TraceExit("ProcessIConfigurationMessage");
        }
    }
}
