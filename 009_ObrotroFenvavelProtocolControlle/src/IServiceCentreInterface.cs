//------------------------------------------------------------------------------
// <summary>
// IDynamicDataSink Interface
// </summary>
//------------------------------------------------------------------------------
namespace Obrotro.Fenvavel.Protocol.Controller
{
    using System.ServiceModel;
    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// Interface for sending Notifications from the Controller to the Dynamic Data Sink
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed)]
    public interface IDynamicDataSink
    {
        /// <summary>
        /// This operation used from TS Infrastructure to DDSink to send notifications to DDSink
        /// </summary>
        /// <param name="request">Notification Request Data(TS Infrastructure->DDS)</param>
        /// <returns>Notification Reply Body(DDS->TS Infrastructure)</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyReply Notify(NotifyRequest request);
    }

    /// <summary>
    /// Interface offered by CBP to allow clients to send notifications about user and resource state changes.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed)]
    public interface INotifyBroker
    {
        /// <summary>
        /// Notify CBP about a user logging on, allowing CBP to pick an appropriate VDA per configuration.
        /// </summary>
        /// <param name="request">LogonRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Logon(LogonRequest request);

        /// <summary>
        /// Notify CBP about a user logging on, allowing CBP to pick an appropriate VDA per configuration.
        /// </summary>
        /// <param name="request">LogonRequest2 Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Logon2(LogonRequest2 request);

        /// <summary>
        /// Notify CBP that a user has completed the logon process on his machine.
        /// </summary>
        /// <param name="request">LogonCompleteRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply LogonComplete(LogonCompleteRequest request);

        /// <summary>
        /// Notify CBP that the user has disconnected from the machine that he had logged into earlier.
        /// </summary>
        /// <param name="request">DisconnectRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Disconnect(DisconnectRequest request);

        /// <summary>
        /// Notify CBP that the user has reconnected to the machine that he had disconnected from earlier.
        /// </summary>
        /// <param name="request">ReconnectRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Reconnect(ReconnectRequest request);

        /// <summary>
        /// Notify CBP that the user has reconnected to the machine that he had disconnected from earlier.
        /// </summary>
        /// <param name="request">ReconnectRequest2 Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Reconnect2(ReconnectRequest2 request);

        /// <summary>
        /// Notify CBP that the user is logging off from an existing session. Pre-dates
        /// LogOff which has dependent requests.
        /// </summary>
        /// <param name="request">PreLogoffRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply PreLogoff(PreLogoffRequest request);

        /// <summary>
        /// Notify CBP that a user has shut down his endpoint, abnormally terminating
        /// the connection.
        /// </summary>
        /// <param name="request">TerminationRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply Terminated(TerminatedRequest request);

        /// <summary>
        /// Notify CBP that local application changes were made.
        /// </summary>
        /// <param name="request">AppChangeRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply AppChange(AppChangeRequest request);

        /// <summary>
        /// Notify CBP about generic user events like File Type Association and New Content Publish
        /// </summary>
        /// <param name="request">UserNotifyRequest Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply UserNotify(UserNotifyRequest request);

        /// <summary>
        /// Notify CBP about generic user events like File Type Association and New Content Publish
        /// </summary>
        /// <param name="request">UserNotifyRequest2 Body(Trust->CBP)</param>
        /// <returns>NotifyBrokerReply</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        NotifyBrokerReply UserNotify2(UserNotifyRequest2 request);
    }
}
