/*
 * Implements the ticketing interface as a proxy to the broker. Each broker-backed call converts
 * the Cbp request object into its CBPTypes protobuf counterpart, adds the service references given
 * at construction, and sends the serialized bytes through UDS.SendtoBroker. It then parses the
 * reply bytes and converts the result back into Cbp types. The Convert2Protobuf helpers handle the
 * outbound direction and the Convert2CBP helpers the inbound one; the public ones are static and
 * need no instance. Request converters turn a null input into an empty message, while reply
 * converters turn null into null.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Cbp = Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// The only instance state is the service reference list, which is read on every call that goes
    /// to the broker.
    /// </summary>
    public class ProxyTicketing : ITicketing
    {
        /// <summary>
        /// Service references supplied by the constructor. Validate, ValidateApp, GetIcons and
        /// GetResourceDetails each add them to the Services field of the converted request via
        /// ProxyRegistrar. The list is held by reference, so later changes to the caller's list
        /// show up in later requests.
        /// </summary>
        private IList<ServiceReference> m_ServiceReferences = null;

        public ProxyTicketing(IList<ServiceReference> servicesReferences)
        {
            // No null check here: a null list reaches
            // ProxyRegistrar.Convert2ProtobufListOfServiceReference on each call.
            m_ServiceReferences = servicesReferences;
        }

        /// <summary>
        /// Convert from Cbp.Ticket to CBPTypes.Ticket
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns></returns>
        public static CBPTypes.Ticket Convert2ProtobufTicket(Cbp.Ticket ticket)
        {
            // A null ticket becomes an empty protobuf Ticket rather than null, so the enclosing
            // ValidateRequest gets a non-null Ticket from this converter.
            if (ticket == null)
                return new CBPTypes.Ticket();
            CBPTypes.Ticket protobufTicket = new CBPTypes.Ticket
            {
                Type = ProtobufCommon.Convert2ProtobufString(ticket.Type),
                Data = ProtobufCommon.Convert2ProtobufString(ticket.Data)
            };
            return protobufTicket;
        }

        /// <summary>
        /// Convert from Cbp.ClientConnectionInfo to CBPTypes.ClientConnectionInfo
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private static CBPTypes.ClientConnectionInfo Convert2ProtobufClientConnectionInfo(Cbp.ClientConnectionInfo info)
        {
            // Follows the same null rule as the ticket and returns an empty message. RdsCalId is
            // copied directly, without the ProtobufCommon string conversion used for the other
            // fields.
            if (info == null)
                return new CBPTypes.ClientConnectionInfo();
            CBPTypes.ClientConnectionInfo protobufInfo = new CBPTypes.ClientConnectionInfo
            {
                ClientName = ProtobufCommon.Convert2ProtobufString(info.ClientName),
                ClientAddress = ProtobufCommon.Convert2ProtobufString(info.ClientAddress),
                ClientHardwareId = ProtobufCommon.Convert2ProtobufString(info.ClientHardwareID),
                RdsCalId = info.RdsCalId
            };
            return protobufInfo;
        }

        /// <summary>
        /// Convert from Cbp.ConnectionProtocol to CBPTypes.ConnectionProtocol
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        private static Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConnectionProtocol Convert2ProtobufConnectionProtocol(Cbp.ConnectionProtocol protocol)
        {
            // Starts from Ica, so any Cbp value other than Ica or Rdp falls through the switch
            // untouched and is sent as Ica.
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConnectionProtocol protobufProtocol = Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConnectionProtocol.Ica;
            switch (protocol)
            {
                case Cbp.ConnectionProtocol.Ica:
                    {
                        protobufProtocol = Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConnectionProtocol.Ica; break;
                    }
                case Cbp.ConnectionProtocol.Rdp:
                    {
                        protobufProtocol = Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConnectionProtocol.Rdp; break;
                    }
            }
            return protobufProtocol;
        }


        /// <summary>
        /// Convert from Cbp.WorkerConnectionInfo to CBPTypes.WorkerConnectionInfo
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private static CBPTypes.WorkerConnectionInfo Convert2ProtobufWorkerConnectionInfo(Cbp.WorkerConnectionInfo info)
        {
            // Null input yields an empty WorkerConnectionInfo, matching the other request-side
            // converters.
            if (info == null)
                return new CBPTypes.WorkerConnectionInfo();
            CBPTypes.WorkerConnectionInfo protobufInfo = new CBPTypes.WorkerConnectionInfo
            {
                Protocol = Convert2ProtobufConnectionProtocol(info.Protocol),
                SessionId = ProtobufCommon.Convert2ProtobufString(info.SessionId),
                SessionStartTime = ProtobufCommon.Convert2ProtobufString(info.SessionStartTime),
                User = ProtobufCommon.Convert2ProtobufString(info.User),
                DesktopId = ProtobufCommon.Convert2ProtobufString(info.DesktopId),
                DisplayUserName = ProtobufCommon.Convert2ProtobufString(info.DisplayUserName),
                DisplayDomain = ProtobufCommon.Convert2ProtobufString(info.DisplayDomain)
            };
            // Groups may be null on the Cbp side. The guard keeps a null list out of the repeated
            // field's Add; a non-null list has all its entries appended.
            if (info.Groups != null)
                protobufInfo.Groups.Add(info.Groups);
            return protobufInfo;
        }

        /// <summary>
        /// Builds the outgoing Validate payload by handing each nested object to the private
        /// converters above, so a null nested ticket or session info still produces an empty
        /// sub-message. Returning an empty request for null input matters because Validate calls
        /// Services.Add on the result straight away.
        /// </summary>
        public static CBPTypes.ValidateRequest Convert2ProtobufValidateRequest(Cbp.ValidateRequest request)
        {
            if (request == null)
                return new CBPTypes.ValidateRequest();
            CBPTypes.ValidateRequest protobufRequest = new CBPTypes.ValidateRequest
            {
                LaunchReference = ProtobufCommon.Convert2ProtobufString(request.LaunchReference),
                Ticket = Convert2ProtobufTicket(request.Ticket),
                WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                LaunchToken = ProtobufCommon.Convert2ProtobufString(request.LaunchToken),
                ClaimedSessionInformation = Convert2ProtobufClientConnectionInfo(request.ClaimedSessionInformation),
                DetectedSessionInformation = Convert2ProtobufWorkerConnectionInfo(request.DetectedSessionInformation),
                SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                ConnectionMode = ProtobufCommon.Convert2ProtobufString(request.ConnectionMode),
            };
            return protobufRequest;
        }

        /// <summary>
        /// Only WorkerId and BrowserName are carried over. It returns an empty message for null
        /// input, which ValidateApp relies on before adding services.
        /// </summary>
        public static CBPTypes.ValidateAppRequest Convert2ProtobufValidateAppRequest(Cbp.ValidateAppRequest request)
        {
            if (request == null)
                return new CBPTypes.ValidateAppRequest();
            CBPTypes.ValidateAppRequest protobufRequest = new CBPTypes.ValidateAppRequest
            {
                WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                BrowserName = ProtobufCommon.Convert2ProtobufString(request.BrowserName),
            };
            return protobufRequest;
        }

        /// <summary>
        /// Copies IconsToFetch element by element into the repeated field. An empty request is
        /// returned for null so that GetIcons can still add services to it.
        /// </summary>
        public static CBPTypes.GetIconsRequest Convert2ProtobufGetIconsRequest(Cbp.GetIconsRequest request)
        {
            if (request == null)
                return new CBPTypes.GetIconsRequest();
            CBPTypes.GetIconsRequest protobufRequest = new CBPTypes.GetIconsRequest();
            // As with Groups above, a null IconsToFetch is guarded and adds nothing.
            if (request.IconsToFetch != null)
                protobufRequest.IconsToFetch.Add(request.IconsToFetch);
            return protobufRequest;
        }

        /// <summary>
        /// Same shape as the ValidateApp converter: only WorkerId and BrowserName are copied.
        /// </summary>
        public static CBPTypes.GetResourceDetailsRequest Convert2ProtobufGetResourceDetailsRequest(Cbp.GetResourceDetailsRequest request)
        {
            if (request == null)
                return new CBPTypes.GetResourceDetailsRequest();
            CBPTypes.GetResourceDetailsRequest protobufRequest = new CBPTypes.GetResourceDetailsRequest
            {
                WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                BrowserName = ProtobufCommon.Convert2ProtobufString(request.BrowserName),
            };
            return protobufRequest;
        }

        /// <summary>
        /// Convert from CBPTypes.ValidateResult to Cbp.ValidateResult
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static Cbp.ValidateResult Convert2CBPValidateResult(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateResult result)
        {
            // Deny is the starting value, so a protobuf result other than Allow, Deny or
            // Unlicensed reaches the caller as Deny.
            Cbp.ValidateResult cbpResult = Cbp.ValidateResult.Deny;
            switch (result)
            {
                case CBPTypes.ValidateResult.Allow:
                    {
                        cbpResult = Cbp.ValidateResult.Allow; break;
                    }
                case CBPTypes.ValidateResult.Deny:
                    {
                        cbpResult = Cbp.ValidateResult.Deny; break;
                    }
                case CBPTypes.ValidateResult.Unlicensed:
                    {
                        cbpResult = Cbp.ValidateResult.Unlicensed; break;
                    }
            }
            return cbpResult;
        }

        /// <summary>
        /// Convert from CBPTypes.Credentials to Cbp.Credentials
        /// </summary>
        /// <param name="credentials"></param>
        /// <returns></returns>
        private static Cbp.Credentials Convert2CBPCredentials(Obrotro.Fenvavel.LegacyCbp.CBPTypes.Credentials credentials)
        {
            // Unlike the request converters, inbound converters pass null through, so a reply
            // without credentials leaves ValidateReply.Credentials null.
            if (credentials == null)
                return null;
            Cbp.Credentials cbpCredentials = new Cbp.Credentials();
            cbpCredentials.Name = ProtobufCommon.Convert2CBPString(credentials.Name);
            cbpCredentials.Domain = ProtobufCommon.Convert2CBPString(credentials.Domain);
            cbpCredentials.Password = ProtobufCommon.Convert2CBPString(credentials.Password);
            return cbpCredentials;
        }

        /// <summary>
        /// Convert from CBPTypes.ValidateReplySettings to Cbp.ValidateReplySettings
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static System.Xml.XmlElement Convert2CBPSettings(CBPTypes.ValidateReplySettings settings)
        {
            // Missing settings give a null element, so ValidateReply.Settings stays null.
            if (settings == null)
                return null;
            // The XML is built as text, traced, and then reparsed at the end, so the caller
            // receives an XmlElement that belongs to a fresh XmlDocument.
            StringBuilder xmlBuilder = new StringBuilder();
            XmlWriter xmlWriter = XmlWriter.Create(xmlBuilder);
            // The root TicketResolveSettings is written in the TicketResolveSettings.xsd
            // namespace. Every WriteStartElement below must be matched by a WriteEndElement in the
            // same nesting order, or the tree that gets reparsed changes shape.
            xmlWriter.WriteStartElement("TicketResolveSettings", "TicketResolveSettings.xsd");

            xmlWriter.WriteStartElement("LicensingResult");
            // Result is written as the literal text true whatever the protobuf input holds; only
            // AnnoyanceProfile comes from the settings.
            xmlWriter.WriteElementString("Result", "true");
            xmlWriter.WriteElementString("AnnoyanceProfile", settings.AnnoyanceProfile);
            xmlWriter.WriteEndElement();

            // EncryptionLevel, and further down BrokeringUserSid, are written only when IsBrokered
            // is set. The other elements are written in both cases.
            if (settings.IsBrokered)
            {
                xmlWriter.WriteElementString("EncryptionLevel", settings.EncryptionLevel);
            }
            // SessionSettings is emitted with an empty Config child; no values from the settings
            // go into it.
            xmlWriter.WriteStartElement("SessionSettings");
            xmlWriter.WriteStartElement("Config");
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("PolicyInputValues");
            if (settings.IsBrokered)
            {
                xmlWriter.WriteElementString("BrokeringUserSid", settings.BrokeringUserSid);
            }
            xmlWriter.WriteElementString("DesktopTypeUUID", settings.DesktopTypeUUID);
            xmlWriter.WriteElementString("DesktopKind", settings.DesktopKind);
            // DesktopTags is written even when the list is empty, which gives an element with no
            // Tag children.
            xmlWriter.WriteStartElement("DesktopTags");
            foreach (string desktopTag in settings.DesktopTags)
            {
                xmlWriter.WriteElementString("Tag", desktopTag);
            }
            xmlWriter.WriteEndElement();
            // SessionContext is left out when there are no access tags. Entries with no values are
            // skipped, a single value becomes the Tag's text, and two or more values become Item
            // children. For example, key k with [a] gives a Tag named k with text a, while [a, b]
            // gives a Tag named k holding Item a and Item b.
            if (settings.SessionAccessTags != null && settings.SessionAccessTags.Count != 0)
            {
                xmlWriter.WriteStartElement("SessionContext");
                foreach (CBPTypes.KeyValuePairStringList accessTag in settings.SessionAccessTags)
                {
                    if (accessTag.Value.Count > 0)
                    {
                        xmlWriter.WriteStartElement("Tag");
                        xmlWriter.WriteAttributeString("name", accessTag.Key);
                        if (accessTag.Value.Count > 1)
                        {
                            foreach (string tag in accessTag.Value)
                                xmlWriter.WriteElementString("Item", tag);
                        }
                        else
                        {
                            xmlWriter.WriteString(accessTag.Value[0]);
                        }
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
            }
            // Closes PolicyInputValues; the WriteEndElement that follows closes the root.
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();

            // flush data from XmlWriter to StringBuilder
            xmlWriter.Close();

            string strSettings = xmlBuilder.ToString();
            // print XML string for verification purpose
            Obrotro.Fenvavel.BrokerAgent.Log.CBP.TraceInformation("Validate: settings XML string is : {0}", strSettings);

            // Parsing the generated string turns it back into a node tree. A LoadXml failure
            // propagates to the caller as an exception.
            XmlDocument tempDoc = new XmlDocument();
            tempDoc.LoadXml(strSettings);
            return tempDoc.DocumentElement;
        }

        /// <summary>
        /// Assembles the Cbp reply from converted parts. The result enum, credentials and settings
        /// use the helpers above, while the command-queue messages go through ProxyRegistrar.
        /// </summary>
        public static ValidateReply Convert2CBPValidateReply(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateReply reply)
        {
            if (reply == null)
                return null;
            ValidateReply cbpReply = new ValidateReply();
            cbpReply.ValidateResult = Convert2CBPValidateResult(reply.ValidateResult);
            cbpReply.Credentials = Convert2CBPCredentials(reply.Credentials);
            cbpReply.Settings = Convert2CBPSettings(reply.Settings);
            cbpReply.RequestType = ProtobufCommon.Convert2CBPString(reply.RequestType);
            // The protobuf ByteString is turned into a plain byte array for the Cbp reply.
            cbpReply.RdsCal = reply.RdsCal.ToByteArray();
            cbpReply.Messages = ProxyRegistrar.Convert2CBPListOfCommandQueueMessage(reply.Messages);
            return cbpReply;
        }

        /// <summary>
        /// Convert from CBPTypes.ConfiguredFta to Cbp.ConfiguredFta
        /// </summary>
        /// <param name="configuredFta"></param>
        /// <returns></returns>
        private static ConfiguredFta Convert2CBPConfiguredFta(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta configuredFta)
        {
            if (configuredFta == null)
                return null;
            ConfiguredFta cloudConfiguredFta = new ConfiguredFta();

            cloudConfiguredFta.Extension = ProtobufCommon.Convert2CBPString(configuredFta.Extension);
            cloudConfiguredFta.Description = ProtobufCommon.Convert2CBPString(configuredFta.Description);
            cloudConfiguredFta.Handler = ProtobufCommon.Convert2CBPString(configuredFta.Handler);
            cloudConfiguredFta.MimeType = ProtobufCommon.Convert2CBPString(configuredFta.MimeType);
            cloudConfiguredFta.OpenArguments = ProtobufCommon.Convert2CBPString(configuredFta.OpenArguments);

            return cloudConfiguredFta;
        }

        /// <summary>
        /// A null list gives an empty list, not null. Each element goes through
        /// Convert2CBPConfiguredFta, so a null element becomes a null entry at the same position.
        /// </summary>
        public static IList<ConfiguredFta> Convert2CBPListOfConfiguredFta(IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> list)
        {
            IList<ConfiguredFta> outputList = new List<ConfiguredFta>();
            if (list == null)
                return outputList;
            foreach (Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta protobufConfiguredFat in list)
            {
                outputList.Add(Convert2CBPConfiguredFta(protobufConfiguredFat));
            }
            return outputList;
        }

        /// <summary>
        /// Copies launch settings field by field. CpuPriorityLevel goes through the string
        /// converter here, and the FTA list comes from Convert2CBPListOfConfiguredFta, so it is
        /// non-null even when the source list is null.
        /// </summary>
        private static AppLaunchInfo Convert2CBPAppLaunchInfo(Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppLaunchInfo info)
        {
            if (info == null)
                return null;
            AppLaunchInfo cbpInfo = new AppLaunchInfo();
            cbpInfo.DisplayName = ProtobufCommon.Convert2CBPString(info.DisplayName);
            cbpInfo.AudioRequired = info.AudioRequired;
            cbpInfo.Encryption = info.Encryption;
            cbpInfo.WaitForPrinterCreation = info.WaitForPrinterCreation;
            cbpInfo.CommandLineExecutable = ProtobufCommon.Convert2CBPString(info.CommandLineExecutable);
            cbpInfo.CommandLineArguments = ProtobufCommon.Convert2CBPString(info.CommandLineArguments);
            cbpInfo.WorkingDirectory = ProtobufCommon.Convert2CBPString(info.WorkingDirectory);
            cbpInfo.CpuPriorityLevel = ProtobufCommon.Convert2CBPString(info.CpuPriorityLevel);
            cbpInfo.ConfiguredFtaList = Convert2CBPListOfConfiguredFta(info.ConfiguredFtaList);
            return cbpInfo;
        }

        /// <summary>
        /// ValidateAppResult is passed on as a string; a missing AppLaunchInfo stays null.
        /// </summary>
        public static ValidateAppReply Convert2CBPValidateAppReply(Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateAppReply reply)
        {
            if (reply == null)
                return null;
            ValidateAppReply cbpReply = new ValidateAppReply();
            cbpReply.ValidateAppResult = ProtobufCommon.Convert2CBPString(reply.ValidateAppResult);
            cbpReply.AppLaunchInfo = Convert2CBPAppLaunchInfo(reply.AppLaunchInfo);
            return cbpReply;
        }

        /// <summary>
        /// Conversion of the icon map is left entirely to ProtobufCommon.Convert2CBPMapOfIntBytes.
        /// </summary>
        public static GetIconsReply Convert2CBPGetIconsReply(Obrotro.Fenvavel.LegacyCbp.CBPTypes.GetIconsReply reply)
        {
            if (reply == null)
                return null;
            GetIconsReply cbpReply = new GetIconsReply();
            cbpReply.Icons = ProtobufCommon.Convert2CBPMapOfIntBytes(reply.Icons);
            return cbpReply;
        }

        /// <summary>
        /// Mirrors Convert2CBPAppLaunchInfo, except that CpuPriorityLevel and AllowedUsers are
        /// assigned straight from the protobuf object without a ProtobufCommon conversion.
        /// </summary>
        public static AppDetails Convert2CBPAppDetails(Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppDetails appDetails)
        {
            if (appDetails == null)
                return null;
            AppDetails cbpAppDetails = new AppDetails();
            cbpAppDetails.DisplayName = ProtobufCommon.Convert2CBPString(appDetails.DisplayName);
            cbpAppDetails.AudioRequired = appDetails.AudioRequired;
            cbpAppDetails.Encryption = appDetails.Encryption;
            cbpAppDetails.WaitForPrinterCreation = appDetails.WaitForPrinterCreation;
            cbpAppDetails.CommandLineExecutable = ProtobufCommon.Convert2CBPString(appDetails.CommandLineExecutable);
            cbpAppDetails.CommandLineArguments = ProtobufCommon.Convert2CBPString(appDetails.CommandLineArguments);
            cbpAppDetails.WorkingDirectory = ProtobufCommon.Convert2CBPString(appDetails.WorkingDirectory);
            cbpAppDetails.CpuPriorityLevel = appDetails.CpuPriorityLevel;
            cbpAppDetails.ConfiguredFtaList = Convert2CBPListOfConfiguredFta(appDetails.ConfiguredFtaList);
            cbpAppDetails.AllowedUsers = appDetails.AllowedUsers;
            return cbpAppDetails;
        }

        /// <summary>
        /// Copies ResourceType as a string; null AppDetails stays null through
        /// Convert2CBPAppDetails.
        /// </summary>
        public static GetResourceDetailsReply Convert2CBPGetResourceDetailsReply(Obrotro.Fenvavel.LegacyCbp.CBPTypes.GetResourceDetailsReply reply)
        {
            if (reply == null)
                return null;
            GetResourceDetailsReply cbpReply = new GetResourceDetailsReply();
            cbpReply.ResourceType = ProtobufCommon.Convert2CBPString(reply.ResourceType);
            cbpReply.AppDetails = Convert2CBPAppDetails(reply.AppDetails);
            return cbpReply;
        }

        /// <summary>
        /// Round trip for ticket validation: convert, add the service references, wrap as an
        /// Iticketing/Validate worker message, send over the Unix socket and parse. The result is
        /// null when the broker reply object is null or its bytes fail protobuf parsing. Only
        /// InvalidProtocolBufferException is caught, so other exceptions, such as from the
        /// converters, propagate.
        /// </summary>
        public ValidateReply Validate(ValidateRequest request)
        {
            ValidateReply reply = null;
            CBPTypes.ValidateRequest gpbrequest = ProxyTicketing.Convert2ProtobufValidateRequest(request);
            // Services are added after conversion, so they go into the protobuf request rather
            // than the Cbp one.
            gpbrequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // The interface and method enums tell the broker which handler to run; the request
            // travels as its serialized ByteString payload.
            ProtobufCommon.ProtobufMessage gpbReply = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iticketing, CBPTypes.ControllerMethod.Validate, gpbrequest.ToByteString()));
            if (gpbReply == null)
            {
                CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }

            try
            {
                // The Validate method id sent above decides that the reply bytes are parsed as a
                // ValidateReply.
                CBPTypes.ValidateReply gpbvalidatereply = CBPTypes.ValidateReply.Parser.ParseFrom(gpbReply.Data);
                reply = Convert2CBPValidateReply(gpbvalidatereply);
            }
            catch (InvalidProtocolBufferException e)
            {
                CBP.TraceError(e.Message);
                CBP.TraceError(e.GetType().FullName);
            }
            return reply;
        }

        /// <summary>
        /// Same round trip as Validate, using the ValidateApp method id and the ValidateAppReply
        /// parser.
        /// </summary>
        public ValidateAppReply ValidateApp(ValidateAppRequest request)
        {
            ValidateAppReply reply = null;
            CBPTypes.ValidateAppRequest gpbrequest = ProxyTicketing.Convert2ProtobufValidateAppRequest(request);
            gpbrequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            ProtobufCommon.ProtobufMessage gpbReply = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iticketing, CBPTypes.ControllerMethod.ValidateApp, gpbrequest.ToByteString()));
            if (gpbReply == null)
            {
                CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }

            try
            {
                CBPTypes.ValidateAppReply gpbvalidatereply = CBPTypes.ValidateAppReply.Parser.ParseFrom(gpbReply.Data);
                reply = Convert2CBPValidateAppReply(gpbvalidatereply);
            }
            catch (InvalidProtocolBufferException e)
            {
                CBP.TraceError(e.Message);
                CBP.TraceError(e.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Same round trip as Validate, using the GetIcons method id and the GetIconsReply parser.
        /// </summary>
        public GetIconsReply GetIcons(GetIconsRequest request)
        {
            GetIconsReply reply = null;
            CBPTypes.GetIconsRequest gpbrequest = ProxyTicketing.Convert2ProtobufGetIconsRequest(request);
            gpbrequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            ProtobufCommon.ProtobufMessage gpbReply = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iticketing, CBPTypes.ControllerMethod.GetIcons, gpbrequest.ToByteString()));
            if (gpbReply == null)
            {
                CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }

            try
            {
                CBPTypes.GetIconsReply gpbgeticonsreply = CBPTypes.GetIconsReply.Parser.ParseFrom(gpbReply.Data);
                reply = Convert2CBPGetIconsReply(gpbgeticonsreply);
            }
            catch (InvalidProtocolBufferException e)
            {
                CBP.TraceError(e.Message);
                CBP.TraceError(e.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Same round trip as Validate, using the GetResourceDetails method id and the
        /// GetResourceDetailsReply parser.
        /// </summary>
        public GetResourceDetailsReply GetResourceDetails(GetResourceDetailsRequest request)
        {
            GetResourceDetailsReply reply = null;
            CBPTypes.GetResourceDetailsRequest gpbrequest = ProxyTicketing.Convert2ProtobufGetResourceDetailsRequest(request);
            gpbrequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            ProtobufCommon.ProtobufMessage gpbReply = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(CBPTypes.ControllerInterface.Iticketing, CBPTypes.ControllerMethod.GetResourceDetails, gpbrequest.ToByteString()));
            if (gpbReply == null)
            {
                CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }

            try
            {
                CBPTypes.GetResourceDetailsReply gpbgetresourcereply = CBPTypes.GetResourceDetailsReply.Parser.ParseFrom(gpbReply.Data);
                reply = Convert2CBPGetResourceDetailsReply(gpbgetresourcereply);
            }
            catch (InvalidProtocolBufferException e)
            {
                CBP.TraceError(e.Message);
                CBP.TraceError(e.GetType().FullName);
            }

            return reply;
        }

        public GetServiceDetailsReply GetServiceDetails(GetServiceDetailsRequest request)
        {
            return null;
        }

        public ReversePrepareSessionReply ReversePrepareSession(ReversePrepareSessionRequest request)
        {
            return null;
        }

        public ForwardCallToRootOfTrustReply ForwardCallToRootOfTrust(ForwardCallToRootOfTrustRequest request)
        {
            return null;
        }
    }
}
