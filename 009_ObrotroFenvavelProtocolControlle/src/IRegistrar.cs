//------------------------------------------------------------------------------
// <summary>
// Service for registering and unregistering trust clients(like StoreFront)
// with the controller.
// </summary>
//------------------------------------------------------------------------------
namespace Obrotro.Fenvavel.Protocol.Controller
{
    using System.ServiceModel;
    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// Service for registering and unregistering trust clients(like StoreFront)
    /// with the controller.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed)]
    public interface IRegistrar
    {
        /// <summary>
        /// Send a probe request to Controller to figure out if the client is a valid registrant.
        /// </summary>
        /// <param name="request">Information on client capabilities and endpoint</param>
        /// <returns>Response indicating inability or ability to register</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Probe(RegisterRequest request);

        /// <summary>
        /// Make a push request to the Controller to register itself or to refresh
        /// pings to the Controller.
        /// </summary>
        /// <param name="request">Information on client capabilities and endpoint</param>
        /// <returns>Response indicating inability or ability to register</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Register(RegisterRequest request);

        /// <summary>
        /// Make a push request to the Controller to register itself or to refresh
        /// pings to the Controller.
        /// </summary>
        /// <param name="request">Information on client capabilities and endpoint</param>
        /// <returns>Response indicating inability or ability to register</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Register2(RegisterRequest2 request);

        /// <summary>
        /// Ping a controller to see it is still alive
        /// </summary>
        /// <param name="id">an empty id of 36 characters</param>
        /// <returns>Response indicating availability</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Ping(string id);

        /// <summary>
        /// Indicate to the Controller that a client wishes to shutdown.
        /// </summary>
        /// <param name="request">Identification information for the client</param>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        void Deregister(DeregisterRequest request);

        /// <summary>
        /// Make a request to the Controller to register itself or to refresh pings to the Controller
        /// </summary>
        /// <param name="request">Information on client capabilities and endpoint</param>
        /// <returns>Request indicating the request worked and passing capabilities</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Ping2Reply Ping2(Ping2Request request);

        /// <summary>
        /// Upload the public key for this trust client to the Controller.
        /// </summary>
        /// <param name="request">Key bits</param>
        /// <returns>Response indicating whether the key was uploaded</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        KeyRegistrationReply RegisterKey(KeyRegistrationRequest request);

        /// <summary>
        /// Upload the public key for this trust client to the Controller.
        /// </summary>
        /// <param name="request">Key bits</param>
        /// <returns>Response indicating whether the key was uploaded</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GctRegistrationReply RegisterGct(GctRegistrationRequest request);

        /// <summary>
        /// Sign a key and cert with the Site Root of Trust.
        /// </summary>
        /// <param name="request">Key to be signed</param>
        /// <returns>Resulting cert</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        KeySignReply SignKey(KeySignRequest request);
    }
}
