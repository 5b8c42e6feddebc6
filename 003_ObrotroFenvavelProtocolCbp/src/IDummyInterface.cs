using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    /// <summary>
    /// This contract exists so that every message, result and code type appears as an operation
    /// parameter; WCF then exports each one into the contract's metadata and makes it known to the
    /// serializer. Each type must be listed here, or it will not be known on the wire.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public interface IDummyInterface
    {
        /// <summary>
        /// The operations carry the types and do no work. Each takes one parameter and returns
        /// void, so adding a type to the contract means adding one more method of this shape.
        /// </summary>
        [OperationContract]
        void useFaultHelper(Fault Fault);
        [OperationContract]
        void useSetRequestHelper(SetRequest SetRequest);
        [OperationContract]
        void useProtocolSettingsHelper(ProtocolSettings ProtocolSettings);
        [OperationContract]
        void useWorkerSettingsHelper(WorkerSettings WorkerSettings);
        [OperationContract]
        void usePolicyDefinitionHelper(PolicyDefinition PolicyDefinition);
        [OperationContract]
        void useSiteInformationHelper(SiteInformation SiteInformation);
        [OperationContract]
        void useRoTPublicKeysHelper(RoTPublicKeys RoTPublicKeys);
        [OperationContract]
        void useQueryExpressionHelper(QueryExpression QueryExpression);
        [OperationContract]
        void useGetRequestHelper(GetRequest GetRequest);
        [OperationContract]
        void useGetReplyHelper(GetReply GetReply);
        [OperationContract]
        void useNotifyRequestHelper(NotifyRequest NotifyRequest);
        [OperationContract]
        void useNotifyReplyHelper(NotifyReply NotifyReply);
        [OperationContract]
        void useReservationTokenHelper(ReservationToken ReservationToken);
        [OperationContract]
        void useResourceDetailsHelper(ResourceDetails ResourceDetails);
        [OperationContract]
        void useReverseSeamlessAppHelper(ReverseSeamlessApp ReverseSeamlessApp);
        [OperationContract]
        void useReverseSeamlessAppListHelper(ReverseSeamlessAppList ReverseSeamlessAppList);
        [OperationContract]
        void usePrepareRequestHelper(PrepareRequest PrepareRequest);
        [OperationContract]
        void useAddressHelper(Address Address);
        [OperationContract]
        void usePrepareReplyHelper(PrepareReply PrepareReply);
        [OperationContract]
        void usePrepareAppRequestHelper(PrepareAppRequest PrepareAppRequest);
        [OperationContract]
        void usePrepareAppReplyHelper(PrepareAppReply PrepareAppReply);
        [OperationContract]
        void useCancelLaunchRequestHelper(CancelLaunchRequest CancelLaunchRequest);
        [OperationContract]
        void useCancelLaunchReplyHelper(CancelLaunchReply CancelLaunchReply);
        [OperationContract]
        void useRendezvousRequestHelper(RendezvousRequest RendezvousRequest);
        [OperationContract]
        void useRendezvousReplyHelper(RendezvousReply RendezvousReply);
        [OperationContract]
        void useSessionApplicationHelper(SessionApplication SessionApplication);
        [OperationContract]
        void useNotifyBrokerReplyHelper(NotifyBrokerReply NotifyBrokerReply);
        [OperationContract]
        void useLogonRequestHelper(LogonRequest LogonRequest);
        /// <summary>
        /// The numbered variants sit beside their originals rather than replacing them, so both
        /// shapes stay known to the serializer.
        /// </summary>
        [OperationContract]
        void useLogonRequest2Helper(LogonRequest2 LogonRequest2);
        [OperationContract]
        void useLogonCompleteRequestHelper(LogonCompleteRequest LogonCompleteRequest);
        [OperationContract]
        void useDisconnectRequestHelper(DisconnectRequest DisconnectRequest);
        [OperationContract]
        void useReconnectRequestHelper(ReconnectRequest ReconnectRequest);
        [OperationContract]
        void useReconnectRequest2Helper(ReconnectRequest2 ReconnectRequest2);
        [OperationContract]
        void usePreLogoffRequestHelper(PreLogoffRequest PreLogoffRequest);
        [OperationContract]
        void useTerminatedRequestHelper(TerminatedRequest TerminatedRequest);
        [OperationContract]
        void useAppChangeRequestHelper(AppChangeRequest AppChangeRequest);
        [OperationContract]
        void useUserNotifyRequestHelper(UserNotifyRequest UserNotifyRequest);
        [OperationContract]
        void useUserNotifyRequest2Helper(UserNotifyRequest2 UserNotifyRequest2);
        [OperationContract]
        void useQueryAllSessionsRequestHelper(QueryAllSessionsRequest QueryAllSessionsRequest);
        [OperationContract]
        void useQueryAllSessionsReplyHelper(QueryAllSessionsReply QueryAllSessionsReply);
        [OperationContract]
        void useQueryAllSessionsReply2Helper(QueryAllSessionsReply2 QueryAllSessionsReply2);
        [OperationContract]
        void useSessionDataHelper(SessionData SessionData);
        [OperationContract]
        void useSessionData2Helper(SessionData2 SessionData2);
        [OperationContract]
        void useQueryUsersRequestHelper(QueryUsersRequest QueryUsersRequest);
        [OperationContract]
        void useQueryUsersReplyHelper(QueryUsersReply QueryUsersReply);
        [OperationContract]
        void useQueryAllFtasRequestHelper(QueryAllFtasRequest QueryAllFtasRequest);
        [OperationContract]
        void useQueryAllFtasReplyHelper(QueryAllFtasReply QueryAllFtasReply);
        [OperationContract]
        void useFtaExtensionHelper(FtaExtension FtaExtension);
        [OperationContract]
        void useFtaFileTypeHelper(FtaFileType FtaFileType);
        [OperationContract]
        void useQueryAllStartMenuShortcutsRequestHelper(QueryAllStartMenuShortcutsRequest QueryAllStartMenuShortcutsRequest);
        [OperationContract]
        void useQueryAllStartMenuShortcutsReplyHelper(QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcutsReply);
        [OperationContract]
        void useStartMenuShortcutHelper(StartMenuShortcut StartMenuShortcut);
        [OperationContract]
        void useQueryStartMenuShortcutIconRequestHelper(QueryStartMenuShortcutIconRequest QueryStartMenuShortcutIconRequest);
        [OperationContract]
        void useQueryStartMenuShortcutIconReplyHelper(QueryStartMenuShortcutIconReply QueryStartMenuShortcutIconReply);
        [OperationContract]
        void useEndpointReferenceHelper(EndpointReference EndpointReference);
        [OperationContract]
        void useServiceReferenceHelper(ServiceReference ServiceReference);
        [OperationContract]
        void useCapabilityDescriptionHelper(CapabilityDescription CapabilityDescription);
        [OperationContract]
        void useRegisterRequestHelper(RegisterRequest RegisterRequest);
        [OperationContract]
        void useRegisterRequest2Helper(RegisterRequest2 RegisterRequest2);
        [OperationContract]
        void useDeregisterRequestHelper(DeregisterRequest DeregisterRequest);
        [OperationContract]
        void useLoadRuleIndexHelper(LoadRuleIndex LoadRuleIndex);
        [OperationContract]
        void useVdaInfoHelper(VdaInfo VdaInfo);
        [OperationContract]
        void useKeyValidationRequestHelper(KeyValidationRequest KeyValidationRequest);
        [OperationContract]
        void useKeyValidationResultHelper(KeyValidationResult KeyValidationResult);
        [OperationContract]
        void usePing2RequestHelper(Ping2Request Ping2Request);
        [OperationContract]
        void usePing2ReplyHelper(Ping2Reply Ping2Reply);
        [OperationContract]
        void useCommandQueueMessageHelper(CommandQueueMessage CommandQueueMessage);
        [OperationContract]
        void useKeyRegistrationRequestHelper(KeyRegistrationRequest KeyRegistrationRequest);
        [OperationContract]
        void useKeyRegistrationReplyHelper(KeyRegistrationReply KeyRegistrationReply);
        [OperationContract]
        void useGctRegistrationRequestHelper(GctRegistrationRequest GctRegistrationRequest);
        [OperationContract]
        void useGctRegistrationReplyHelper(GctRegistrationReply GctRegistrationReply);
        [OperationContract]
        void useKeySignRequestHelper(KeySignRequest KeySignRequest);
        [OperationContract]
        void useKeySignReplyHelper(KeySignReply KeySignReply);
        [OperationContract]
        void useSessionListHelper(SessionList SessionList);
        /// <summary>
        /// This Message is the type declared in this namespace. In this file it is not
        /// System.ServiceModel.Channels.Message, which has the same simple name, and the two should
        /// not be confused.
        /// </summary>
        [OperationContract]
        void useMessageHelper(Message Message);
        [OperationContract]
        void useRebootRequestHelper(RebootRequest RebootRequest);
        [OperationContract]
        void useRebootReplyHelper(RebootReply RebootReply);
        [OperationContract]
        void useReRegisterNowRequestHelper(ReRegisterNowRequest ReRegisterNowRequest);
        [OperationContract]
        void useReRegisterNowReplyHelper(ReRegisterNowReply ReRegisterNowReply);
        [OperationContract]
        void useSynchronousMessageHelper(SynchronousMessage SynchronousMessage);
        [OperationContract]
        void useSynchronousMessageListHelper(SynchronousMessageList SynchronousMessageList);
        [OperationContract]
        void useSynchronousMessageResponseHelper(SynchronousMessageResponse SynchronousMessageResponse);
        [OperationContract]
        void useSynchronousMessageResponseListHelper(SynchronousMessageResponseList SynchronousMessageResponseList);
        [OperationContract]
        void useCredentialsHelper(Credentials Credentials);
        [OperationContract]
        void useValidateReplyHelper(ValidateReply ValidateReply);
        [OperationContract]
        void useValidateRequestHelper(ValidateRequest ValidateRequest);
        [OperationContract]
        void useClientConnectionInfoHelper(ClientConnectionInfo ClientConnectionInfo);
        [OperationContract]
        void useWorkerConnectionInfoHelper(WorkerConnectionInfo WorkerConnectionInfo);
        [OperationContract]
        void useTicketHelper(Ticket Ticket);
        [OperationContract]
        void useValidateAppRequestHelper(ValidateAppRequest ValidateAppRequest);
        [OperationContract]
        void useConfiguredFtaHelper(ConfiguredFta ConfiguredFta);
        [OperationContract]
        void useAppLaunchInfoHelper(AppLaunchInfo AppLaunchInfo);
        [OperationContract]
        void useValidateAppReplyHelper(ValidateAppReply ValidateAppReply);
        [OperationContract]
        void useGetResourceDetailsRequestHelper(GetResourceDetailsRequest GetResourceDetailsRequest);
        [OperationContract]
        void useGetResourceDetailsReplyHelper(GetResourceDetailsReply GetResourceDetailsReply);
        [OperationContract]
        void useAppDetailsHelper(AppDetails AppDetails);
        [OperationContract]
        void useGetIconsRequestHelper(GetIconsRequest GetIconsRequest);
        [OperationContract]
        void useGetIconsReplyHelper(GetIconsReply GetIconsReply);
        [OperationContract]
        void useGetServiceDetailsRequestHelper(GetServiceDetailsRequest GetServiceDetailsRequest);
        [OperationContract]
        void useGetServiceDetailsReplyHelper(GetServiceDetailsReply GetServiceDetailsReply);
        [OperationContract]
        void useVdaLeaseSettingsHelper(VdaLeaseSettings VdaLeaseSettings);
        [OperationContract]
        void useReversePrepareSessionRequestHelper(ReversePrepareSessionRequest ReversePrepareSessionRequest);
        [OperationContract]
        void useReversePrepareSessionReplyHelper(ReversePrepareSessionReply ReversePrepareSessionReply);
        [OperationContract]
        void useRotServiceRequestHelper(RotServiceRequest RotServiceRequest);
        [OperationContract]
        void useForwardCallToRootOfTrustRequestHelper(ForwardCallToRootOfTrustRequest ForwardCallToRootOfTrustRequest);
        [OperationContract]
        void useForwardCallToRootOfTrustReplyHelper(ForwardCallToRootOfTrustReply ForwardCallToRootOfTrustReply);
        /// <summary>
        /// The enums from here to the end of the interface are listed so that their names are
        /// exported as well as the message types. An enum used only inside a message would still
        /// need to be known, and listing it here guarantees that.
        /// </summary>
        [OperationContract]
        void useSetResultHelper(SetResult SetResult);
        [OperationContract]
        void usePolicyScopeHelper(PolicyScope PolicyScope);
        [OperationContract]
        void useAddressTypeHelper(AddressType AddressType);
        [OperationContract]
        void useHdxOverUdpHelper(HdxOverUdp HdxOverUdp);
        [OperationContract]
        void usePrepareResultHelper(PrepareResult PrepareResult);
        [OperationContract]
        void useExtendedPrepareFailResultHelper(ExtendedPrepareFailResult ExtendedPrepareFailResult);
        [OperationContract]
        void useRendezvousSupportHelper(RendezvousSupport RendezvousSupport);
        [OperationContract]
        void useRendezvousResultHelper(RendezvousResult RendezvousResult);
        [OperationContract]
        void useRegisterReasonHelper(RegisterReason RegisterReason);
        [OperationContract]
        void useDeregisterReasonHelper(DeregisterReason DeregisterReason);
        [OperationContract]
        void useCapabilityHelper(Capability Capability);
        [OperationContract]
        void useKeyValidationResultResultHelper(KeyValidationResultResult KeyValidationResultResult);
        [OperationContract]
        void useKeyRegistrationReplyResultHelper(KeyRegistrationReplyResult KeyRegistrationReplyResult);
        [OperationContract]
        void useGctRegistrationReplyResultHelper(GctRegistrationReplyResult GctRegistrationReplyResult);
        [OperationContract]
        void useKeySignReplyResultHelper(KeySignReplyResult KeySignReplyResult);
        [OperationContract]
        void useAzureADJoinedModeHelper(AzureADJoinedMode AzureADJoinedMode);
        [OperationContract]
        void useMessageStyleHelper(MessageStyle MessageStyle);
        [OperationContract]
        void useSuccessStatusHelper(SuccessStatus SuccessStatus);
        [OperationContract]
        void useConnectionProtocolHelper(ConnectionProtocol ConnectionProtocol);
        [OperationContract]
        void useValidateResultHelper(ValidateResult ValidateResult);
        [OperationContract]
        void useServiceDetailsResultHelper(ServiceDetailsResult ServiceDetailsResult);
        [OperationContract]
        void useReversePrepareSessionResultHelper(ReversePrepareSessionResult ReversePrepareSessionResult);
        [OperationContract]
        void useForwardCallToRootOfTrustResultHelper(ForwardCallToRootOfTrustResult ForwardCallToRootOfTrustResult);
    }

    /// <summary>
    /// This enum has no DataContract attribute, so the serializer handles it by its member names.
    /// Renaming a member changes what goes on the wire. Ordinals run 0 to 2 in declaration order,
    /// so reordering the members changes any stored or cast integer values.
    /// </summary>
    public enum KeyRegistrationReplyResult
    {
        InternalError,
        TrustError,
        Successful
    }

    /// <summary>
    /// Ordinals run 0 to 2 in declaration order. This enum, like KeyRegistrationReplyResult, has no
    /// DataContract attribute, so member names are what is serialized.
    /// </summary>
    public enum KeySignReplyResult
    {
        InternalError,
        ExternalError,
        Successful
    }

    /// <summary>
    /// This enum has no DataContract attribute. Successful is last, with value 3, so a
    /// default-initialized value of 0 reads as TrustError rather than success.
    /// </summary>
    public enum KeyValidationResultResult
    {
        TrustError,
        KeyNotFound,
        KeyNotMatched,
        Successful
    }
    /// <summary>
    /// The values are the icon and button flags of the Win32 MessageBox style, so a receiver can
    /// pass them straight through. None of the members is 0, so a default-initialized MessageStyle
    /// matches no member.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum MessageStyle
    {
        /// <summary>
        /// MB_ICONERROR | MB_OK 
        /// </summary>
        [EnumMember]
        Critical = 0x10,
        /// <summary>
        /// MB_ICONQUESTION
        /// </summary>
        [EnumMember]
        Question = 0x20,
        /// <summary>
        /// MB_ICONWARNING | MB_OK 
        /// </summary>
        [EnumMember]
        Exclamation = 0x30,
        /// <summary>
        /// MB_ICONINFORMATION | MB_OK 
        /// </summary>
        [EnumMember]
        Information = 0x40
    }

    /// <summary>
    /// The values are fixed explicitly. Both is 2, a value of its own, and not the bitwise OR of
    /// Computer (0) and User (1).
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum PolicyScope
    {
        [EnumMember]
        Computer = 0,
        [EnumMember]
        User = 1,
        [EnumMember]
        Both = 2,
    }
    /// <summary>
    /// Members are implicitly numbered in declaration order, with Success as 0. New results must
    /// only be appended, so that existing numeric values keep their meaning.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum PrepareResult
    {
        [EnumMember]
        Success,                                  // normal result
        [EnumMember]
        Failed,                                   // general failure
        [EnumMember]
        Overloaded,                               // this VDA is not ready to accept a new session
        [EnumMember]
        ReservationMismatch,                      // token doesn't match.  Which is allowed depends on the reservation type
        [EnumMember]
        ProtocolMismatch,                         // VDA does not have HDX running with compatible version
        [EnumMember]
        RetryReconnectRequired,                   // If the HDX attempt fails and Prepare is called again for the same address it must be a reconnect
        [EnumMember]
        RetryReconnectNotAllowed,                 // If the HDX attempt fails and Prepare is called again for the same address it must NOT be a reconnect
        /// <summary>
        /// This value and the next one report a launch request that arrived in a registration state
        /// that does not allow it.
        /// </summary>
        [EnumMember]
        RetryLaunchRequestNotAllowedInRegisteredMode, // Detect implementation failures when broker doesn't correctly  implement the broker state machine
        [EnumMember]
        RetryLaunchRequestNotAllowedInUnRegisteredMode, // ditto
        /// <summary>
        /// An error indicates that the client did not setup properly. e.g. EUEM is not enabled
        /// </summary>
        [EnumMember]
        ConnectionModeNotSupported, // Connection mode is not supported. e.g. EUEM is not enabled
        /// <summary>
        /// An error indicates the credentials type is not supported. e.g. SAML is not supported.
        /// </summary>
        [EnumMember]
        CredentialsTypeNotSupported,
        /// <summary>
        /// An error indicates that the TenantId or AnonymousSessionId is mismatched in Broker and VDA.
        /// The return error comes from Broker requirement.
        /// </summary>
        [EnumMember]
        MismatchTenantOrAnonymousIDs
    }
    /// <summary>
    /// The explicit values keep the numbering stable even if members are reordered in the source.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum RegisterReason
    {
        [EnumMember]
        Startup = 0,
        [EnumMember]
        Redirected = 1,
        [EnumMember]
        Failover = 2,
        [EnumMember]
        DataChanged = 3,
        [EnumMember]
        BrokerRequested = 4
    }

    /// <summary>
    /// These are plain string constants rather than an enum. Each value equals its own name, so the
    /// text sent on the wire matches the constant's identifier.
    /// </summary>
    public static class RegistrationRejectionCode
    {
        /// <summary>
        /// Renaming a constant here is safe as long as its string value stays the same, because the
        /// value is what is compared on the wire.
        /// </summary>
        public const String IncompatibleVersion = "IncompatibleVersion";

        /// <summary>
        /// Occurs when the Delivery Controller rejects the VDA registration due to incompatible VDA functional level.
        /// </summary>
        public const String IncompatibleFunctionalLevel = "IncompatibleFunctionalLevel";

        /// <summary>
        /// Occurs when some components under broker machine detect an unexpected behavior, which indicates a communication problem between Delivery Controller and the broker database.
        /// </summary>
        public const String BrokerProxyCommunicationFailure = "BrokerProxyCommunicationFailure";

        /// <summary>
        /// Occurs when the Delivery Controller can not identify this VDA machine. This problem often indicates there is a communication problem between the Delivery Controller and the broker database.
        /// </summary>
        public const String VdaProxyCommunicationFailure = "VdaProxyCommunicationFailure";
    }

    /// <summary>
    /// Success also covers retryable errors from the best-effort server, so it does not on its own
    /// mean that rendezvous completed.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum RendezvousResult
    {
        /// <summary>
        /// Rendezvous was successful or received a retryable error from the best effort Rendezvous protocol server
        /// </summary>
        [EnumMember]
        Success,
        /// <summary>
        /// Encountered a fatal error from the best effort Rendezvous protocol server
        /// </summary>
        [EnumMember]
        Failed
    }
    /// <summary>
    /// Unknown is 0 and therefore the default, so a value that is never set reads as "not
    /// supported" rather than enabled.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum RendezvousSupport
    {
        /// <summary>
        /// HDX-RTC version is older than 4.5 or Unsupported HDX-RTC version sent in Version Request
        /// For a Post 7.9 build, Broker sets this flag if Version Request for RTC is isDR    
        /// 0  Rendezvous not supported i.e., RTC Version is older than 4.5 for a Post 7.9 Release
        /// 1  Rendezvous disabled by policy or State
        /// 2  HDX-RTC Rendezvous supported and enabled
        /// </summary>
        [EnumMember]
        Unknown,
        /// <summary>
        /// Disabled by the policy or it is set in CtxKeys by RDPA in registry
        /// </summary>
        [EnumMember]
        Disabled,
        /// <summary>
        /// HDX-RTC Rendezvous is "Supported and Enabled" ie  either 
        /// 1. Set in CtxKeys by RDPA in registry or 
        /// 2. Set by [CTXRTC]RtcVersion1 in ControlChannel Parameters
        /// </summary>
        [EnumMember]
        Enabled
    }
    /// <summary>
    /// Succeeded is 0, so a default-initialized reply reads as success unless Failed is set
    /// explicitly.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum ReversePrepareSessionResult
    {
        [EnumMember]
        Succeeded,     // normal result
        [EnumMember]
        Failed        // some kind of failure   
    }
    /// <summary>
    /// This enum has no DataContract attribute, so the EnumMember attributes here do not take
    /// effect through a data contract on the enum. Each Description text matches its member name.
    /// </summary>
    public enum ServiceDetailsResult
    {
        /// <summary>
        /// The service request is executed successfully and some expected fields of the data are returned. We accept the data.
        /// </summary>
        [EnumMember]
        [Description("Successful")]
        Successful,
        /// <summary>
        /// The service request is failed because external request problem. For example, the KMS is unreachable.
        /// </summary>
        [EnumMember]
        [Description("ExternalRequestFailed")]
        ExternalRequestFailed,
        /// <summary>
        /// The service request is failed because internal error. For example, unexpected exception happens in JWS service.
        /// </summary>
        [EnumMember]
        [Description("InternalError")]
        InternalError,
        /// <summary>
        /// The service request has an unknown status. It may because of normal successful result with unexpected fields or weird unknown error. In this case, the result data is discarded.
        /// </summary>
        [EnumMember]
        [Description("Unknown")]
        Unknown
    }

    /// <summary>
    /// Success is 0, so an unset result defaults to Success. Rejected is the catch-all for failures
    /// not covered by the more specific codes.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum SetResult
    {
        [EnumMember]
        Success,             // setting was applied
        [EnumMember]
        InvalidFormat,       // the requested setting does not exist or is not acceptable for the requested concept, or the specified value was not valid for the specified setting.
        [EnumMember]
        DeniedByLocalPolicy, // a local policy setting does not allow Delivery Controller control over the requested setting
        [EnumMember]
        Rejected             // non-specific failure
    }

    /// <summary>
    /// InvalidCommand is kept separate from Fail: it reports a command that was not recognized or
    /// accepted, not one that ran and hit errors.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum SuccessStatus
    {
        [EnumMember]
        Ok,                  // command completed successfully
        [EnumMember]
        Fail,                // command completed with errors
        [EnumMember]
        InvalidCommand,
        [EnumMember]
        CommunicationFailure // the command could not be delivered (e.g. to a plug-in)
    }

    /// <summary>
    /// Allow is 0, so an unset ValidateResult reads as allowed.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum ValidateResult
    {
        [EnumMember]
        Allow,                // normal result
        [EnumMember]
        Deny,                 // user access denied
        /// <summary>
        /// Unlicensed is kept separate from Deny so that a licensing refusal can be reported apart
        /// from an access denial.
        /// </summary>
        [EnumMember]
        Unlicensed            // multisession acces but no license
    }
}
