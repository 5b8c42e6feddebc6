namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface for the Launch channel, used to broker a session on the VDA
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface ILaunch
    {
        /// <summary>
        /// Prepare a session for desktop launch scenario. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The reply contains session key</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        PrepareReply PrepareSession(PrepareRequest request);

        /// <summary>
        /// Prepare a session for seamless/store launch scenario. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The reply contains session key</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        PrepareAppReply PrepareAppSession(PrepareAppRequest request);

        /// <summary>
        /// Service launch to stop a launch. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The reply contains session key</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        CancelLaunchReply CancelLaunch(CancelLaunchRequest request);

        /// <summary>
        /// Prepare a session for general rendezvous channel (not specific to either remote assistance or collaboration). 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>A reply indicating failure/success of preparing the session.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        RendezvousReply PrepareRendezvousSession(RendezvousRequest request);
    }
}
