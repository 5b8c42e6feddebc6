namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface for the Session Manager Channel
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface ISessionManager
    {
        /// <summary>
        /// Disconnect a user's VDA sessions on the fly.
        /// </summary>
        /// <param name="sessions">The sessions.</param>
        /// <returns>The reply contains failed session IDs</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Disconnect(SessionList sessions);

        /// <summary>
        /// Log off a user's VDA sessions on the fly.
        /// </summary>
        /// <param name="sessions">The sessions.</param>
        /// <returns>The reply contains failed session IDs</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply LogOff(SessionList sessions);

        /// <summary>
        /// Send a message to a user's active VDA sessions on the fly.
        /// </summary>
        /// <param name="sessions">The sessions.</param>
        /// <param name="message">The message.</param>
        /// <returns>The reply contains failed session IDs</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply SendMessage(SessionList sessions, Message message);

        /// <summary>
        /// Reboot the machine.
        /// </summary>
        /// <param name="request">The reboot request.</param>
        /// <returns>The reply contains rebooting state</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        RebootReply Reboot(RebootRequest request);

        /// <summary>
        /// Executes a list of commands specific to a service on the VDA.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="messages">List of messages to be sent to the VDA, each with respective session key specified.</param>
        /// <returns>The reply contains the responses to the messages.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        SynchronousMessageResponseList ExecuteCommands(string serviceName, SynchronousMessageList messages);

        /// <summary>
        /// Re-register a machine.
        /// </summary>
        /// <param name="request">The reregister request.</param>
        /// <returns>The reply contains reregistering state</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        ReRegisterNowReply ReRegisterNow(ReRegisterNowRequest request);

        /// <summary>
        /// Start recording this session.
        /// </summary>
        /// <param name="sessions">the list of sessions on which to invoke the StartRecording.</param>
        /// <param name="notifyUser">Whether to notify the user about the started recording.</param>
        /// <returns>The failed/success list session ID for which the recording failed/started together with recording status.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply StartRecording(SessionList sessions, bool notifyUser);

        /// <summary>
        /// Stop recording this session.
        /// </summary>
        /// <param name="sessions">the list of sessions on which to invoke the StopRecording.</param>
        /// <returns>The failed/success list session ID for which the recording failed/stopped together with recording status.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply StopRecording(SessionList sessions);

        /// <summary>
        /// Gets the recording status of this session.
        /// </summary>
        /// <param name="sessions">the list of sessions for which to get the recording status.</param>
        /// <returns>The failed/success list session ID for which the recording failed/stopped together with recording status.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply GetRecordingStatus(SessionList sessions);
    }
}
