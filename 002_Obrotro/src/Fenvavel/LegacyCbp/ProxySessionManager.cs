/*
 * Handles one request from a socket-connected proxy: it picks a branch by the message's method,
 * parses the Data payload into the matching protobuf request and converts it into Protocol.Cbp
 * types. It then calls the session manager built from ManagerType, converts the reply back into a
 * protobuf message and writes its bytes to the same socket. ManagerType is static state shared by
 * every call, and it must be set before any request is processed. Inbound converters map a null
 * input to null, while outbound converters map a null reply to a default-valued protobuf message,
 * so every handled method produces a reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Google.Protobuf;
using CBPTypes = Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Fenvavel.LegacyCbp {
    public class ProxySessionManager {
        /// <summary>
        /// Must be set to a concrete type before Manager is read, because Activator.CreateInstance
        /// throws on a null type. The type also needs a parameterless constructor.
        /// </summary>
        public static Type ManagerType { get; set; }

        /// <summary>
        /// Each read creates a brand-new instance, so no state carries over between operations. If
        /// ManagerType does not implement ISessionManager, the "as" cast yields null and the
        /// operation wrappers below fail when they call through it.
        /// </summary>
        public static Protocol.Worker.ISessionManager Manager {
            get {
                Object obj = Activator.CreateInstance(ManagerType);
                return obj as Protocol.Worker.ISessionManager;
            }
        }

        /// <summary>
        /// Returns null for null input, which lets callers pass an unset protobuf submessage
        /// straight through. SessionKeys and Reason go through the shared ProtobufCommon
        /// converters, while Sessions and MaximumWaitTime are assigned directly.
        /// </summary>
        public static Protocol.Cbp.SessionList Convert2CBPSessionList(CBPTypes.SessionList pbRequest) {
            if (pbRequest == null)
                return null;

            Protocol.Cbp.SessionList list = new Protocol.Cbp.SessionList();
            list.Sessions = pbRequest.Sessions;
            list.SessionKeys = ProtobufCommon.Convert2CBPArrayOfGuid(pbRequest.SessionKeys);
            list.MaximumWaitTime = pbRequest.MaximumWaitTime;
            list.Reason = ProtobufCommon.Convert2CBPString(pbRequest.Reason);

            return list;
        }

        /// <summary>
        /// Starts from Critical so that any value not matched by a case, such as an unknown numeric
        /// enum value, falls back to Critical.
        /// </summary>
        private static Protocol.Cbp.MessageStyle Convert2CBPMessageStyle(CBPTypes.MessageStyle messageStyle) {
            Protocol.Cbp.MessageStyle style = Protocol.Cbp.MessageStyle.Critical;
            switch (messageStyle) {
                case CBPTypes.MessageStyle.Critical:
                    style = Protocol.Cbp.MessageStyle.Critical;
                    break;
                case CBPTypes.MessageStyle.Question:
                    style = Protocol.Cbp.MessageStyle.Question;
                    break;
                case CBPTypes.MessageStyle.Exclamation:
                    style = Protocol.Cbp.MessageStyle.Exclamation;
                    break;
                case CBPTypes.MessageStyle.Information:
                    style = Protocol.Cbp.MessageStyle.Information;
                    break;
                default:
                    break;
            }

            return style;
        }

        /// <summary>
        /// Returns null for null input; otherwise Text and Title are converted through
        /// ProtobufCommon and Style through the enum mapper above.
        /// </summary>
        public static Protocol.Cbp.Message Convert2CBPMessage(CBPTypes.Message pbRequest) {
            if (pbRequest == null)
                return null;

            Protocol.Cbp.Message message = new Protocol.Cbp.Message();
            message.Text = ProtobufCommon.Convert2CBPString(pbRequest.Text);
            message.Title = ProtobufCommon.Convert2CBPString(pbRequest.Title);
            message.Style = Convert2CBPMessageStyle(pbRequest.Style);

            return message;
        }

        /// <summary>
        /// Builds an empty request whatever the input holds, including null, so nothing from the
        /// parsed request reaches the manager.
        /// </summary>
        public static Protocol.Cbp.RebootRequest Convert2CBPRebootRequest(CBPTypes.RebootRequest pbRequest) {
            Protocol.Cbp.RebootRequest request = new Protocol.Cbp.RebootRequest();

            return request;
        }

        /// <summary>
        /// Returns null for a null message. ToByteArray copies the ByteString contents into a new
        /// byte array for the Protocol.Cbp side.
        /// </summary>
        private static Protocol.Cbp.SynchronousMessage Convert2CBPSynchronousMessage(CBPTypes.SynchronousMessage message) {
            if (message == null)
                return null;

            Protocol.Cbp.SynchronousMessage request = new Protocol.Cbp.SynchronousMessage();
            request.CommandName = ProtobufCommon.Convert2CBPString(message.CommandName);
            request.GZippedMessage = message.GZippedMessage.ToByteArray();

            return request;
        }

        /// <summary>
        /// Keeps element order and count. A null list gives null rather than an empty list, and a
        /// null element converts to a null entry.
        /// </summary>
        private static IList<Protocol.Cbp.SynchronousMessage> Convert2CBPListOfSynchronousMessage(IList<CBPTypes.SynchronousMessage> list) {
            if (list == null)
                return null;

            IList<Protocol.Cbp.SynchronousMessage> ls = new List<Protocol.Cbp.SynchronousMessage>();
            foreach (var value in list) {
                ls.Add(Convert2CBPSynchronousMessage(value));
            }
            return ls;
        }

        /// <summary>
        /// Returns null for null input; the inner list conversion keeps the null-or-list result of
        /// its helper.
        /// </summary>
        public static Protocol.Cbp.SynchronousMessageList Convert2CBPSynchronousMessageList(CBPTypes.SynchronousMessageList pbRequest) {
            if (pbRequest == null)
                return null;

            Protocol.Cbp.SynchronousMessageList request = new Protocol.Cbp.SynchronousMessageList();
            request.MessageList = Convert2CBPListOfSynchronousMessage(pbRequest.MessageList);

            return request;
        }

        /// <summary>
        /// Like the reboot converter, always returns a fresh empty request and ignores the input.
        /// </summary>
        public static Protocol.Cbp.ReRegisterNowRequest Convert2CBPReRegisterNowRequest(CBPTypes.ReRegisterNowRequest pbRequest) {
            Protocol.Cbp.ReRegisterNowRequest request = new Protocol.Cbp.ReRegisterNowRequest();
            return request;
        }

        /// <summary>
        /// A null reply gives a message with every field at its default, so DummyValue is false
        /// there and true on every non-null path. The three repeated fields are filled by appending
        /// the converted collections.
        /// </summary>
        public static CBPTypes.SessionManagerReply Convert2ProtobufSessionManagerReply(Protocol.Worker.Reply reply) {
            if (reply == null)
                return new CBPTypes.SessionManagerReply();

            CBPTypes.SessionManagerReply sessionManagerReply = new CBPTypes.SessionManagerReply { RecordingStatus = reply.RecordingStatus, DummyValue = true };
            sessionManagerReply.Failed.Add(reply.Failed);
            sessionManagerReply.FailedSessionKeys.Add(ProtobufCommon.Convert2ProtobufListOfGuid(reply.FailedSessionKeys));
            sessionManagerReply.FailedSessionKeysWithReason.Add(ProtobufCommon.Convert2ProtobufMapOfGuidString(reply.FailedSessionKeysWithReason));

            return sessionManagerReply;
        }

        /// <summary>
        /// A null reply maps to a default message whose Success is false.
        /// </summary>
        public static CBPTypes.RebootReply Convert2ProtobufRebootReply(Protocol.Cbp.RebootReply reply) {
            if (reply == null)
                return new CBPTypes.RebootReply();

            CBPTypes.RebootReply rebootReply = new CBPTypes.RebootReply { Success = reply.Success };

            return rebootReply;
        }

        /// <summary>
        /// Values not matched by a case keep the initial Fail, so unknown statuses are reported as
        /// failures.
        /// </summary>
        private static CBPTypes.SuccessStatus Convert2ProtobufSuccessStatus(Protocol.Cbp.SuccessStatus status) {
            CBPTypes.SuccessStatus successStatus = CBPTypes.SuccessStatus.Fail;
            switch (status) {
                case Protocol.Cbp.SuccessStatus.Fail:
                    successStatus = CBPTypes.SuccessStatus.Fail;
                    break;
                case Protocol.Cbp.SuccessStatus.Ok:
                    successStatus = CBPTypes.SuccessStatus.Ok;
                    break;
                case Protocol.Cbp.SuccessStatus.InvalidCommand:
                    successStatus = CBPTypes.SuccessStatus.InvalidCommand;
                    break;
            }

            return successStatus;
        }

        /// <summary>
        /// A null entry becomes a default-valued response rather than null, because protobuf
        /// repeated fields cannot hold null elements.
        /// </summary>
        private static CBPTypes.SynchronousMessageResponse Convert2ProtobufSynchronousMessageResponse(Protocol.Cbp.SynchronousMessageResponse synchronousMessageResponse) {
            if (synchronousMessageResponse == null)
                return new CBPTypes.SynchronousMessageResponse();

            CBPTypes.SynchronousMessageResponse synchronousMessage = new CBPTypes.SynchronousMessageResponse {
                Status = Convert2ProtobufSuccessStatus(synchronousMessageResponse.Status),
                ErrorMessage = ProtobufCommon.Convert2ProtobufString(synchronousMessageResponse.ErrorMessage),
                GZippedMessage = ProtobufCommon.CopyToProtobufByteString(synchronousMessageResponse.GZippedMessage)
            };

            return synchronousMessage;
        }

        /// <summary>
        /// Unlike the inbound list helper, a null input gives an empty list, so the caller can
        /// always pass the result to a repeated field's Add.
        /// </summary>
        private static IList<CBPTypes.SynchronousMessageResponse> Convert2ProtobufListOfSynchronousMessageResponse(IList<Protocol.Cbp.SynchronousMessageResponse> list) {
            IList<CBPTypes.SynchronousMessageResponse> l = new List<CBPTypes.SynchronousMessageResponse>();
            if (list == null)
                return l;

            foreach (var response in list) {
                l.Add(Convert2ProtobufSynchronousMessageResponse(response));
            }
            return l;
        }

        /// <summary>
        /// A null reply gives an empty response list. Otherwise each response is converted in order
        /// and appended to ResponseList.
        /// </summary>
        public static CBPTypes.SynchronousMessageResponseList Convert2ProtobufSynchronousMessageResponseList(Protocol.Cbp.SynchronousMessageResponseList reply) {
            if (reply == null)
                return new CBPTypes.SynchronousMessageResponseList();

            CBPTypes.SynchronousMessageResponseList synchronousMessageResponseList = new CBPTypes.SynchronousMessageResponseList();
            synchronousMessageResponseList.ResponseList.Add(Convert2ProtobufListOfSynchronousMessageResponse(reply.ResponseList));

            return synchronousMessageResponseList;
        }

        /// <summary>
        /// A null reply maps to a default message with Success false.
        /// </summary>
        public static CBPTypes.ReRegisterNowReply Convert2ProtobufReRegisterNowReply(Protocol.Cbp.ReRegisterNowReply reply) {
            if (reply == null)
                return new CBPTypes.ReRegisterNowReply();

            CBPTypes.ReRegisterNowReply reRegisterNowReply = new CBPTypes.ReRegisterNowReply { Success = reply.Success };

            return reRegisterNowReply;
        }

        /// <summary>
        /// Each wrapper below reads Manager, so every call runs on a newly created manager instance
        /// and returns that instance's reply unchanged.
        /// </summary>
        public static Protocol.Worker.Reply Disconnect(Protocol.Cbp.SessionList sessions) {
            Protocol.Worker.Reply reply = Manager.Disconnect(sessions);
            return reply;
        }

        public static Protocol.Worker.Reply LogOff(Protocol.Cbp.SessionList sessions) {
            Protocol.Worker.Reply reply = Manager.LogOff(sessions);
            return reply;
        }

        public static Protocol.Worker.Reply SendMessage(Protocol.Cbp.SessionList sessions, Protocol.Cbp.Message message) {
            Protocol.Worker.Reply reply = Manager.SendMessage(sessions, message);
            return reply;
        }

        public static Protocol.Cbp.RebootReply Reboot(Protocol.Cbp.RebootRequest request) {
            Protocol.Cbp.RebootReply reply = Manager.Reboot(request);
            return reply;
        }

        public static Protocol.Cbp.SynchronousMessageResponseList ExecuteCommands(string serviceName, Protocol.Cbp.SynchronousMessageList messages) {
            Protocol.Cbp.SynchronousMessageResponseList reply = Manager.ExecuteCommands(serviceName, messages);
            return reply;
        }

        public static Protocol.Cbp.ReRegisterNowReply ReRegisterNow(Protocol.Cbp.ReRegisterNowRequest request) {
            Protocol.Cbp.ReRegisterNowReply reply = Manager.ReRegisterNow(request);
            return reply;
        }

        /// <summary>
        /// notifyUser comes straight from the request's NotifyUser field and is passed on without
        /// change.
        /// </summary>
        public static Protocol.Worker.Reply StartRecording(Protocol.Cbp.SessionList sessions, bool notifyUser) {
            Protocol.Worker.Reply reply = Manager.StartRecording(sessions, notifyUser);
            return reply;
        }

        public static Protocol.Worker.Reply StopRecording(Protocol.Cbp.SessionList sessions) {
            Protocol.Worker.Reply reply = Manager.StopRecording(sessions);
            return reply;
        }

        public static Protocol.Worker.Reply GetRecordingStatus(Protocol.Cbp.SessionList sessions) {
            Protocol.Worker.Reply reply = Manager.GetRecordingStatus(sessions);
            return reply;
        }

        /// <summary>
        /// Each handled branch follows the same order: parse Data, convert to Protocol.Cbp, call
        /// the manager, then convert and serialize the reply. Parsing failures and manager
        /// exceptions are not caught here, so they propagate to the caller, and TraceExit is then
        /// skipped.
        /// </summary>
        public static void ProcessISessionManagerMessage(CBPTypes.ToWorkerMessage message, Socket socket) {
            BrokerAgent.Log.CBP.TraceEntry(nameof(ProcessISessionManagerMessage));
            byte[] messageToSend = null;
            // A method with no matching case leaves messageToSend null, so nothing is written back
            // to the socket.
            switch (message.Method) {
                case CBPTypes.WorkerMethod.DisconnectWorker: {
                        // Parser.ParseFrom throws InvalidProtocolBufferException on malformed
                        // bytes; empty Data parses to a message whose fields are all defaults.
                        CBPTypes.SessionList sessionList = CBPTypes.SessionList.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(sessionList);
                        Protocol.Worker.Reply reply = Disconnect(cbpSessionList);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                // Same payload shape as the disconnect branch: a bare SessionList whose reply is a
                // SessionManagerReply.
                case CBPTypes.WorkerMethod.LogOff: {
                        CBPTypes.SessionList sessionList = CBPTypes.SessionList.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(sessionList);
                        Protocol.Worker.Reply reply = LogOff(cbpSessionList);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                case CBPTypes.WorkerMethod.SendMessage: {
                        // The payload wraps both a session list and a message. Either submessage
                        // may be unset and therefore null, and the converters pass such nulls on
                        // to the manager.
                        CBPTypes.SendMessageRequest request = CBPTypes.SendMessageRequest.Parser.ParseFrom(message.Data);

                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(request.SessionList);
                        Protocol.Cbp.Message cbpMessage = Convert2CBPMessage(request.Message);

                        Protocol.Worker.Reply reply = SendMessage(cbpSessionList, cbpMessage);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                // The parsed request is discarded by the converter, so the manager always receives
                // an empty RebootRequest.
                case CBPTypes.WorkerMethod.Reboot: {
                        CBPTypes.RebootRequest request = CBPTypes.RebootRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.RebootRequest cbpRequest = Convert2CBPRebootRequest(request);
                        Protocol.Cbp.RebootReply reply = Reboot(cbpRequest);
                        CBPTypes.RebootReply pbRep = Convert2ProtobufRebootReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                case CBPTypes.WorkerMethod.ExecuteCommands: {
                        // ServiceName is passed to the manager as parsed, while the embedded
                        // message list is converted element by element.
                        CBPTypes.ExecuteCommandsRequest request = CBPTypes.ExecuteCommandsRequest.Parser.ParseFrom(message.Data);

                        Protocol.Cbp.SynchronousMessageList list = Convert2CBPSynchronousMessageList(request.Messages);

                        Protocol.Cbp.SynchronousMessageResponseList reply = ExecuteCommands(request.ServiceName, list);
                        CBPTypes.SynchronousMessageResponseList pbRep = Convert2ProtobufSynchronousMessageResponseList(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                // As with reboot, only the method choice matters here; the request body is not
                // forwarded.
                case CBPTypes.WorkerMethod.ReRegisterNow: {
                        CBPTypes.ReRegisterNowRequest request = CBPTypes.ReRegisterNowRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.ReRegisterNowRequest cbpRequest = Convert2CBPReRegisterNowRequest(request);
                        Protocol.Cbp.ReRegisterNowReply reply = ReRegisterNow(cbpRequest);
                        CBPTypes.ReRegisterNowReply pbRep = Convert2ProtobufReRegisterNowReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                case CBPTypes.WorkerMethod.StartRecording: {
                        // Unlike stop and status, this payload wraps the session list together
                        // with the NotifyUser flag.
                        CBPTypes.StartRecordingRequest request = CBPTypes.StartRecordingRequest.Parser.ParseFrom(message.Data);

                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(request.SessionList);

                        Protocol.Worker.Reply reply = StartRecording(cbpSessionList, request.NotifyUser);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                case CBPTypes.WorkerMethod.StopRecording: {
                        // Uses the same bare SessionList payload as the disconnect and log-off
                        // branches.
                        CBPTypes.SessionList sessionList = CBPTypes.SessionList.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(sessionList);
                        Protocol.Worker.Reply reply = StopRecording(cbpSessionList);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
                // The recording state is returned through the RecordingStatus field of the shared
                // SessionManagerReply.
                case CBPTypes.WorkerMethod.GetRecordingStatus: {
                        CBPTypes.SessionList sessionList = CBPTypes.SessionList.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.SessionList cbpSessionList = Convert2CBPSessionList(sessionList);
                        Protocol.Worker.Reply reply = GetRecordingStatus(cbpSessionList);
                        CBPTypes.SessionManagerReply pbRep = Convert2ProtobufSessionManagerReply(reply);
                        messageToSend = pbRep.ToByteArray();
                    }
                    break;
            }

            // Send the reply back to the CBP proxy.
            if (null != messageToSend) {
                // Logs only the byte count of the serialized reply, not its contents.
                BrokerAgent.Log.CBP.TraceInformation("Sending {0} bytes to CBP Proxy.", messageToSend.Length);
                // The reply goes back on the same socket the request arrived on, with no length
                // prefix or framing added here.
                UDS.SendAll(socket, messageToSend);
            }

            // Reached only when no exception escaped the switch or the send.
            BrokerAgent.Log.CBP.TraceExit(nameof(ProcessISessionManagerMessage));
        }
    }
}
