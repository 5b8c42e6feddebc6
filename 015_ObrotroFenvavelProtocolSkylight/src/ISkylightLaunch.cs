/*
 * Declares the WCF service contract for the launch service. The two prepare operations share one
 * reply type. LogOff, Disconnect and SendMessage each take a request object keyed by a session
 * Guid, and two query operations poll for notifications and session audit records. Every operation
 * lists SkylightFault as its typed fault, in the same namespace that Constants gives the data
 * contracts.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Skylight
{
    /// <summary>
    /// SessionMode.Allowed lets the binding run with or without a transport session; the contract
    /// does not demand one.
    /// </summary>
    [ServiceContract(Namespace = Constants.SkylightLaunchNamespace, SessionMode = SessionMode.Allowed)]
    public interface ISkylightLaunch
    {
        /// <summary>
        /// The FaultContract lets the service throw FaultException&lt;SkylightFault&gt; and lets
        /// clients catch it as a typed fault rather than a generic one.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightPrepareReply PrepareSession(SkylightPrepareRequest request);

        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightPrepareReply PrepareAppSession(SkylightPrepareAppRequest request);

        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightLogoffResult LogOff(SkylightLogoffRequest request);

        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightDisconnectResult Disconnect(SkylightDisconnectRequest request);

        /// <summary>
        /// Takes a bare int instead of a request object, so the timeout travels as a plain
        /// operation parameter in the message body.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightSingleNotificationEvent QuerySingleNotification(int queryTimeoutInMilliSeconds);

        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        IList<SkylightSessionAuditData> QuerySessionAudit();

        [OperationContract]
        [FaultContract(typeof(SkylightFault), Namespace = Constants.SkylightLaunchNamespace)]
        SkylightSendMessageResult SendMessage(SkylightSendMessageRequest request);
    }
}
