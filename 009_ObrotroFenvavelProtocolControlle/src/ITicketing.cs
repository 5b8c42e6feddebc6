//------------------------------------------------------------------------------
// <summary>
// Service for validating tokens and getting the list of servers a trust
// client may use to access published resources. 
// </summary>
//------------------------------------------------------------------------------
namespace Obrotro.Fenvavel.Protocol.Controller
{
    using System.ServiceModel;
    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// Service for validating tokens and getting the list of servers a trust
    /// client may use to access published resources. 
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed)]
    public interface ITicketing
    {
        /// <summary>
        /// Validate a token for access to published  content.  If the token is
        /// valid, return a list of published content.
        /// </summary>
        /// <param name="request">The token being validated</param>
        /// <returns>List of published content the token is allowed access to</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        ValidateReply Validate(ValidateRequest request);

        /// <summary>
        /// Validates a launch request for access a instance.
        /// </summary>
        /// <param name="request">launch request being validated</param>
        /// <returns>validation response</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        ValidateAppReply ValidateApp(ValidateAppRequest request);

        /// <summary>
        /// Requests a list of icons for resources
        /// </summary>
        /// <param name="request">GetIconsRequest Body(Trust->Broker)</param>
        /// <returns>GetIconsReply Body(Broker->Trust)</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetIconsReply GetIcons(GetIconsRequest request);

        /// <summary>
        /// Requests details for a list of resources on a farm
        /// </summary>
        /// <param name="request">GetResourceDetailsRequest Body(Trust->Broker)</param>
        /// <returns>GetResourceDetailsReply Body(Broker->Trust)</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetResourceDetailsReply GetResourceDetails(GetResourceDetailsRequest request);

        /// <summary>
        /// Ask a broker for a list of services provided for an instance of a resource
        /// </summary>
        /// <param name="request">GetServiceDetailsRequest Body(Trust->Broker)</param>
        /// <returns>GetServiceDetailsReply Body(Broker->Trust)</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetServiceDetailsReply GetServiceDetails(GetServiceDetailsRequest request);

        /// <summary>
        /// Cause workspace STA to forward ReversePrepareSession to the TSE.
        /// </summary>
        /// <param name="request">ReversePrepareSessionRequest request.</param>
        /// <returns>ReversePrepareSessionReply(Broker->Trust)</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        ReversePrepareSessionReply ReversePrepareSession(ReversePrepareSessionRequest request);

        /// <summary>
        /// Send an encapsulated call via a controller to the Root of Trust.
        /// </summary>
        /// <param name="request">the ForwardCallToRootOfTrustRequest</param>
        /// <returns>the ForwardCallToRootOfTrustReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        ForwardCallToRootOfTrustReply ForwardCallToRootOfTrust(ForwardCallToRootOfTrustRequest request);
    }
}
