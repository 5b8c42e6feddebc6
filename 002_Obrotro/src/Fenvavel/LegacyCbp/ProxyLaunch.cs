/*
 * Takes protobuf-encoded launch requests from a proxy socket, hands them to an ILaunch
 * implementation chosen at run time, and sends the protobuf-encoded reply back over the socket.
 * ProcessILaunchMessage picks a branch by the message's method and parses the payload. It converts
 * the payload with the Convert2CBP helpers into protocol types and calls the matching wrapper,
 * which asks Manager for a fresh ILaunch instance. It then converts the reply with the
 * Convert2Protobuf helpers, serializes it and sends it. ManagerType is the only mutable shared
 * state and must be set before any message is handled. Inbound converters turn a null message into
 * null, while outbound converters turn null into an empty message or list, so the caller always
 * has something to add or serialize.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Cbp = Obrotro.Fenvavel.Protocol.Cbp;
using PBCbp = Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Obrotro.Xaxd.DistributedTracing;
using System.Net.Sockets;

namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// Class which presents the interface exposed by CBP Worker.
    /// </summary>
    public class ProxyLaunch
    {
        /// <summary>
        /// A readonly field of type Activity Source to instantiate new Activities
        /// </summary>
        private static readonly ObrotroActivitySource ProxyLaunchActivitySource = new ObrotroActivitySource(typeof(ProxyLaunch));

        /// <summary>
        /// Type whose instances serve every ILaunch call. It must be set before the first message
        /// is handled and must have a public parameterless constructor for
        /// Activator.CreateInstance. It must also implement ILaunch; otherwise Manager yields null
        /// and the wrapper call fails with a NullReferenceException.
        /// </summary>
        public static Type ManagerType { get; set; }

        /// <summary>
        /// Static method to create an instance of ILaunch type and return it.
        /// </summary>
        public static Fenvavel.Protocol.Worker.ILaunch Manager
        {
            // Each read constructs a new instance, so nothing held in an ILaunch instance carries
            // over from one request to the next, and construction is paid on every call. The as
            // cast turns a type that does not implement ILaunch into null here instead of
            // throwing.
            get { return Activator.CreateInstance(ManagerType) as Fenvavel.Protocol.Worker.ILaunch; }

        }

        /// <summary>
        /// Protocol converts
        /// </summary>

        /// Convert2CBPTicket - conversion function for the Cbp Ticket
        private static Obrotro.Fenvavel.Protocol.Cbp.Ticket Convert2CBPTicket(PBCbp.Ticket pbTicket)
        {
            // A missing ticket in the parsed request stays null in the protocol request rather
            // than becoming an empty ticket; both string fields go through the shared string
            // converter.
            if (pbTicket == null)
                return null;

            var cbpTicket = new Obrotro.Fenvavel.Protocol.Cbp.Ticket();
            cbpTicket.Type = ProtobufCommon.Convert2CBPString(pbTicket.Type);
            cbpTicket.Data = ProtobufCommon.Convert2CBPString(pbTicket.Data);
            return cbpTicket;
        }

        /// Convert2CBPReservationToken - conversion function for the Cbp ReservationToken
        private static Obrotro.Fenvavel.Protocol.Cbp.ReservationToken Convert2CBPReservationToken(PBCbp.ReservationToken pbToken)
        {
            // Timeout is copied as a plain value; only the token string goes through a converter.
            if (pbToken == null)
                return null;

            var cbpToken = new Obrotro.Fenvavel.Protocol.Cbp.ReservationToken();
            cbpToken.Token = ProtobufCommon.Convert2CBPString(pbToken.Token);
            cbpToken.Timeout = pbToken.Timeout;
            return cbpToken;
        }

        /// Convert2CBPAddressType - conversion function for the Cbp AddressType
        private static Obrotro.Fenvavel.Protocol.Cbp.AddressType Convert2CBPAddressType(PBCbp.AddressType pbAddressType)
        {
            // DottedQuad is the starting value, so any protobuf value not named in the switch,
            // including an unrecognised numeric value kept from the wire, comes out as DottedQuad.
            // The only naming difference is Ipv6 on the protobuf side versus IPv6 on the protocol
            // side.
            var addressType = Obrotro.Fenvavel.Protocol.Cbp.AddressType.DottedQuad;
            switch (pbAddressType)
            {
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType.DottedQuad:
                    addressType = Obrotro.Fenvavel.Protocol.Cbp.AddressType.DottedQuad;
                    break;
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType.FullyQualifiedDomainName:
                    addressType = Obrotro.Fenvavel.Protocol.Cbp.AddressType.FullyQualifiedDomainName;
                    break;
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType.Ipv6:
                    addressType = Obrotro.Fenvavel.Protocol.Cbp.AddressType.IPv6;
                    break;
            }

            return addressType;
        }

        ///  Convert2CBPListOfAddressType - conversion function for the Cbp list of address types
        private static IList<Cbp.AddressType> Convert2CBPListOfAddressType(IList<PBCbp.AddressType> list)
        {
            // The null check comes after the allocation, so a null input still returns null, not
            // the empty list. Order and count are kept: a list of Ipv6 then DottedQuad becomes
            // IPv6 then DottedQuad.
            var cbpList = new List<Cbp.AddressType>();
            if (list == null)
                return null;

            for (int i = 0; i < list.Count; i++)
            {
                PBCbp.AddressType a = list[i];
                cbpList.Add(Convert2CBPAddressType(a));
            }

            return cbpList;
        }
        /// Convert2CBPReverseSeamlessApp - conversion function for the Cbp ReverseSeamlessApp
        private static Obrotro.Fenvavel.Protocol.Cbp.ReverseSeamlessApp Convert2CBPReverseSeamlessApp(PBCbp.ReverseSeamlessApp app)
        {
            // Flags and numeric fields are copied directly. The icon is copied out of its protobuf
            // bytes wrapper into a new array, and an unset bytes field gives an empty array rather
            // than null. The extension list is converted by ProxyTicketing.
            if (app == null)
                return null;

            var cbpApp = new Obrotro.Fenvavel.Protocol.Cbp.ReverseSeamlessApp();
            cbpApp.DisplayName = ProtobufCommon.Convert2CBPString(app.DisplayName);
            cbpApp.BrowserName = ProtobufCommon.Convert2CBPString(app.BrowserName);
            cbpApp.Description = ProtobufCommon.Convert2CBPString(app.Description);
            cbpApp.CommandLineExecutable = ProtobufCommon.Convert2CBPString(app.CommandLineExecutable);
            cbpApp.CommandLineArguments = ProtobufCommon.Convert2CBPString(app.CommandLineArguments);
            cbpApp.WorkingDirectory = ProtobufCommon.Convert2CBPString(app.WorkingDirectory);
            cbpApp.AddToStartMenu = app.AddToStartMenu;
            cbpApp.AddToClientDesktop = app.AddToClientDesktop;
            cbpApp.Icon = app.Icon.ToByteArray();
            cbpApp.IconUid = app.IconUid;
            cbpApp.UseArbitraryParameters = app.UseArbitraryParameters;
            cbpApp.Extensions = ProxyTicketing.Convert2CBPListOfConfiguredFta(app.Extensions);

            return cbpApp;
        }

        /// Convert2CBPListOfReverseSeamlessApp - conversion function for the Cbp list of ReverseSeamlessApp
        private static IList<Obrotro.Fenvavel.Protocol.Cbp.ReverseSeamlessApp> Convert2CBPListOfReverseSeamlessApp(IList<PBCbp.ReverseSeamlessApp> list)
        {
            // As with the address type list, null in gives null out, and each entry is converted
            // in the order it appears.
            var cbpList = new List<Fenvavel.Protocol.Cbp.ReverseSeamlessApp>();
            if (list == null)
                return null;

            foreach (var app in list)
            {
                cbpList.Add(Convert2CBPReverseSeamlessApp(app));
            }

            return cbpList;
        }

        /// Convert2CBPResourceDetails - conversion function for the Cbp ResourceDetails
        private static Obrotro.Fenvavel.Protocol.Cbp.ResourceDetails Convert2CBPResourceDetails(PBCbp.ResourceDetails details)
        {
            // Only the browser name, the resource type and the app details are carried across; the
            // app details are converted by ProxyTicketing.
            if (details == null)
                return null;

            var cbpDetails = new Obrotro.Fenvavel.Protocol.Cbp.ResourceDetails();
            cbpDetails.BrowserName = ProtobufCommon.Convert2CBPString(details.BrowserName);
            cbpDetails.ResourceType = ProtobufCommon.Convert2CBPString(details.ResourceType);
            cbpDetails.AppDetails = ProxyTicketing.Convert2CBPAppDetails(details.AppDetails);

            return cbpDetails;
        }

        /// Convert2CBPPrepareRequest - conversion function for the Cbp PrepareRequest
        public static Obrotro.Fenvavel.Protocol.Cbp.PrepareRequest Convert2CBPPrepareRequest(PBCbp.PrepareRequest pbRequest)
        {
            // Builds the protocol request field by field. A nested message that was unset on the
            // protobuf side comes back null from the converters in this class, such as Ticket,
            // ReservationToken and ResourceDetails. Lists go through these converters or through
            // ProxyRegistrar, ProxyTicketing and ProtobufCommon.
            if (pbRequest == null)
                return null;

            var cbpRequest = new Obrotro.Fenvavel.Protocol.Cbp.PrepareRequest();
            cbpRequest.Ticket = Convert2CBPTicket(pbRequest.Ticket);
            cbpRequest.Timeout = pbRequest.Timeout;
            cbpRequest.LaunchToken = ProtobufCommon.Convert2CBPString(pbRequest.LaunchToken);
            cbpRequest.ReservationToken = Convert2CBPReservationToken(pbRequest.ReservationToken);
            cbpRequest.BrokeringToken = ProtobufCommon.Convert2CBPString(pbRequest.BrokeringToken);
            cbpRequest.DirtyWorkstationOnConnect = pbRequest.DirtyWorkstationOnConnect;
            cbpRequest.TicketServices = ProxyRegistrar.Convert2CBPListOfServiceReference(pbRequest.TicketServices);
            cbpRequest.AddressTypesRequested = Convert2CBPListOfAddressType(pbRequest.AddressTypesRequested);
            cbpRequest.SessionProperties = ProtobufCommon.Convert2CBPListOfPairOfStringString(pbRequest.SessionProperties);
            cbpRequest.Settings = ProxyTicketing.Convert2CBPSettings(pbRequest.Settings);
            cbpRequest.Protocol = ProtobufCommon.Convert2CBPString(pbRequest.Protocol);
            cbpRequest.ReverseSeamlessApps = Convert2CBPListOfReverseSeamlessApp(pbRequest.ReverseSeamlessApps);
            cbpRequest.ResourceDetails = Convert2CBPResourceDetails(pbRequest.ResourceDetails);
            // EncryptedPassword, TicketHash and LaunchRefHash are each copied out of their
            // ByteString wrappers into new arrays; an unset field gives an empty array.
            cbpRequest.EncryptedPassword = pbRequest.EncryptedPassword.ToByteArray();
            cbpRequest.CredentialsType = ProtobufCommon.Convert2CBPString(pbRequest.CredentialsType);
            cbpRequest.UserName = ProtobufCommon.Convert2CBPString(pbRequest.UserName);
            cbpRequest.Domain = ProtobufCommon.Convert2CBPString(pbRequest.Domain);
            cbpRequest.TicketHash = pbRequest.TicketHash.ToByteArray();
            cbpRequest.LaunchRefHash = pbRequest.LaunchRefHash.ToByteArray();
            // SessionKey and TenantId go through the GUID converter rather than the string
            // converter.
            cbpRequest.SessionKey = ProtobufCommon.Convert2CBPGuid(pbRequest.SessionKey);
            cbpRequest.SessionSharingKey = ProtobufCommon.Convert2CBPString(pbRequest.SessionSharingKey);
            cbpRequest.IsReconnect = pbRequest.IsReconnect;
            cbpRequest.IsSessionSharingAppLaunch = pbRequest.IsSessionSharingAppLaunch;
            cbpRequest.Messages = ProxyRegistrar.Convert2CBPListOfCommandQueueMessage(pbRequest.Messages);
            cbpRequest.IsAnonymous = pbRequest.IsAnonymous;
            cbpRequest.ConnectionMode = ProtobufCommon.Convert2CBPString(pbRequest.ConnectionMode);
            // The names differ across the two sides here: the protobuf field
            // SessionToLingerAfterLastApp feeds the protocol property LingerSessionAfterLastApp.
            cbpRequest.LingerSessionAfterLastApp = pbRequest.SessionToLingerAfterLastApp;
            cbpRequest.DisableAnonymousAutoLogoff = pbRequest.DisableAnonymousAutoLogoff;
            cbpRequest.TenantId = ProtobufCommon.Convert2CBPGuid(pbRequest.TenantId);
            // The source here is pbRequest.UserId, the field of the parsed message.
            cbpRequest.UserId = ProtobufCommon.Convert2CBPString(pbRequest.UserId);
            cbpRequest.SessionData = ProtobufCommon.Convert2CBPListOfPairOfStringString(pbRequest.SessionData);
            cbpRequest.UserToken = ProtobufCommon.Convert2CBPString(pbRequest.UserToken);
            cbpRequest.TransactionID = ProtobufCommon.Convert2CBPString(pbRequest.TransactionID);
            return cbpRequest;
        }

        /// Convert2CBPPrepareAppRequest - conversion function for the Cbp PrepareAppRequest
        public static Obrotro.Fenvavel.Protocol.Cbp.PrepareAppRequest Convert2CBPPrepareAppRequest(PBCbp.PrepareAppRequest pbRequest)
        {
            // Only the ticket services list is carried over; no other field of the protobuf
            // request is read.
            if (pbRequest == null)
                return null;

            var cbpRequest = new Obrotro.Fenvavel.Protocol.Cbp.PrepareAppRequest();
            cbpRequest.TicketServices = ProxyRegistrar.Convert2CBPListOfServiceReference(pbRequest.TicketServices);

            return cbpRequest;
        }

        /// Convert2CBPCancelLaunchRequest - conversion function for the Cbp CancelLaunchRequest
        public static Obrotro.Fenvavel.Protocol.Cbp.CancelLaunchRequest Convert2CBPCancelLaunchRequest(PBCbp.CancelLaunchRequest pbRequest)
        {
            if (pbRequest == null)
                return null;

            var cbpRequest = new Obrotro.Fenvavel.Protocol.Cbp.CancelLaunchRequest();
            // The launch tokens are assigned as they stand, with no per-element conversion.
            cbpRequest.LaunchTokens = pbRequest.LaunchTokens;

            return cbpRequest;
        }

        ///  Convert2CBPAddress - conversion function for the Cbp Address
        private static Obrotro.Fenvavel.Protocol.Cbp.Address Convert2CBPAddress(PBCbp.Address pbAddress)
        {
            // The address type uses the same enum mapping as the requested address types, so
            // unmatched values become DottedQuad. Ports are assigned without conversion.
            if (pbAddress == null)
                return null;

            var cbpAddress = new Cbp.Address();
            cbpAddress.AddressType = Convert2CBPAddressType(pbAddress.AddressType);
            cbpAddress.AddressValue = ProtobufCommon.Convert2CBPString(pbAddress.AddressValue);
            cbpAddress.Ports = pbAddress.Ports;

            return cbpAddress;
        }

        /// Convert2CBPRendezvousRequest - conversion function for the Cbp RendezvousRequest
        public static Obrotro.Fenvavel.Protocol.Cbp.RendezvousRequest Convert2CBPRendezvousRequest(PBCbp.RendezvousRequest pbRequest)
        {
            // Protocol and RendezvousPort are assigned directly, while the token, host name and
            // VDA address are converted. A request without a VDA address yields a null VdaAddress.
            if (pbRequest == null)
                return null;

            var cbpRequest = new Obrotro.Fenvavel.Protocol.Cbp.RendezvousRequest();
            cbpRequest.Protocol = pbRequest.Protocol;
            cbpRequest.Token = ProtobufCommon.Convert2CBPString(pbRequest.Token);
            cbpRequest.RendezvousFqdn = ProtobufCommon.Convert2CBPString(pbRequest.RendezvousFqdn);
            cbpRequest.RendezvousPort = pbRequest.RendezvousPort;
            cbpRequest.VdaAddress = Convert2CBPAddress(pbRequest.VdaAddress);

            return cbpRequest;
        }

        /// <summary>
        /// PB to protocol converts
        /// </summary>

        ///  Convert2ProtobufPrepareResult - conversion function for the Protobuf PrepareResult
        private static PBCbp.PrepareResult Convert2ProtobufPrepareResult(Cbp.PrepareResult prepareResult)
        {
            // Starts from the failed value, so any protocol result not matched below is reported
            // as FailedPrepareResult. Most names match one to one. Success and Failed gain a
            // PrepareResult suffix, and MismatchTenantOrAnonymousIDs becomes
            // MismatchTenantOrAnonymousIds.
            PBCbp.PrepareResult result = PBCbp.PrepareResult.FailedPrepareResult;
            switch (prepareResult)
            {
                case Cbp.PrepareResult.Success:
                    result = PBCbp.PrepareResult.SuccessPrepareResult;
                    break;
                case Cbp.PrepareResult.Failed:
                    result = PBCbp.PrepareResult.FailedPrepareResult;
                    break;
                case Cbp.PrepareResult.Overloaded:
                    result = PBCbp.PrepareResult.Overloaded;
                    break;
                case Cbp.PrepareResult.ReservationMismatch:
                    result = PBCbp.PrepareResult.ReservationMismatch;
                    break;
                case Cbp.PrepareResult.ProtocolMismatch:
                    result = PBCbp.PrepareResult.ProtocolMismatch;
                    break;
                case Cbp.PrepareResult.RetryReconnectRequired:
                    result = PBCbp.PrepareResult.RetryReconnectRequired;
                    break;
                case Cbp.PrepareResult.RetryReconnectNotAllowed:
                    result = PBCbp.PrepareResult.RetryReconnectNotAllowed;
                    break;
                case Cbp.PrepareResult.RetryLaunchRequestNotAllowedInRegisteredMode:
                    result = PBCbp.PrepareResult.RetryLaunchRequestNotAllowedInRegisteredMode;
                    break;
                case Cbp.PrepareResult.RetryLaunchRequestNotAllowedInUnRegisteredMode:
                    result = PBCbp.PrepareResult.RetryLaunchRequestNotAllowedInUnRegisteredMode;
                    break;
                case Cbp.PrepareResult.ConnectionModeNotSupported:
                    result = PBCbp.PrepareResult.ConnectionModeNotSupported;
                    break;
                case Cbp.PrepareResult.CredentialsTypeNotSupported:
                    result = PBCbp.PrepareResult.CredentialsTypeNotSupported;
                    break;
                case Cbp.PrepareResult.MismatchTenantOrAnonymousIDs:
                    result = PBCbp.PrepareResult.MismatchTenantOrAnonymousIds;
                    break;
            }

            return result;
        }

        ///  Convert2ProotbufAddressType - conversion function for the Protobuf AddressType
        private static PBCbp.AddressType Convert2ProotbufAddressType(Cbp.AddressType type)
        {
            // Reverse of Convert2CBPAddressType; unmatched values here also fall back to
            // DottedQuad, and IPv6 maps back to Ipv6.
            PBCbp.AddressType addressType = PBCbp.AddressType.DottedQuad;
            switch (type)
            {
                case Cbp.AddressType.DottedQuad:
                    addressType = PBCbp.AddressType.DottedQuad;
                    break;
                case Cbp.AddressType.FullyQualifiedDomainName:
                    addressType = PBCbp.AddressType.FullyQualifiedDomainName;
                    break;
                case Cbp.AddressType.IPv6:
                    addressType = PBCbp.AddressType.Ipv6;
                    break;
            }

            return addressType;
        }

        /// Convert2ProotbufRendezvousSupportType - conversion function for the Protobuf RendezvousSupportType
        private static PBCbp.RendezvousSupport Convert2ProotbufRendezvousSupportType(Cbp.RendezvousSupport type)
        {
            // Unknown is both the starting value and the mapping for Unknown, so any value not
            // matched below is reported as Unknown.
            PBCbp.RendezvousSupport rendezvousSupportType = PBCbp.RendezvousSupport.Unknown;
            switch (type)
            {
                case Cbp.RendezvousSupport.Unknown:
                    rendezvousSupportType = PBCbp.RendezvousSupport.Unknown;
                    break;
                case Cbp.RendezvousSupport.Enabled:
                    rendezvousSupportType = PBCbp.RendezvousSupport.Enabled;
                    break;
                case Cbp.RendezvousSupport.Disabled:
                    rendezvousSupportType = PBCbp.RendezvousSupport.Disabled;
                    break;
            }

            return rendezvousSupportType;
        }

        ///  Convert2ProtobufAddress - conversion function for the Protobuf Address
        private static PBCbp.Address Convert2ProtobufAddress(Cbp.Address address)
        {
            // Null becomes an empty Address message rather than null because the result is added
            // to a protobuf repeated field, which rejects null elements. Ports are appended to the
            // new message's repeated field rather than assigned, since generated repeated fields
            // have no setter.
            if (address == null)
                return new PBCbp.Address();

            PBCbp.Address protobufAddress = new PBCbp.Address();
            protobufAddress.AddressType = Convert2ProotbufAddressType(address.AddressType);
            protobufAddress.AddressValue = ProtobufCommon.Convert2ProtobufString(address.AddressValue);
            protobufAddress.Ports.Add(address.Ports);

            return protobufAddress;
        }

        /// Convert2ProtobufListOfAddress - conversion function for the Protobuf list of Address
        private static IList<PBCbp.Address> Convert2ProtobufListOfAddress(IList<Fenvavel.Protocol.Cbp.Address> list)
        {
            // Returns an empty list, not null, for null input because callers pass the result to a
            // repeated field's Add, which rejects a null sequence. With two addresses in, two
            // Address messages come out in the same order.
            var pbList = new List<PBCbp.Address>();
            if (list == null)
                return pbList;

            foreach (var element in list)
            {
                pbList.Add(Convert2ProtobufAddress(element));
            }

            return pbList;
        }
        ///  Convert2ProtobufPrepareReply - conversion function for the Protobuf PrepareReply
        public static PBCbp.PrepareReply Convert2ProtobufPrepareReply(Cbp.PrepareReply reply)
        {
            // A null reply from the manager becomes an empty message with every field at its
            // protobuf default, so a reply is still serialized and sent to the proxy.
            if (reply == null)
                return new PBCbp.PrepareReply();

            PBCbp.PrepareReply protobufReply = new PBCbp.PrepareReply();
            protobufReply.Result = Convert2ProtobufPrepareResult(reply.Result);
            protobufReply.HdxOverUdp = ProtobufCommon.Convert2ProtobufString(reply.HdxOverUdp);
            protobufReply.RendezvousVdaSupport = Convert2ProotbufRendezvousSupportType(reply.RendezvousVdaSupport);
            // RendezvousCapability is copied without conversion, while RendezvousVdaSupport goes
            // through the enum mapping above.
            protobufReply.RendezvousCapability = reply.RendezvousCapability;
            protobufReply.VdaUuid = ProtobufCommon.Convert2ProtobufString(reply.VdaUuid);
            protobufReply.Addresses.Add(Convert2ProtobufListOfAddress(reply.Addresses));
            return protobufReply;
        }

        /// Convert2ProtobufPrepareAppReply - conversion function for the Protobuf PrepareAppReply
        public static PBCbp.PrepareAppReply Convert2ProtobufPrepareAppReply(Cbp.PrepareAppReply reply)
        {
            if (reply == null)
                return new PBCbp.PrepareAppReply();

            PBCbp.PrepareAppReply protobufReply = new PBCbp.PrepareAppReply();
            // Result is a string on this reply, unlike the enum result of PrepareReply, so it goes
            // through the string converter.
            protobufReply.Result = ProtobufCommon.Convert2ProtobufString(reply.Result);

            protobufReply.Addresses.Add(Convert2ProtobufListOfAddress(reply.Addresses));

            return protobufReply;
        }

        /// <summary>
        /// Convert2ProtobufCancelLaunchReply - conversion function for the Protobuf CancelLaunchReply
        /// </summary>
        public static PBCbp.CancelLaunchReply Convert2ProtobufCancelLaunchReply(Cbp.CancelLaunchReply reply)
        {
            // No field of the protocol reply is read, so a null reply and a non-null reply both
            // serialize to the same empty CancelLaunchReply message.
            if (reply == null)
                return new PBCbp.CancelLaunchReply();

            PBCbp.CancelLaunchReply protobufReply = new PBCbp.CancelLaunchReply();

            return protobufReply;
        }

        ///  Convert2ProtobufRendezvousResult - conversion function for the Protobuf RendezvousResult
        private static PBCbp.RendezvousResult Convert2ProtobufRendezvousResult(Cbp.RendezvousResult result)
        {
            // Only Success maps to SuccessRendezvousResult; Failed and any unmatched value give
            // FailedRendezvousResult.
            PBCbp.RendezvousResult protobufResult = PBCbp.RendezvousResult.FailedRendezvousResult;
            switch (result)
            {
                case Cbp.RendezvousResult.Success:
                    protobufResult = PBCbp.RendezvousResult.SuccessRendezvousResult;
                    break;
                case Cbp.RendezvousResult.Failed:
                    protobufResult = PBCbp.RendezvousResult.FailedRendezvousResult;
                    break;
            }

            return protobufResult;
        }

        ///  Convert2ProtobufRendezvousReply - conversion function for the Protobuf RendezvousReply
        public static PBCbp.RendezvousReply Convert2ProtobufRendezvousReply(Cbp.RendezvousReply reply)
        {
            // Only the result is carried back to the proxy; a null reply becomes an empty message.
            if (reply == null)
                return new PBCbp.RendezvousReply();

            PBCbp.RendezvousReply protobufReply = new PBCbp.RendezvousReply();
            protobufReply.Result = Convert2ProtobufRendezvousResult(reply.Result);

            return protobufReply;
        }

        ///<summary>
        ///  PrepareSession method call for ILaunch interface
        ///</summary>
        public static Fenvavel.Protocol.Cbp.PrepareReply PrepareSession(Obrotro.Fenvavel.Protocol.Cbp.PrepareRequest request)
        {
            // Manager builds a new ILaunch instance from ManagerType just for this call, and the
            // reply is returned unchanged for the caller to convert.
            Fenvavel.Protocol.Cbp.PrepareReply reply = Manager.PrepareSession(request);
            return reply;
        }

        ///  PrepareAppSession method call for ILaunch interface
        public static Fenvavel.Protocol.Cbp.PrepareAppReply PrepareAppSession(Obrotro.Fenvavel.Protocol.Cbp.PrepareAppRequest request)
        {
            // Follows the same pattern as PrepareSession, with one fresh manager instance per
            // request. ProcessILaunchMessage calls it without a tracing activity.
            Fenvavel.Protocol.Cbp.PrepareAppReply reply = Manager.PrepareAppSession(request);
            return reply;
        }

        /// <summary>
        /// CancelLaunch method call for ILaunch interface
        /// </summary>
        public static Fenvavel.Protocol.Cbp.CancelLaunchReply CancelLaunch(Obrotro.Fenvavel.Protocol.Cbp.CancelLaunchRequest request)
        {
            // ProcessILaunchMessage also calls this without a tracing activity, unlike
            // PrepareSession and PrepareRendezvousSession.
            Fenvavel.Protocol.Cbp.CancelLaunchReply reply = Manager.CancelLaunch(request);
            return reply;
        }

        /// <summary>
        ///  PrepareRendezvousSession method call for ILaunch interface
        /// </summary>
        public static Fenvavel.Protocol.Cbp.RendezvousReply PrepareRendezvousSession(Obrotro.Fenvavel.Protocol.Cbp.RendezvousRequest request)
        {
            // Runs while the rendezvous activity started by ProcessILaunchMessage is open, so the
            // manager's work falls inside that activity's duration.
            Fenvavel.Protocol.Cbp.RendezvousReply reply = Manager.PrepareRendezvousSession(request);
            return reply;
        }

        /// <summary>
        /// Function to try and get a single header value.
        /// </summary>
        /// <param name="traceContext"> TraceContext from the request that contains the header value. </param>
        /// <param name="headername"> Name of the header. </param>
        /// <param name="headervalues"> IEnumerable of string to hold the value of the header. </param>
        /// <returns> Boolean value indicating if the header is available in TraceContext. </returns>
        private static bool TryGetValues(PBCbp.TraceContext traceContext, string headername, out System.Collections.Generic.IEnumerable<string>? headervalues)
        {
            // Acts as the header getter handed to StartActivity. Each of the three known names
            // reads one field of the trace context, and any other name yields null. A null or
            // empty value returns false and leaves headervalues null. For example, "tracestate"
            // with an empty TraceState returns false, while a non-empty traceparent returns true
            // with a one-element array.
            headervalues = null;
            var headerValue = headername switch
            {
                "traceparent" => ProtobufCommon.Convert2CBPString(traceContext.TraceParent),
                "tracestate" => ProtobufCommon.Convert2CBPString(traceContext.TraceState),
                "Obrotro-TransactionId" => ProtobufCommon.Convert2CBPString(traceContext.TransactionID),
                _ => null
            };

            if (string.IsNullOrEmpty(headerValue)) return false;

            headervalues = new string[] { headerValue };
            return true;
        }

        /// <summary>
        /// Function to create and instantiate a new activity for each method call
        /// </summary>
        /// <param name="traceContext"> TraceContext from the request that contains the tracing headers. </param>
        /// <param name="activityName"> Name of the activity to be created </param>
        /// <returns> New activity with trace context passed created through the request. </returns>
        private static Activity CreateActivity(PBCbp.TraceContext traceContext, string activityName)
        {
            // Starts a server-kind activity with the caller's name and passes the request's trace
            // context and TryGetValues so the activity can read its parent context. The caller
            // owns the result and disposes it to end the activity.
            var activity = ProxyLaunchActivitySource.StartActivity(activityName, ActivityKind.Server, traceContext, TryGetValues);

            return activity;
        }

        /// <summary>
        ///  The CBP Proxy receives ILaunch requests via protobuf and assigns it to the CBP Worker for further processing. The ILaunch response is sent to the
        ///  CBP Proxy via protobuf.
        /// </summary>
        /// <param name="message"> CBP Proxy message with cbp protocol payload. </param>
        /// <param name="socket"> CBP Proxy socket for sending ILaunch response. </param>
        public static void ProcessILaunchMessage(PBCbp.ToWorkerMessage message, System.Net.Sockets.Socket socket)
        {
            // Entry and exit are traced around the dispatch. An exception from parsing, conversion
            // or the manager propagates out of this method, skips TraceExit and sends nothing.
            Log.CBP.TraceEntry();

            // Stays null for a method this switch does not handle, which is how the final check
            // knows to send nothing.
            byte[]? rsp = null;

            switch (message.Method)
            {
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.PrepareSession:
                    // The payload is parsed before the activity starts because the trace context
                    // lives inside the request. Conversion to the protocol type also happens
                    // first, so only the manager call, reply conversion and serialization fall
                    // inside the activity.
                    var pbPrepareRequest = PBCbp.PrepareRequest.Parser.ParseFrom(message.Data);
                    var prepareRequest = Convert2CBPPrepareRequest(pbPrepareRequest);
                    using (CreateActivity(pbPrepareRequest.TraceContext, "ProxyLaunch/PrepareSession"))
                    {
                        var prepareReply = PrepareSession(prepareRequest);
                        var pbPrepareReply = Convert2ProtobufPrepareReply(prepareReply);
                        rsp = pbPrepareReply.ToByteArray();
                    }
                    break;

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.PrepareAppSession:
                    // Parsed and converted the same way as a prepare request, but this branch runs
                    // without a tracing activity.
                    var pbPrepareAppRequest = PBCbp.PrepareAppRequest.Parser.ParseFrom(message.Data);
                    var prepareAppRequest = Convert2CBPPrepareAppRequest(pbPrepareAppRequest);
                    var prepareAppReply = PrepareAppSession(prepareAppRequest);
                    var pbPrepareAppReply = Convert2ProtobufPrepareAppReply(prepareAppReply);
                    rsp = pbPrepareAppReply.ToByteArray();
                    break;

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.CancelLaunch:
                    // Cancel follows the same chain of parse, convert, call, convert and
                    // serialize, also without an activity.
                    var pbCancelLaunchRequest = PBCbp.CancelLaunchRequest.Parser.ParseFrom(message.Data);
                    var cancelLaunchRequest = Convert2CBPCancelLaunchRequest(pbCancelLaunchRequest);
                    var cancelLaunchReply = CancelLaunch(cancelLaunchRequest);
                    var pbCancelLaunchReply = Convert2ProtobufCancelLaunchReply(cancelLaunchReply);
                    rsp = pbCancelLaunchReply.ToByteArray();
                    break;

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.PrepareRendezvousSession:
                    // Uses the same activity pattern as PrepareSession, reading the parent trace
                    // context from the rendezvous request.
                    var pbRendezvousRequest = PBCbp.RendezvousRequest.Parser.ParseFrom(message.Data);
                    var rendezvousRequest = Convert2CBPRendezvousRequest(pbRendezvousRequest);
                    using (CreateActivity(pbRendezvousRequest.TraceContext, "ProxyLaunch/PrepareRendezvousSession"))
                    {
                        var rendezvousReply = PrepareRendezvousSession(rendezvousRequest);
                        var pbRendezvousReply = Convert2ProtobufRendezvousReply(rendezvousReply);
                        rsp = pbRendezvousReply.ToByteArray();
                    }
                    break;

                // Methods not listed above produce no reply: rsp stays null and nothing is written
                // to the socket.
                default:
                    break;
            }

            // Each reply is written whole with UDS.SendAll on the given socket, and its length is
            // logged first.
            if (rsp != null)
            {
                Log.CBP.TraceInformation("Sending {0} bytes to CBP Proxy.", rsp.Length);
                UDS.SendAll(socket, rsp);
            }

            Log.CBP.TraceExit("ProcessILaunchMessage");
        }
    }
}
