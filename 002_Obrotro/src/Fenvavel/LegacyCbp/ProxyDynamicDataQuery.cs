/*
 * Bridges the legacy CBP dynamic-data Get call to a query manager. ProcessIDynamicDataQueryMessage
 * parses a legacy GetRequest and converts it to Protocol.Cbp form, with sink service references
 * converted by ProxyRegistrar. It then calls Get on a manager built from ManagerType and converts
 * the reply back to a legacy GetReply, which is written to the socket. ManagerType must be set
 * before the first message, because every read of Manager creates a new instance from it.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Net.Sockets;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public class ProxyDynamicDataQuery
    {
        public static Type ManagerType { get; set; }

        /// <summary>
        /// Provide an interface to DesktopManager
        /// </summary>
        public static Protocol.Worker.IDynamicDataQuery Manager
        {
            get
            {
                // A new instance is created on every read; the result is null if the created
                // object does not implement IDynamicDataQuery.
                return Activator.CreateInstance(ManagerType) as Protocol.Worker.IDynamicDataQuery;
            }
        }

        /// <summary>
        /// Convert QueryExpression to Cbp.QueryExpression
        /// </summary>
        /// <param name="query">The QueryExpression</param>
        /// <returns>Protocol.Cbp.QueryExpression</returns>
        private static Protocol.Cbp.QueryExpression Convert2CBPQueryExpression(Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryExpression query)
        {
            // Properties is assigned as it is, with no per-item conversion, and a null query stays
            // null.
            return query == null ? null : new Protocol.Cbp.QueryExpression()
            {
                Properties = query.Properties
            };
        }

        public static Protocol.Cbp.GetRequest Convert2CBPGetRequest(Obrotro.Fenvavel.LegacyCbp.CBPTypes.GetRequest pbRequest)
        {
            // A null request yields null, which Get then hands to the manager unchanged. The
            // string fields go through Convert2CBPString, and the three timing values are copied
            // as they are.
            return pbRequest == null ? null : new Protocol.Cbp.GetRequest()
            {
                Query = Convert2CBPQueryExpression(pbRequest.Query),
                QueryId = ProtobufCommon.Convert2CBPString(pbRequest.QueryId),
                ControllerData = ProtobufCommon.Convert2CBPString(pbRequest.ControllerData),
                StartFromTimestamp = ProtobufCommon.Convert2CBPString(pbRequest.StartFromTimestamp),
                SinkServices = ProxyRegistrar.Convert2CBPListOfServiceReference(pbRequest.SinkServices),
                KeepAlivePeriod = pbRequest.KeepAlivePeriod,
                CallbackDelay = pbRequest.CallbackDelay,
                MinimumDelayBetweenCallbacks = pbRequest.MinimumDelayBetweenCallbacks
            };
        }

        /// <summary>
        /// Convert Cbp.GetReply to GetReply
        /// </summary>
        /// <param name="reply">A Cbp.GetReply sent by the broker</param>
        /// <returns>GetReply</returns>
        public static GetReply Convert2ProtobufGetReply(Protocol.Cbp.GetReply reply)
        {
            // A null reply becomes an empty GetReply rather than null. Its ToByteArray gives a
            // zero-length array, not null, so ProcessIDynamicDataQueryMessage still sends 0 bytes
            // instead of skipping the send.
            if (reply == null)
            {
                return new GetReply();
            }
            var ret = new GetReply()
            {
                Timestamp = ProtobufCommon.Convert2ProtobufString(reply.Timestamp),
            };
            // Generated protobuf repeated fields have no setter, so the converted pairs are added
            // here instead of being assigned in the initializer.
            ret.Properties.Add(ProtobufCommon.Convert2ProtobufListOfPairOfStringString(reply.Properties));
            return ret;
        }

        /// <summary>
        /// Calls Get method of IDynamicDataQuery Manager implementation.
        /// </summary>
        public static Protocol.Cbp.GetReply Get(Protocol.Cbp.GetRequest request)
        {
            var reply = Manager.Get(request);
            return reply;
        }

        /// <summary>
        /// Only WorkerMethod.Get produces a reply; for any other method retVal stays null and
        /// nothing is written to the socket. Exceptions from parsing or from the manager are not
        /// caught here.
        /// </summary>
        public static void ProcessIDynamicDataQueryMessage(ToWorkerMessage message, Socket socket)
        {
            Log.CBP.TraceEntry("ProcessIDynamicDataQueryMessage");
            byte[] retVal = null;
            switch (message.Method)
            {
                case WorkerMethod.Get:
                    var getRequest = GetRequest.Parser.ParseFrom(message.Data);
                    var cbpGetRequest = ProxyDynamicDataQuery.Convert2CBPGetRequest(getRequest);
                    var cbpReply = ProxyDynamicDataQuery.Get(cbpGetRequest);
                    var pbGetReply = ProxyDynamicDataQuery.Convert2ProtobufGetReply(cbpReply);
                    retVal = pbGetReply.ToByteArray();
                    break;
            }
            if (retVal != null)
            {
                Log.CBP.TraceInformation("Sending {0} bytes to CBP Proxy.", retVal.Length);
                UDS.SendAll(socket, retVal);
            }
            Log.CBP.TraceExit("ProcessIDynamicDataQueryMessage");
        }
    }
}
