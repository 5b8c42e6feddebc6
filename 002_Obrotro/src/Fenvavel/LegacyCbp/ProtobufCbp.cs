/*
 * Routes messages arriving from the broker to the static handler of the matching proxy class,
 * chosen by the message's interface field. It also builds outgoing controller messages from an
 * interface, a method and a serialized payload. The socket is handed on unchanged to whichever
 * handler is chosen, and the handlers do all further processing.
 */
using System.Linq;
using System.Net.Sockets;
using Google.Protobuf;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public class ProtobufCbp
    {
        /**
         * Parse the tobroker message to appropriate handler function by the interface
         */
        public static void ParseToWorkerMessage(ToWorkerMessage message, Socket socket)
        {
            CBP.TraceInformation("ProtobufCbp.ParseToWorkerMessage: Got {0} message from Broker.", message.Interface.ToString());
            // Each case hands over the whole message, so the handler itself reads the method and
            // payload.
            switch (message.Interface)
            {
                case WorkerInterface.Iconfiguration:
                    ProxyConfiguration.ProcessIConfigurationMessage(message, socket);
                    break;
                case WorkerInterface.IdynamicDataQuery:
                    ProxyDynamicDataQuery.ProcessIDynamicDataQueryMessage(message, socket);
                    break;
                case WorkerInterface.Ilaunch:
                    ProxyLaunch.ProcessILaunchMessage(message, socket);
                    break;
                case WorkerInterface.IqueryAgent:
                    ProxyQueryAgent.ProcessIQueryAgentMessage(message, socket);
                    break;
                case WorkerInterface.IsessionManager:
                    ProxySessionManager.ProcessISessionManagerMessage(message, socket);
                    break;
                // An interface with no case here is only traced; the message is dropped and
                // nothing is handed to any handler.
                default:
                    CBP.TraceError("ProtobufCbp.ParseToWorkerMessage: Interface: {0} not in Worker.", message.Interface.ToString());
                    break;
            }
        }

        public static ToControllerMessage BuildWorkerMessage(ControllerInterface workerInterface, ControllerMethod workerMethod, ByteString data)
        {
            CBP.TraceInformation("ProtobufCbp.BuildWorkerMessage: Build message interface: {0}, method: {1}, send to Broker.",
                workerInterface.ToString(), workerMethod.ToString());

            // The payload is stored as given; a null ByteString would be rejected by the generated
            // protobuf setter for a bytes field.
            ToControllerMessage toControllerMsg = new ToControllerMessage
            {
                Interface = workerInterface,
                Method = workerMethod,
                Data = data
            };

            return toControllerMsg;
        }
    }
}
