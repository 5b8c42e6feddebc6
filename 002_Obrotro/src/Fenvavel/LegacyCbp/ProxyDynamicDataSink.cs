/*
 * Acts as a dynamic-data sink that forwards each Notify call to the broker. The request is
 * converted to a legacy protobuf NotifyRequest, tagged with the service references given to the
 * constructor, and sent through UDS.SendtoBroker. The broker's NotifyReply is then converted back.
 * The caller gets null when no response arrives or the reply bytes cannot be parsed.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Obrotro.Fenvavel.Protocol .Controller;
using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.LegacyCbp
{
    
    /// <summary>
    /// Each instance is bound to one set of service references, and those references are attached
    /// to every Notify it forwards.
    /// </summary>
    public class ProxyDynamicDataSink : IDynamicDataSink
    {
        /// <summary>
        /// Holds the list passed to the constructor, not a copy, and is converted afresh on each
        /// Notify; a null list is stored as it is.
        /// </summary>
        private IList<Protocol .Cbp .ServiceReference> m_ServiceReferences = null;
        /// <summary>
        /// Creates ProxyDataSink
        /// </summary>
        /// <param name="servicesReferences">A List of service references</param>
        public ProxyDynamicDataSink(IList<Protocol .Cbp .ServiceReference> servicesReferences)
        {
            m_ServiceReferences = servicesReferences;
        }

        /// <summary>
        /// Convert Protocol.Cbp.NotifyRequest to NotifyRequest
        /// </summary>
        /// <param name="request">The notifyRequest to be sent to the broker</param>
        /// <returns>NotifyRequest</returns>
        public static NotifyRequest Convert2ProtobufNotifyRequest(Protocol .Cbp .NotifyRequest request)
        {
            if (request == null)
            {
                // A null request becomes an empty NotifyRequest, so Notify can still attach the
                // services and send it.
                return new NotifyRequest();
            }
            var pbRequest = new NotifyRequest()
            {
                QueryId = ProtobufCommon.Convert2ProtobufString(request.QueryId),
                ControllerData = ProtobufCommon.Convert2ProtobufString(request.ControllerData),
                TimeStamp = ProtobufCommon.Convert2ProtobufString(request.TimeStamp),
                PreviousTimeStamp  = ProtobufCommon.Convert2ProtobufString(request.PreviousTimeStamp )
            };
            // Properties is a generated repeated field with no setter, so the pairs are added
            // rather than assigned.
            pbRequest.Properties.Add(ProtobufCommon.Convert2ProtobufListOfPairOfStringString(request.Properties));
            return pbRequest;
        }

        /// <summary>
        /// Convert NotifyReply to Protocol.Cbp.NotifyReply
        /// </summary>
        /// <param name="reply">The notifyReply sent by the broker</param>
        /// <returns>Protocol.Cbp.NotifyReply</returns>
        public static Protocol .Cbp .NotifyReply Convert2CBPNotifyReply(NotifyReply reply)
        {
            // Only CancelRegistration and KeepAlivePeriod are carried over, through the
            // NotifyReply constructor; a null reply stays null.
            return reply == null ? null : new Protocol .Cbp .NotifyReply(cancelRegistration: reply.CancelRegistration, keepAlivePeriod: reply.KeepAlivePeriod);
        }

        /// <summary>
        /// The Notify call received over CBP
        /// </summary>
        /// <param name="request">The Protocol.Cbp.NotifyRequest from the client</param>
        /// <returns>Protocol.Cbp.NotifyReply</returns>
        public Protocol .Cbp .NotifyReply Notify(Protocol .Cbp .NotifyRequest request)
        {
            Protocol .Cbp .NotifyReply cbpReply = null;
            var pbRequest = Convert2ProtobufNotifyRequest(request);
            pbRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));
            // The request is wrapped as a ControllerInterface.IdynamicDataSink Notify message; the
            // broker's answer comes back as a worker message whose Data holds the reply bytes.
            var response = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage( ControllerInterface.IdynamicDataSink, ControllerMethod.Notify, pbRequest.ToByteString()));

            // A null response returns null to the caller in place of a reply.
            if (response == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return cbpReply;
            }
            // Only InvalidProtocolBufferException is caught: the error is logged and the reply
            // stays null. Any other exception propagates to the caller.
            try
            {
                var pbReply = NotifyReply.Parser.ParseFrom(response.Data);
                cbpReply = Convert2CBPNotifyReply(pbReply);
            }
            catch (Google.Protobuf.InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }
            return cbpReply;
        }
    }
}
