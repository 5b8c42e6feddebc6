/*
 * Adapts legacy CBP registrar calls to a protobuf exchange with the broker. Each public instance
 * method converts a Protocol.Cbp request into its CBPTypes protobuf counterpart and adds the
 * endpoint and IP address held since construction. It then wraps the bytes in a worker message
 * tagged with the Iregistrar interface and a method code and sends it through UDS.SendtoBroker.
 * The broker's bytes are parsed into a CBPTypes reply and converted back to the matching
 * Protocol.Cbp or Protocol.Controller type. Converters toward protobuf turn a null input into an
 * empty message or list, while converters toward CBP turn a null message into null. A missing
 * broker message or an unparsable reply gives the caller null instead of an exception.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Convert = System.Convert;
using System.Xml;
using XmlElement = System.Xml.XmlElement;

namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// Implements IRegistrar by forwarding each call to the broker. Its two fields are written only
    /// in the constructor, so every request sent by one instance carries the same endpoint and
    /// address.
    /// </summary>
    public class ProxyRegistrar : IRegistrar
    {
        /// <summary>
        /// Converted on every call and attached to each outgoing request; a null value becomes an
        /// empty CBPTypes.EndpointReference rather than being left out.
        /// </summary>
        private Protocol.Cbp.EndpointReference m_Endpoint = null;
        /// <summary>
        /// Assigned as-is to the IpAddress field of every outgoing request, including Ping.
        /// </summary>
        private string m_IpAddress = null;
        /// <summary>
        /// Neither argument is checked here; a null endpoint only shows up later as an empty
        /// endpoint message in each request.
        /// </summary>
        public ProxyRegistrar(Protocol.Cbp.EndpointReference endpoint, string connectUsingIpThisIpAddress)
        {
            m_Endpoint = endpoint;
            m_IpAddress = connectUsingIpThisIpAddress;
        }
        #region Convert from Protocol.Cbp objects to Protobuf objects
        private static CBPTypes.RegisterReason Convert2ProtobufRegisterReason(Protocol.Cbp.RegisterReason reason)
        {
            // Starts at StartUp so that any reason outside the five listed cases, for example a
            // value cast from an unknown integer, is sent as StartUp instead of failing.
            CBPTypes.RegisterReason pbReason = CBPTypes.RegisterReason.StartUp;
            switch (reason)
            {
                case Protocol.Cbp.RegisterReason.Startup:
                    pbReason = CBPTypes.RegisterReason.StartUp;
                    break;
                case Protocol.Cbp.RegisterReason.BrokerRequested:
                    pbReason = CBPTypes.RegisterReason.BrokerRequested;
                    break;
                case Protocol.Cbp.RegisterReason.DataChanged:
                    pbReason = CBPTypes.RegisterReason.DataChanged;
                    break;
                case Protocol.Cbp.RegisterReason.Failover:
                    pbReason = CBPTypes.RegisterReason.Failover;
                    break;
                case Protocol.Cbp.RegisterReason.Redirected:
                    pbReason = CBPTypes.RegisterReason.Redirected;
                    break;
            }
            return pbReason;
        }
         
        private static CBPTypes.Capability Convert2ProtobufCapability(Protocol.Cbp.Capability capability)
        {
            // Same fallback pattern: any capability other than DesktopDelivery and IcaProtocol is
            // sent as DesktopDelivery.
            CBPTypes.Capability pbCapability = CBPTypes.Capability.DesktopDelivery;
            switch (capability)
            {
                case Protocol.Cbp.Capability.DesktopDelivery:
                    pbCapability = CBPTypes.Capability.DesktopDelivery;
                    break;
                case Protocol.Cbp.Capability.IcaProtocol:
                    pbCapability = CBPTypes.Capability.IcaProtocol;
                    break;
            }
            return pbCapability;
        }

        /// <summary>
        /// Only Name is carried over. A null description becomes an empty message, so the list
        /// converter never adds null to the Capbilities repeated field.
        /// </summary>
        private static CBPTypes.CapabilityDescription Convert2ProtobufCapabilityDescription(Protocol.Cbp.CapabilityDescription capabilityDescription)
        {
            if (capabilityDescription == null)
            {
                return new CBPTypes.CapabilityDescription();
            }
            CBPTypes.CapabilityDescription pbCapabilityDescription = new CBPTypes.CapabilityDescription
            {
                Name = Convert2ProtobufCapability(capabilityDescription.Name)
            };
            return pbCapabilityDescription;
        }

        /// <summary>
        /// Keeps order and count, one output per input element. A null input gives an empty list,
        /// so the AddRange in Convert2ProtobufRegisterRequest always receives a non-null sequence.
        /// </summary>
        private static IList<CBPTypes.CapabilityDescription> Convert2ProtobufListOfCapabilityDescription(IList<Protocol.Cbp.CapabilityDescription> capabilityDescriptions)
        {
            IList<CBPTypes.CapabilityDescription> pbListOfCapabilityDescription = new List<CBPTypes.CapabilityDescription>();
            if (capabilityDescriptions == null)
            {
                return pbListOfCapabilityDescription;
            }
            foreach (Protocol.Cbp.CapabilityDescription capbilityDescription in capabilityDescriptions)
            {
                pbListOfCapabilityDescription.Add(Convert2ProtobufCapabilityDescription(capbilityDescription));
            }

            return pbListOfCapabilityDescription;
        }

        /// <summary>
        /// Extractor, Select the tag node inside ele node and get value 
        /// </summary>
        /// <param name="ele">Which ele you want to select from.</param>
        /// <param name="tag">What tag  you want to select.</param>
        /// <returns>Return value of the first tag definid by tag, or ProtobufCommon.STRING_NULL, if there is not such an element.</returns>
        private static string GetValueFromXmlElement(XmlElement ele, string tag)
        {
            // GetElementsByTagName matches descendants at any depth, not only direct children, and
            // returns them in document order. The first match therefore wins even when it is
            // nested inside another child element.
            XmlNodeList list = ele.GetElementsByTagName(tag);
            if (list == null || list.Count == 0) return ProtobufCommon.STRING_NULL;
            // InnerText joins the text of all descendants, so a tag that holds child elements
            // yields their concatenated text, untrimmed.
            return list.Item(0).InnerText;
        }

        /// <summary>
        /// Builds the worker description by looking up fixed tag names in an XML element; a null
        /// element gives an empty WorkerInformation with no interfaces.
        /// </summary>
        private static CBPTypes.WorkerInformation Convert2ProtobufWorkerInformation(XmlElement workerInformation)
        {
            if (workerInformation == null)
            {
                return new CBPTypes.WorkerInformation();
            }
            // All properties are strings found by tag, except CurrentSettingsVersion, which goes
            // through Convert.ToInt32. Text that is not a valid Int32 throws FormatException or
            // OverflowException, and that exception propagates out of Register or Probe.
            CBPTypes.WorkerInformation pbWorkerInformation = new CBPTypes.WorkerInformation()
            {
                FENVAVELAgentVersion = GetValueFromXmlElement(workerInformation, "FENVAVELAgentVersion"),
                OsType = GetValueFromXmlElement(workerInformation, "OsType"),
                Version = GetValueFromXmlElement(workerInformation, "Version"),
                IsClientOS = GetValueFromXmlElement(workerInformation, "IsClientOS"),
                WorkerSid = GetValueFromXmlElement(workerInformation, "WorkerSid"),
                BaseOuGuid = GetValueFromXmlElement(workerInformation, "BaseOuGuid"),
                MachineMetadata = GetValueFromXmlElement(workerInformation, "MachineMetadata"),
                CurrentSettingsVersion = Convert.ToInt32(GetValueFromXmlElement(workerInformation, "CurrentSettingsVersion"))
            };
            // Collects every Interface element anywhere under the worker information, in document
            // order; an element with none gives an empty Interfaces field.
            XmlNodeList list = workerInformation.GetElementsByTagName("Interface");
            if (list != null)
            {
                List<CBPTypes.Interface> interFaceList = new List<CBPTypes.Interface>();
                foreach (XmlNode interfaceNode in list)
                {
                    // Reads by position, not by name. The first three child nodes of each
                    // Interface are taken as IP address, subnet and MAC address in that order,
                    // trimmed. ChildNodes includes text and comment nodes as well as elements. A
                    // node with fewer than three children makes Item return null, and the property
                    // access then throws NullReferenceException.
                    CBPTypes.Interface interFace = new CBPTypes.Interface
                    {
                        IpAddress = interfaceNode.ChildNodes.Item(0).InnerText.Trim(),
                        Subnet = interfaceNode.ChildNodes.Item(1).InnerText.Trim(),
                        MacAddress = interfaceNode.ChildNodes.Item(2).InnerText.Trim()
                    };
                    interFaceList.Add(interFace);
                }
                // Interfaces is a repeated field with no setter, so the collected entries are
                // appended to it in one call.
                pbWorkerInformation.Interfaces.AddRange(interFaceList);
            }
            return pbWorkerInformation;
        }

        /// <summary>
        /// A null service becomes an empty message. Each of the three strings goes through
        /// Convert2ProtobufString, so null strings are handled by ProtobufCommon's rule and are not
        /// assigned directly.
        /// </summary>
        private static CBPTypes.EndpointReference Convert2ProtobufEndpointReference(Protocol.Cbp.EndpointReference service)
        {
            if (service == null)
            {
                return new CBPTypes.EndpointReference();
            }
            CBPTypes.EndpointReference pbEndpointReference = new CBPTypes.EndpointReference
            {
                Address = ProtobufCommon.Convert2ProtobufString(service.Address),
                Binding = ProtobufCommon.Convert2ProtobufString(service.Binding),
                Contract = ProtobufCommon.Convert2ProtobufString(service.Contract)
            };
            return pbEndpointReference;
        }

        /// <summary>
        /// Same contract as the other list converters: order is kept, a null list gives an empty
        /// list, and a null element becomes an empty EndpointReference.
        /// </summary>
        private static IList<CBPTypes.EndpointReference> Convert2ProtobufListOfEndpointReference(IList<Protocol.Cbp.EndpointReference> endpoints)
        {
            IList<CBPTypes.EndpointReference> pbListOfEndpointReference = new List<CBPTypes.EndpointReference>();
            if (endpoints == null)
            {
                return pbListOfEndpointReference;
            }
            foreach (Protocol.Cbp.EndpointReference endpoint in endpoints)
            {
                pbListOfEndpointReference.Add(Convert2ProtobufEndpointReference(endpoint));
            }
            return pbListOfEndpointReference;
        }

        //temporarily public for the ProxyConfiguration interface
        public static CBPTypes.ServiceReference Convert2ProtobufServiceReference(Protocol.Cbp.ServiceReference service)
        {
            // The message is created before the null check, so a null service and a service with
            // no endpoints both produce a ServiceReference whose Endpoints field is empty.
            CBPTypes.ServiceReference pbServiceReference = new CBPTypes.ServiceReference();
            if (service == null)
            {
                return pbServiceReference;
            }
            pbServiceReference.Endpoints.AddRange(Convert2ProtobufListOfEndpointReference(service.Endpoints));
            return pbServiceReference;
        }

        //temporarily public for the ProxyConfiguration interface
        public static IList<CBPTypes.ServiceReference> Convert2ProtobufListOfServiceReference(IList<Protocol.Cbp.ServiceReference> services)
        {
            // A null element in the input list becomes an empty ServiceReference rather than being
            // dropped, so positions stay aligned with the source list.
            IList<CBPTypes.ServiceReference> pbListOfServiceReference = new List<CBPTypes.ServiceReference>();
            if (services == null)
            {
                return pbListOfServiceReference;
            }
            foreach (Protocol.Cbp.ServiceReference service in services)
            {
                pbListOfServiceReference.Add(Convert2ProtobufServiceReference(service));
            }
            return pbListOfServiceReference;
        }
        //temporarily public for the ProxyConfiguration interface
        public static CBPTypes.RegisterRequest Convert2ProtobufRegisterRequest(Protocol.Cbp.RegisterRequest request)
        {
            // A null request still yields an empty RegisterRequest, so Register and Probe go on to
            // send a message that carries only the endpoint and IP address.
            if (request == null)
            {
                return new CBPTypes.RegisterRequest();
            }
            // Scalars are copied directly. Strings, GUIDs, the hygiene bytes and nested messages
            // each go through their own converter, and the query-all-sessions result is converted
            // by ProxyQueryAgent.
            CBPTypes.RegisterRequest pbRequest = new CBPTypes.RegisterRequest
            {
                Id = ProtobufCommon.Convert2ProtobufString(request.Id),
                RegisterReason = Convert2ProtobufRegisterReason(request.Reason),
                CurrentReplica = Convert2ProtobufServiceReference(request.CurrentReplica),
                WorkerInformation = Convert2ProtobufWorkerInformation(request.WorkerInformation),
                CredentialSecurityVersion = request.CredentialSecurityVersion,
                HygienBlob = ProtobufCommon.CopyToProtobufByteString(request.HygieneBlob),
                QueryAllSessionsResults = ProxyQueryAgent.Convert2ProtobufQueryAllSessionsReply(request.QueryAllSessionsResult),
                TransactionId = ProtobufCommon.Convert2ProtobufGuid(request.TransactionId),
            };
            // A null WorkerCapabilities list is skipped. A list holding null still makes AddRange
            // throw. The other repeated fields go through converters that
            // always return a list.
            if (request.WorkerCapabilities != null)
            {
                pbRequest.WorkerCapabilites.AddRange(request.WorkerCapabilities);
            }
            // Repeated fields in generated protobuf classes are read-only properties, so they are
            // filled by AddRange after the initializer instead of inside it.
            pbRequest.ReplicasTried.AddRange(Convert2ProtobufListOfServiceReference(request.ReplicasTried));
            pbRequest.Services.AddRange(Convert2ProtobufListOfServiceReference(request.Services));
            pbRequest.Capbilities.AddRange(Convert2ProtobufListOfCapabilityDescription(request.Capabilities));
            pbRequest.Policies.AddRange(ProtobufCommon.Convert2ProtobufListOfGuid(request.Policies));
            return pbRequest;
        }

        /// <summary>
        /// Any reason outside the four listed cases falls back to ShutDown.
        /// </summary>
        private static CBPTypes.DeregisterReason Convert2ProtobufDeregisterReason(Protocol.Cbp.DeregisterReason reason)
        {
            CBPTypes.DeregisterReason pbReason = CBPTypes.DeregisterReason.ShutDown;
            switch (reason)
            {
                case Protocol.Cbp.DeregisterReason.Shutdown:
                    pbReason = CBPTypes.DeregisterReason.ShutDown;
                    break;
                case Protocol.Cbp.DeregisterReason.Suspending:
                    pbReason = CBPTypes.DeregisterReason.Suspending;
                    break;
                case Protocol.Cbp.DeregisterReason.Failback:
                    pbReason = CBPTypes.DeregisterReason.Failback;
                    break;
                case Protocol.Cbp.DeregisterReason.SettingsFailure:
                    pbReason = CBPTypes.DeregisterReason.SettingsFailure;
                    break;
            }
            return pbReason;
        }

        // temporarily public for the ProxyConfiguration interface
        public static CBPTypes.DeregisterRequest Convert2ProtobufDeregisterRequest(Protocol.Cbp.DeregisterRequest request)
        {
            // Only Id and the reason are carried over. Endpoint and IpAddress are added later by
            // Deregister, and a null request becomes an empty message.
            if (request == null)
            {
                return new CBPTypes.DeregisterRequest();
            }
            CBPTypes.DeregisterRequest pbRequest = new CBPTypes.DeregisterRequest
            {
                Id = ProtobufCommon.Convert2ProtobufString(request.Id),
                DeregisterReason = Convert2ProtobufDeregisterReason(request.Reason),
            };
            return pbRequest;
        }

        /// <summary>
        /// A null rule becomes an empty LoadRuleIndex. Load is copied unchanged, and RuleName goes
        /// through the string converter.
        /// </summary>
        private static CBPTypes.LoadRuleIndex Convert2ProtobufLoadRuleIndex(Protocol.Cbp.LoadRuleIndex loadRule)
        {
            if (loadRule == null)
            {
                return new CBPTypes.LoadRuleIndex();
            }
            CBPTypes.LoadRuleIndex pbLoadRule = new CBPTypes.LoadRuleIndex
            {
                RuleName = ProtobufCommon.Convert2ProtobufString(loadRule.RuleName),
                Load = loadRule.Load,
            };
            return pbLoadRule;
        }

        /// <summary>
        /// Keeps order and count; a null list gives an empty list and a null entry gives an empty
        /// LoadRuleIndex.
        /// </summary>
        private static IList<CBPTypes.LoadRuleIndex> Convert2ProtobufListOfLoadRuleIndex(IList<Protocol.Cbp.LoadRuleIndex> loadRules)
        {
            IList<CBPTypes.LoadRuleIndex> pbListOfLoadRuleIndex = new List<CBPTypes.LoadRuleIndex>();
            if (loadRules == null)
            {
                return pbListOfLoadRuleIndex;
            }
            foreach (Protocol.Cbp.LoadRuleIndex loadRule in loadRules)
            {
                pbListOfLoadRuleIndex.Add(Convert2ProtobufLoadRuleIndex(loadRule));
            }
            return pbListOfLoadRuleIndex;
        }

        /// <summary>
        /// Both names go through the string converter, and Payload is copied into a ByteString by
        /// CopyToProtobufByteString; a null message becomes an empty one.
        /// </summary>
        private static CBPTypes.CommandQueueMessage Convert2ProtobufCommandQueueMessage(Protocol.Cbp.CommandQueueMessage message)
        {
            if (message == null)
            {
                return new CBPTypes.CommandQueueMessage();
            }
            CBPTypes.CommandQueueMessage pbMessage = new CBPTypes.CommandQueueMessage
            {
                ComponentName = ProtobufCommon.Convert2ProtobufString(message.ComponentName),
                CommandName = ProtobufCommon.Convert2ProtobufString(message.CommandName),
                Payload = ProtobufCommon.CopyToProtobufByteString(message.Payload),
            };
            return pbMessage;
        }

        /// <summary>
        /// Same list contract as the other converters toward protobuf: order kept, null list to
        /// empty list, null entry to empty message.
        /// </summary>
        private static IList<CBPTypes.CommandQueueMessage> Convert2ProtobufListOfCommandQueueMessage(IList<Protocol.Cbp.CommandQueueMessage> messages)
        {
            IList<CBPTypes.CommandQueueMessage> pbListOfCommandQueueMessage = new List<CBPTypes.CommandQueueMessage>();
            if (messages == null)
            {
                return pbListOfCommandQueueMessage;
            }
            foreach (Protocol.Cbp.CommandQueueMessage message in messages)
            {
                pbListOfCommandQueueMessage.Add(Convert2ProtobufCommandQueueMessage(message));
            }
            return pbListOfCommandQueueMessage;
        }

        private static CBPTypes.KeyValidationRequest Convert2ProtobufKeyValidationRequest(Protocol.Cbp.KeyValidationRequest kvRequest)
        {
            // Tolerates a null request: the null-conditional access passes null to the log and to
            // both converters. The result is always a new KeyValidationRequest and never null.
            Log.CBP.TraceInformation("Convert2ProtobufKeyValidationRequest: {0}", kvRequest?.InstanceId);
            return new CBPTypes.KeyValidationRequest
            {
                InstanceId = ProtobufCommon.Convert2ProtobufString(kvRequest?.InstanceId),
                PublicKeyHash = ProtobufCommon.CopyToProtobufByteString(kvRequest?.PublicKeyHash)
            };
        }

        // temporarily public for the ProxyConfiguration interface
        public static CBPTypes.Ping2Request Convert2ProtobufPing2Request(Protocol.Cbp.Ping2Request request)
        {
            // A null request becomes an empty Ping2Request, which Ping2 still sends with endpoint
            // and IP address attached.
            if (request == null)
            {
                return new CBPTypes.Ping2Request();
            }
            // Numeric and state fields are copied directly and strings go through the string
            // converter. KeyValidationRequest is always set, even when the source has none,
            // because its converter never returns null.
            CBPTypes.Ping2Request pbRequest = new CBPTypes.Ping2Request
            {
                WorkerId = request.WorkerId,
                WorkerState = request.WorkerState,
                RdsMaintenanceMode = request.RdsMaintenanceMode,
                MaxNumberOfSessions = request.MaxNumberOfSessions,
                ConcurrentLogonsTolerance = request.ConcurrentLogonsTolerance,
                PvdPercentDone = request.PvdPercentDone,
                PvdErrorText = ProtobufCommon.Convert2ProtobufString(request.PvdErrorText),
                PvdEstimatedTimeToCompletion = request.PvdEstimatedTimeToCompletion,
                MachineMetaData = ProtobufCommon.Convert2ProtobufString(request.MachineMetaData),
                SessionMetaData = ProtobufCommon.Convert2ProtobufString(request.SessionMetaData),
                KeyValidationRequest = Convert2ProtobufKeyValidationRequest(request.KeyValidationRequest),
            };
            // Load and Messages are appended through the list converters. SessionIdleTimes is
            // filled by adding every entry of the dictionary returned by
            // Convert2ProtobufMapOfStringInt to the protobuf map.
            pbRequest.Load.AddRange(Convert2ProtobufListOfLoadRuleIndex(request.Load));
            pbRequest.Messages.AddRange(Convert2ProtobufListOfCommandQueueMessage(request.Messages));
            pbRequest.SessionIdleTimes.Add(ProtobufCommon.Convert2ProtobufMapOfStringInt(request.SessionIdleTimes));
            return pbRequest;
        }
        #endregion
        #region Convert from Protobuf objects to Protocol.Cbp objects
        /// <summary>
        /// In this direction a null input returns null instead of an empty object, the opposite of
        /// the converters toward protobuf.
        /// </summary>
        private static Protocol.Cbp.EndpointReference Convert2CBPEndpointReference(CBPTypes.EndpointReference endpoint)
        {
            if (endpoint == null)
            {
                return null;
            }
            Protocol.Cbp.EndpointReference pbEndpointReference = new Protocol.Cbp.EndpointReference();
            pbEndpointReference.Address = ProtobufCommon.Convert2CBPString(endpoint.Address);
            pbEndpointReference.Binding = ProtobufCommon.Convert2CBPString(endpoint.Binding);
            pbEndpointReference.Contract = ProtobufCommon.Convert2CBPString(endpoint.Contract);
          
            return pbEndpointReference;
        }

        /// <summary>
        /// When called with a protobuf repeated field, as Convert2CBPServiceReference does, no
        /// element is null, so each entry converts to a non-null EndpointReference.
        /// </summary>
        private static IList<Protocol.Cbp.EndpointReference> Convert2CBPListOfEndpointReference(IList<CBPTypes.EndpointReference> references)
        {
            IList<Protocol.Cbp.EndpointReference> pbListOfEndpointReference = new List<Protocol.Cbp.EndpointReference>();
            if (references == null)
            {
                return pbListOfEndpointReference;
            }
            foreach (CBPTypes.EndpointReference endpoint in references)
            {
                pbListOfEndpointReference.Add(Convert2CBPEndpointReference(endpoint));
            }
            return pbListOfEndpointReference;
        }
        // temporarily public for the ProxyConfiguration interface
        public static Protocol.Cbp.ServiceReference Convert2CBPServiceReference(CBPTypes.ServiceReference service)
        {
            // A null message returns null. A present message always gets a non-null Endpoints
            // list, which is empty when it had no endpoints.
            if (service == null)
            {
                return null;
            }
            Protocol.Cbp.ServiceReference pbServiceReference = new Protocol.Cbp.ServiceReference();
            pbServiceReference.Endpoints = Convert2CBPListOfEndpointReference(service.Endpoints);
            return pbServiceReference;
        }
        
        // temporarily public for the ProxyConfiguration interface
        public static IList<Protocol.Cbp.ServiceReference> Convert2CBPListOfServiceReference(IList<CBPTypes.ServiceReference> services)
        {
            // A null list gives an empty list. Elements are converted one by one in order.
            IList<Protocol.Cbp.ServiceReference> pbListOfServiceReference = new List<Protocol.Cbp.ServiceReference>();
            if (services == null)
            {
                return pbListOfServiceReference;
            }
            foreach (CBPTypes.ServiceReference service in services)
            {
                pbListOfServiceReference.Add(Convert2CBPServiceReference(service));
            }
            return pbListOfServiceReference;
        }
        //temporarily public for the ProxyQueryAgent interface
        public static Protocol.Controller.Reply Convert2CBPReply(CBPTypes.Reply pbReply)
        {
            // Copies the controller reply field by field. Scalars and flags pass through
            // unchanged, while strings, GUIDs, service lists and the set request go through their
            // converters.
            if (pbReply == null)
            {
                return null;
            }
            Protocol.Controller.Reply reply = new Protocol.Controller.Reply();
            reply.Result = pbReply.Result;
            reply.RegistrationServices = pbReply.RegistrationServices;
            reply.HeartbeatPeriod = pbReply.HeartbeatPeriod;
            reply.RejectionCode = ProtobufCommon.Convert2CBPString(pbReply.RejectionCode);
            reply.Services = Convert2CBPListOfServiceReference(pbReply.Services);
            reply.ControllerCapabilities = pbReply.ControllerCapabilities;
            reply.CredentialSecurityVersion = pbReply.CredentialSecurityVersion;
            reply.SiteGuid = ProtobufCommon.Convert2CBPGuid(pbReply.SiteGuid);
            // Generated ByteString properties default to ByteString.Empty, so an absent blob
            // becomes an empty byte array, not null. ToByteArray returns a new array each time.
            reply.HygieneBlob = pbReply.HygieneBlob.ToByteArray();
            reply.LhcActive = pbReply.LhcActive;
            // Conversion of the embedded set request is left to ProxyConfiguration.
            reply.SetRequest = ProxyConfiguration.Convert2CBPSetRequest(pbReply.SetRequest);
            reply.QueryUserTokensForSessionKeys = ProtobufCommon.Convert2CBPListOfGuid(pbReply.QueryUserTokenForSessionKeys);
            reply.RegistrationResult = ProtobufCommon.Convert2CBPString(pbReply.RegistrationResult);
            Log.CBP.TraceInformation("RegitstrationResult: {0}", reply.RegistrationResult);
            return reply;
        }
        /// <summary>
        /// A null message returns null. Otherwise the names go through the string converter and the
        /// payload is copied into a new byte array.
        /// </summary>
        private static  Protocol.Cbp.CommandQueueMessage Convert2CBPCommandQueueMessage(CBPTypes.CommandQueueMessage message)
        {
            if (message == null)
            {
                return null;
            }
            Protocol.Cbp.CommandQueueMessage pbMessage = new Protocol.Cbp.CommandQueueMessage();
            pbMessage.ComponentName = ProtobufCommon.Convert2CBPString(message.ComponentName);
            pbMessage.CommandName = ProtobufCommon.Convert2CBPString(message.CommandName);
            pbMessage.Payload = message.Payload.ToByteArray();
            return pbMessage;
        }

        /// <summary>
        /// A null list gives an empty list; each element is converted in order by
        /// Convert2CBPCommandQueueMessage.
        /// </summary>
        public static IList<Protocol.Cbp.CommandQueueMessage> Convert2CBPListOfCommandQueueMessage(IList<CBPTypes.CommandQueueMessage> messages)
        {
            IList<Protocol.Cbp.CommandQueueMessage> pbListOfCommandQueueMessage = new List<Protocol.Cbp.CommandQueueMessage>();
            if (messages == null)
            {
                return pbListOfCommandQueueMessage;
            }
            foreach (CBPTypes.CommandQueueMessage message in messages)
            {
                pbListOfCommandQueueMessage.Add(Convert2CBPCommandQueueMessage(message));
            }
            return pbListOfCommandQueueMessage;
        }

        public static Protocol.Cbp.KeyValidationResult Convert2CBPKeyValidationResult(CBPTypes.KeyValidationResult kvr)
        {
            Log.CBP.TraceInformation("KeyValidationResult: {0},{1}", kvr?.Result, kvr?.FailureReason);
            // Returns null when kvr is null or its Result equals the STRING_NULL sentinel, so an
            // unset validation result reaches callers as null and not as an object holding the
            // sentinel. Otherwise both strings go through Convert2CBPString.
            return (kvr != null && !ProtobufCommon.STRING_NULL.Equals(kvr.Result)) ?
                new Protocol.Cbp.KeyValidationResult()
                { 
                    Result = ProtobufCommon.Convert2CBPString(kvr.Result),
                    FailureReason = ProtobufCommon.Convert2CBPString(kvr.FailureReason) 
                } : null;
        }

        // temporarily public for the ProxyConfiguration interface
        public static Protocol.Cbp.Ping2Reply Convert2CBPPing2Reply(CBPTypes.Ping2Reply pbReply)
        {
            // A null message returns null. Otherwise each field of the heartbeat reply is copied,
            // and messages and the key validation result are converted.
            if (pbReply == null)
            {
                return null;
            }
            Protocol.Cbp.Ping2Reply reply = new Protocol.Cbp.Ping2Reply();
            reply.Result = pbReply.Result;
            reply.MinHeartbeatPeriod = pbReply.MinHeartbeatPeriod;
            reply.MaxHeartbeatPeriod = pbReply.MaxHeartbeatPeriod;
            reply.UpdateThreshold = pbReply.UpdateThreshold;
            reply.Messages = Convert2CBPListOfCommandQueueMessage(pbReply.Messages);
            reply.ImageOutOfDate = pbReply.ImageOutOfDate;
            // May be null even when the reply is present; see Convert2CBPKeyValidationResult.
            reply.KeyValidationResult = Convert2CBPKeyValidationResult(pbReply.KeyValidationResult);
            reply.IsVdaInfoUpdateSuccessful = pbReply.IsVdaInfoUpdateSuccessful;
            return reply;
        }

        /// <summary>
        /// A null request becomes an empty message. InstanceName is replaced by an empty string
        /// when null; the other fields are assigned as they are.
        /// </summary>
        private static CBPTypes.KeyRegistrationRequest Convert2ProtobufKeyRegistrationRequest(Protocol.Cbp.KeyRegistrationRequest request)
        {
            if (request == null)
            {
                return new CBPTypes.KeyRegistrationRequest();
            }
            CBPTypes.KeyRegistrationRequest pbRequest = new CBPTypes.KeyRegistrationRequest
            {
                WorkerId = request.WorkerId,
                InstanceId = request.InstanceId,
                InstanceName = request.InstanceName ?? string.Empty,
                PublicKey = request.PublicKey,
                ServiceName = request.ServiceName,
                RotationDue = request.RotationDue
            };
            return pbRequest;
        }

        /// <summary>
        /// A null message returns null. Result and FailureReason go through the string converter.
        /// </summary>
        private static Protocol.Cbp.KeyRegistrationReply Convert2CBPKeyRegistrationReply(CBPTypes.KeyRegistrationReply pbReply)
        {
            if (pbReply == null)
            {
                return null;
            }
            Protocol.Cbp.KeyRegistrationReply reply = new Protocol.Cbp.KeyRegistrationReply
            {
                Result = ProtobufCommon.Convert2CBPString(pbReply.Result),
                FailureReason = ProtobufCommon.Convert2CBPString(pbReply.FailureReason)
            };
            return reply;
        }

        /// <summary>
        /// A null request becomes an empty message. All five fields are assigned directly, with no
        /// string conversion or null substitution.
        /// </summary>
        private static CBPTypes.GctRegistrationRequest Convert2ProtobufGctRegistrationRequest(Protocol.Cbp.GctRegistrationRequest request)
        {
            if (request == null)
            {
                return new CBPTypes.GctRegistrationRequest();
            }
            CBPTypes.GctRegistrationRequest pbRequest = new CBPTypes.GctRegistrationRequest
            {
                InstanceId = request.InstanceId,
                WorkerId = request.WorkerId,
                CvadControlPlaneUrl = request.CvadControlPlaneUrl,
                Signature = request.Signature,
                UsePreviousPublicKey = request.UsePreviousPublicKey
            };
            return pbRequest;
        }

        /// <summary>
        /// A null message returns null. Result, Gct and FailureReason each go through the string
        /// converter.
        /// </summary>
        private static Protocol.Cbp.GctRegistrationReply Convert2CBPGctRegistrationReply(CBPTypes.GctRegistrationReply pbReply)
        {
            if (pbReply == null)
            {
                return null;
            }
            Protocol.Cbp.GctRegistrationReply reply = new Protocol.Cbp.GctRegistrationReply
            {
                Result = ProtobufCommon.Convert2CBPString(pbReply.Result),
                Gct = ProtobufCommon.Convert2CBPString(pbReply.Gct),
                FailureReason = ProtobufCommon.Convert2CBPString(pbReply.FailureReason)
            };
            return reply;
        }

        /// <summary>
        /// Copies the same five fields as the GCT registration converter into a KeySignRequest; a
        /// null request becomes an empty message.
        /// </summary>
        private static CBPTypes.KeySignRequest Convert2ProtobufKeySignRequest(Protocol.Cbp.KeySignRequest request)
        {
            if (request == null)
            {
                return new CBPTypes.KeySignRequest();
            }
            CBPTypes.KeySignRequest pbRequest = new CBPTypes.KeySignRequest
            {
                InstanceId = request.InstanceId,
                WorkerId = request.WorkerId,
                CvadControlPlaneUrl = request.CvadControlPlaneUrl,
                Signature = request.Signature,
                UsePreviousPublicKey = request.UsePreviousPublicKey
            };
            return pbRequest;
        }

        /// <summary>
        /// A null message returns null. Result, SignedKey and FailureReason each go through the
        /// string converter.
        /// </summary>
        private static Protocol.Cbp.KeySignReply Convert2CBPKeySignReply(CBPTypes.KeySignReply pbReply)
        {
            if (pbReply == null)
            {
                return null;
            }
            Protocol.Cbp.KeySignReply reply = new Protocol.Cbp.KeySignReply
            {
                Result = ProtobufCommon.Convert2CBPString(pbReply.Result),
                SignedKey = ProtobufCommon.Convert2CBPString(pbReply.SignedKey),
                FailureReason = ProtobufCommon.Convert2CBPString(pbReply.FailureReason)
            };
            return reply;
        }
        # endregion
        #region Interface and functions
        /// <summary>
        /// get from Protocol.Cbp, convert to Protobuf, Send, get back, convert to Protocol.Cbp.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Protocol.Controller.Reply Register(Protocol.Cbp.RegisterRequest request)
        {
            // Stays null unless a broker message arrives and parses, so null is the single failure
            // signal to callers.
            Protocol.Controller.Reply reply = null;
            CBPTypes.RegisterRequest pbRequest = Convert2ProtobufRegisterRequest(request);
            // Set after conversion because Convert2ProtobufRegisterRequest leaves Endpoint and
            // IpAddress unset; every request from this instance carries the same pair.
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            // The serialized request is wrapped with the Iregistrar interface and Register method
            // tags, which let the broker tell which operation the bytes belong to. SendtoBroker
            // hands back the broker's message or null.
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.Register, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            // Only InvalidProtocolBufferException is caught; it is logged and null is returned.
            // Any other exception from parsing or conversion propagates to the caller.
            try
            {
                // Data holds the broker's serialized reply and is parsed as a controller Reply,
                // the type that matches the Register method tag.
                CBPTypes.Reply pbReply = CBPTypes.Reply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }
        /// <summary>
        /// Returns null without contacting the broker, so a caller sees the same result as a failed
        /// Register.
        /// </summary>
        public Protocol.Controller.Reply Register2(Protocol.Cbp.RegisterRequest2 request)
        {
            // This interface is not supported by Legacy CBP, return null here;
            Log.CBP.TraceError("Legacy CBP does not support Register2!");
            return null;
        }
        /// <summary>
        /// get from Protocol.Cbp, convert to Protobuf, Send, get back, convert to Protocol.Cbp.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Protocol.Controller.Reply Probe(Protocol.Cbp.RegisterRequest request)
        {
            Protocol.Controller.Reply reply = null;
            CBPTypes.RegisterRequest pbRequest = Convert2ProtobufRegisterRequest(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            // Identical to Register except for the Probe method tag: the broker receives the same
            // request body, endpoint and address under a different operation.
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.Probe, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                // Parsed as a controller Reply, like Register and Ping.
                CBPTypes.Reply pbReply = CBPTypes.Reply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }
        /// <summary>
        /// get from Protocol.Cbp, convert to Protobuf, Send, get back, convert to Protocol.Cbp.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Protocol.Controller.Reply Ping(string id)
        {
            Protocol.Controller.Reply reply = null;
            // Built directly from the id with no converter; Endpoint and IpAddress are set in the
            // same initializer instead of afterward.
            CBPTypes.PingRequest pbRequest = new CBPTypes.PingRequest
            {
                Id = id,
                Endpoint = Convert2ProtobufEndpointReference(m_Endpoint),
                IpAddress = m_IpAddress
            };
            // Sent with the Ping method tag; the reply is parsed and converted exactly as in
            // Register.
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.Ping, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                CBPTypes.Reply pbReply = CBPTypes.Reply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }
        /// <summary>
        /// get from Protocol.Cbp, convert to Protobuf, Send, no reply.
        /// </summary>
        /// <param name="request"></param>
        public void Deregister(Protocol.Cbp.DeregisterRequest request)
        {
            // A null request still leads to a message being sent, carrying only the endpoint and
            // IP address.
            CBPTypes.DeregisterRequest pbRequest = Convert2ProtobufDeregisterRequest(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            // Sent with the Deregister method tag; the method returns nothing, so callers get no
            // result from the broker.
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.Deregister, pbRequest.ToByteString()));
        }
        /// <summary>
        /// get from Protocol.Cbp, convert to Protobuf, Send, get back, convert to Protocol.Cbp.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Protocol.Cbp.Ping2Reply Ping2(Protocol.Cbp.Ping2Request request)
        {
            Protocol.Cbp.Ping2Reply reply = null;
            // A null request still sends a Ping2Request holding only the endpoint and IP address.
            CBPTypes.Ping2Request pbRequest = Convert2ProtobufPing2Request(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.Ping2, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                // Parsed with Ping2Reply's parser rather than Reply's, because the Ping2 method
                // tag has its own reply message type.
                CBPTypes.Ping2Reply pbReply = CBPTypes.Ping2Reply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPPing2Reply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }

        public Protocol.Cbp.KeyRegistrationReply RegisterKey(Protocol.Cbp.KeyRegistrationRequest request)
        {
            Protocol.Cbp.KeyRegistrationReply reply = null;
            // A null request still sends a message that carries the endpoint, the IP address and
            // an empty InstanceName.
            CBPTypes.KeyRegistrationRequest pbRequest = Convert2ProtobufKeyRegistrationRequest(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            // Sent with the RegisterKey method tag; the reply is parsed as KeyRegistrationReply,
            // and parse failures are logged and give null.
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.RegisterKey, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null RegisterKey reply from Broker");
                return reply;
            }
            try
            {
                CBPTypes.KeyRegistrationReply pbReply = CBPTypes.KeyRegistrationReply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPKeyRegistrationReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }

        public Protocol.Cbp.GctRegistrationReply RegisterGct(Protocol.Cbp.GctRegistrationRequest request)
        {
            Protocol.Cbp.GctRegistrationReply reply = null;
            // Same flow as RegisterKey, using the GCT request converter and the RegisterGct method
            // tag.
            CBPTypes.GctRegistrationRequest pbRequest = Convert2ProtobufGctRegistrationRequest(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.RegisterGct, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null RegisterGCT reply from Broker");
                return reply;
            }
            try
            {
                // Parsed as GctRegistrationReply to match the RegisterGct tag; the converted reply
                // carries Result, Gct and FailureReason.
                CBPTypes.GctRegistrationReply pbReply = CBPTypes.GctRegistrationReply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPGctRegistrationReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }

        public Protocol.Cbp.KeySignReply SignKey(Protocol.Cbp.KeySignRequest request)
        {
            Protocol.Cbp.KeySignReply reply = null;
            // Same flow as RegisterGct, but sent under the SignKey method tag with a
            // KeySignRequest body.
            CBPTypes.KeySignRequest pbRequest = Convert2ProtobufKeySignRequest(request);
            pbRequest.Endpoint = Convert2ProtobufEndpointReference(m_Endpoint);
            pbRequest.IpAddress = m_IpAddress;
            ProtobufCommon.ProtobufMessage msgThatGotBack = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iregistrar, CBPTypes.ControllerMethod.SignKey, pbRequest.ToByteString()));
            if (msgThatGotBack == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null KeySign reply from Broker");
                return reply;
            }
            try
            {
                // Parsed as KeySignReply. Any exception other than InvalidProtocolBufferException
                // propagates, as in the other methods.
                CBPTypes.KeySignReply pbReply = CBPTypes.KeySignReply.Parser.ParseFrom(msgThatGotBack.Data);
                reply = Convert2CBPKeySignReply(pbReply);
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.CBP.TraceError(e.Message);
                Log.CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }
        #endregion
    }
}
