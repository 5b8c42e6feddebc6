namespace Obrotro.Fenvavel.LegacyCbp
{
    using Obrotro.Fenvavel.Protocol.Cbp;
    using Obrotro.Fenvavel.Protocol.Worker;
    using Google.Protobuf;
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using Obrotro;

    /// <summary>
    /// ProxyQueryAgent forwards query agent requests received from the CBP proxy to the
    /// underlying query agent manager and converts between protobuf and CBP API types.
    /// </summary>
    public class ProxyQueryAgent
    {
        /// <summary>
        /// Gets or sets type of the manager.
        /// </summary>
        public static Type ManagerType { get; set; }

        /// <summary>
        /// Gets a new Manager instance.
        /// </summary>
        public static IQueryAgent Manager
        {
            get
            {
                // Each read of Manager creates a fresh instance through reflection, so every query
                // below runs on its own manager object and keeps no state between calls.
                // ManagerType must be set before the first query and must name a type with a
                // public parameterless constructor that implements IQueryAgent. If it is null,
                // CreateInstance throws. If the type does not implement IQueryAgent, the "as" cast
                // yields null, and the following call then throws NullReferenceException.
                return Activator.CreateInstance(ManagerType) as IQueryAgent;
            }
        }

        /// <summary>
        /// Convert from protobuf to CBP API type.
        /// </summary>
        /// <param name="pbRequest">Represents the protobuf request.</param>
        /// <returns>Returns the equivalent CBP request.</returns>
        public static Protocol.Cbp.QueryAllSessionsRequest Convert2CBPQueryAllSessionsRequest(LegacyCbp.CBPTypes.QueryAllSessionsRequest pbRequest)
        {
            // The wire request carries no fields that are used here, so a fresh empty CBP request
            // is returned and pbRequest is ignored, even when null.
            var request = new Obrotro.Fenvavel.Protocol.Cbp.QueryAllSessionsRequest();
            return request;
        }

        /// <summary>
        /// Convert from protobuf to CBP API type.
        /// </summary>
        /// <param name="pbRequest">Represents the protobuf request.</param>
        /// <returns>Returns the equivalent CBP request.</returns>
        public static Protocol.Cbp.QueryUsersRequest Convert2CBPQueryUsersRequest(LegacyCbp.CBPTypes.QueryUsersRequest pbRequest)
        {
            // A null request is passed on as null to the manager instead of an empty request;
            // parsing in the dispatcher always produces an object, so this branch only matters for
            // other callers.
            if (pbRequest == null)
            {
                return null;
            }

            var request = new Obrotro.Fenvavel.Protocol.Cbp.QueryUsersRequest();
            // Session keys are converted as a whole array by ProtobufCommon; an empty key list
            // gives an empty array in the request.
            request.SessionKeys = ProtobufCommon.Convert2CBPArrayOfGuid(pbRequest.SessionKeys);
            return request;
        }

        /// <summary>
        /// Convert from protobuf to CBP API type.
        /// </summary>
        /// <param name="pbRequest">Represents the protobuf request.</param>
        /// <returns>Returns the equivalent CBP request.</returns>
        public static Protocol.Cbp.QueryAllFtasRequest Convert2CBPQueryAllFtasRequest(LegacyCbp.CBPTypes.QueryAllFtasRequest pbRequest)
        {
            // The source request is ignored; the CBP request has nothing to fill in.
            var request = new Obrotro.Fenvavel.Protocol.Cbp.QueryAllFtasRequest();
            return request;
        }

        /// <summary>
        /// Convert from protobuf to CBP API type.
        /// </summary>
        /// <param name="pbRequest">Represents the protobuf request.</param>
        /// <returns>Returns the equivalent CBP request.</returns>
        public static Protocol.Cbp.QueryAllStartMenuShortcutsRequest Convert2CBPQueryAllStartMenuShortcutsRequest(LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsRequest pbRequest)
        {
            // The source request is ignored; the CBP request has nothing to fill in.
            var request = new Obrotro.Fenvavel.Protocol.Cbp.QueryAllStartMenuShortcutsRequest();
            return request;
        }

        /// <summary>
        /// Convert from protobuf to CBP API type.
        /// </summary>
        /// <param name="pbRequest">Represents the protobuf request.</param>
        /// <returns>Returns the equivalent CBP request.</returns>
        public static Protocol.Cbp.QueryStartMenuShortcutIconRequest Convert2CBPQueryStartMenuShortcutIconRequest(LegacyCbp.CBPTypes.QueryStartMenuShortcutIconRequest pbRequest)
        {
            if (pbRequest == null)
            {
                return null;
            }

            var request = new Obrotro.Fenvavel.Protocol.Cbp.QueryStartMenuShortcutIconRequest();
            // ShortcutPath is copied as is, including a null or empty value; the manager receives
            // whatever the proxy sent.
            request.ShortcutPath = pbRequest.ShortcutPath;
            return request;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="sessions">Represents the CBP list of SessionDatas.</param>
        /// <returns>Returns the equivalent protobuf list of SessionData.</returns>
        private static IList<LegacyCbp.CBPTypes.SessionData> Convert2ProtobufListOfSessionData(IList<Protocol.Cbp.SessionData> sessions)
        {
            IList<LegacyCbp.CBPTypes.SessionData> list = new List<LegacyCbp.CBPTypes.SessionData>();
            // A null source list yields an empty list, not null, so callers can pass the result
            // straight to AddRange or Add on a repeated field.
            if (sessions == null)
            {
                return list;
            }

            foreach (var data in sessions)
            {
                // Each field goes through a ProtobufCommon converter except plain value types,
                // because protobuf string and message fields reject null and the converters map
                // CBP values to wire-safe forms.
                var sessionDetails = new LegacyCbp.CBPTypes.SessionData
                {
                    // Populate message fields
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(data.SessionKey),
                    SessionSharingKey = ProtobufCommon.Convert2ProtobufString(data.SessionSharingKey),
                    Protocol = ProtobufCommon.Convert2ProtobufString(data.Protocol),
                    IsBrokered = data.IsBrokered,
                    ConnectionState = ProtobufCommon.Convert2ProtobufString(data.ConnectionState),
                    PreLogoff = data.PreLogoff,
                    AppState = ProtobufCommon.Convert2ProtobufString(data.AppState),
                    AppStateDuration = ProtobufCommon.Convert2ProtobufTimeSpan(data.AppStateDuration),
                    UserSid = ProtobufCommon.Convert2ProtobufString(data.UserSid),
                    DisplayUserName = ProtobufCommon.Convert2ProtobufString(data.DisplayUserName),
                    DisplayDomain = ProtobufCommon.Convert2ProtobufString(data.DisplayDomain),
                    LogonTime = ProtobufCommon.Convert2ProtobufDateTime(data.LogonTime),
                    ClientIp = ProtobufCommon.Convert2ProtobufIPAddress(data.ClientIp),
                    ConnectedViaIp = ProtobufCommon.Convert2ProtobufIPAddress(data.ConnectedViaIp),
                    ClientName = ProtobufCommon.Convert2ProtobufString(data.ClientName),
                    ClientHardwareId = data.ClientHardwareId,
                    ClientProductId = data.ClientProductId,
                    ClientVersion = ProtobufCommon.Convert2ProtobufString(data.ClientVersion),
                    ClientBuildNumber = ProtobufCommon.Convert2ProtobufString(data.ClientBuildNumber),
                    EncryptionLevel = data.EncryptionLevel,
                    DisplayHorizontalResolution = data.DisplayHorizontalResolution,
                    DisplayVerticalResolution = data.DisplayVerticalResolution,
                    IsAnonymous = data.IsAnonymous,
                    ConnectionMode = ProtobufCommon.Convert2ProtobufString(data.ConnectionMode),
                    SessionToken = ProtobufCommon.CopyToProtobufByteString(data.SessionToken),
                    TenantId = ProtobufCommon.Convert2ProtobufGuid(data.TenantId),
                    UserId = ProtobufCommon.Convert2ProtobufString(data.UserId),
                    IdleDuration = data.IdleDuration,
                };

                // Now add complex types.
                sessionDetails.Applications.Add(ProxyNotifyBroker.Convert2ProtobufMapOfStringSessionApplication(data.Applications));

                list.Add(sessionDetails);
            }

            return list;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="reply">Represents the CBP reply.</param>
        /// <returns>Returns the equivalent protobuf reply.</returns>
        public static LegacyCbp.CBPTypes.QueryAllSessionsReply Convert2ProtobufQueryAllSessionsReply(Protocol.Cbp.QueryAllSessionsReply reply)
        {
            if (reply == null)
            {
                // A null reply from the manager still becomes an empty protobuf message, so the
                // dispatcher always has something to serialize and the proxy always gets a
                // response for this method.
                return new LegacyCbp.CBPTypes.QueryAllSessionsReply();
            }

            var sessionDetails = new LegacyCbp.CBPTypes.QueryAllSessionsReply
            {
                QueryResult = ProtobufCommon.Convert2ProtobufString(reply.QueryResult),
                SequenceNumber = reply.SequenceNumber,
            };

            // List of SessionData
            sessionDetails.SessionData.AddRange(Convert2ProtobufListOfSessionData(reply.SessionData));

            // Map of ints to bytes
            sessionDetails.RdsCals.Add(ProtobufCommon.Convert2ProtobufMapOfIntBytes(reply.RdsCals));

            return sessionDetails;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="reply">Represents the CBP reply.</param>
        /// <returns>Returns the equivalent protobuf reply.</returns>
        public static LegacyCbp.CBPTypes.QueryUsersReply Convert2ProtobufQueryUsersReply(Protocol.Cbp.QueryUsersReply reply)
        {
            if (reply == null)
            {
                return new LegacyCbp.CBPTypes.QueryUsersReply();
            }

            var users = new LegacyCbp.CBPTypes.QueryUsersReply
            {
                QueryResult = ProtobufCommon.Convert2ProtobufString(reply.QueryResult),
            };

            return users;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="type">Represents the CBP type.</param>
        /// <returns>Returns the equivalent protobuf type.</returns>
        private static LegacyCbp.CBPTypes.FtaFileType Convert2ProtobufFtaFileType(Protocol.Cbp.FtaFileType type)
        {
            // A null entry inside the list becomes an empty FtaFileType rather than being dropped,
            // so the output list keeps the same length and order as the input.
            if (type == null)
            {
                return new LegacyCbp.CBPTypes.FtaFileType();
            }

            var fileType = new LegacyCbp.CBPTypes.FtaFileType
            {
                Name = ProtobufCommon.Convert2ProtobufString(type.Name),
                Description = ProtobufCommon.Convert2ProtobufString(type.Description),
                Open = ProtobufCommon.Convert2ProtobufString(type.Open),
                OpenExecutable = ProtobufCommon.Convert2ProtobufString(type.OpenExecutable),
                OpenArgs = ProtobufCommon.Convert2ProtobufString(type.OpenArgs),
                Edit = ProtobufCommon.Convert2ProtobufString(type.Edit),
                EditExecutable = ProtobufCommon.Convert2ProtobufString(type.EditExecutable),
                EditArgs = ProtobufCommon.Convert2ProtobufString(type.EditArgs),
                Print = ProtobufCommon.Convert2ProtobufString(type.Print),
                PrintTo = ProtobufCommon.Convert2ProtobufString(type.PrintTo),
            };

            return fileType;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="list">Represents the CBP list of FtaFileTypes.</param>
        /// <returns>Returns the equivalent protobuf list of FtaFileType.</returns>
        private static IList<LegacyCbp.CBPTypes.FtaFileType> Convert2ProtobufListOfFtaFileType(IList<Protocol.Cbp.FtaFileType> list)
        {
            IList<LegacyCbp.CBPTypes.FtaFileType> list2 = new List<LegacyCbp.CBPTypes.FtaFileType>();
            if (list == null)
            {
                return list2;
            }

            foreach (var item in list)
            {
                list2.Add(Convert2ProtobufFtaFileType(item));
            }

            return list2;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="fta">Represents the CBP FtaExtension.</param>
        /// <returns>Returns the equivalent protobuf type.</returns>
        private static LegacyCbp.CBPTypes.FtaExtension Convert2ProtobufFtaExtension(Protocol.Cbp.FtaExtension fta)
        {
            // A null extension still yields an empty message, keeping positions aligned with the
            // source list.
            if (fta == null)
            {
                return new LegacyCbp.CBPTypes.FtaExtension();
            }

            var extension = new LegacyCbp.CBPTypes.FtaExtension
            {
                ExtensionName = ProtobufCommon.Convert2ProtobufString(fta.ExtensionName),
                ContentType = ProtobufCommon.Convert2ProtobufString(fta.ContentType),
                PerceivedType = ProtobufCommon.Convert2ProtobufString(fta.PerceivedType),
            };
            // FileTypes is a repeated field, so the nested list is added after construction; a
            // null source list adds nothing.
            extension.FileTypes.Add(Convert2ProtobufListOfFtaFileType(fta.FileTypes));

            return extension;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="list">Represents the CBP list of FtaExtensions.</param>
        /// <returns>Returns the equivalent protobuf list of FtaExtension.</returns>
        private static IList<LegacyCbp.CBPTypes.FtaExtension> Convert2ProtobufListOfFtaExtension(IList<Protocol.Cbp.FtaExtension> list)
        {
            IList<LegacyCbp.CBPTypes.FtaExtension> list2 = new List<LegacyCbp.CBPTypes.FtaExtension>();
            if (list == null)
            {
                return list2;
            }

            foreach (var fta in list)
            {
                list2.Add(Convert2ProtobufFtaExtension(fta));
            }

            return list2;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="reply">Represents the CBP reply.</param>
        /// <returns>Returns the equivalent protobuf reply.</returns>
        public static LegacyCbp.CBPTypes.QueryAllFtasReply Convert2ProtobufQueryAllFtasReply(Protocol.Cbp.QueryAllFtasReply reply)
        {
            if (reply == null)
            {
                return new LegacyCbp.CBPTypes.QueryAllFtasReply();
            }

            var ftas = new LegacyCbp.CBPTypes.QueryAllFtasReply();
            // Extensions is a repeated field and is filled after construction; a null Extensions
            // list in the reply gives an empty repeated field.
            ftas.Extensions.Add(Convert2ProtobufListOfFtaExtension(reply.Extensions));

            return ftas;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="shortcut">Represents the CBP type.</param>
        /// <returns>Returns the equivalent protobuf type.</returns>
        private static LegacyCbp.CBPTypes.StartMenuShortcut Convert2ProtobufStartMenuShortcut(Protocol.Cbp.StartMenuShortcut shortcut)
        {
            // A null shortcut becomes an empty message so the converted list has one entry per
            // source entry, in the same order.
            if (shortcut == null)
            {
                return new LegacyCbp.CBPTypes.StartMenuShortcut();
            }

            var menuShortcut = new LegacyCbp.CBPTypes.StartMenuShortcut
            {
                Description = ProtobufCommon.Convert2ProtobufString(shortcut.Description),
                DisplayName = ProtobufCommon.Convert2ProtobufString(shortcut.DisplayName),
                CommandLineExecutable = ProtobufCommon.Convert2ProtobufString(shortcut.CommandLineExecutable),
                CommandLineArguments = ProtobufCommon.Convert2ProtobufString(shortcut.CommandLineArguments),
                WorkingDirectory = ProtobufCommon.Convert2ProtobufString(shortcut.WorkingDirectory),
                ShortcutPath = ProtobufCommon.Convert2ProtobufString(shortcut.ShortcutPath),
            };

            return menuShortcut;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="list">Represents the CBP list of StartMenuShortcuts.</param>
        /// <returns>Returns the equivalent protobuf list of StartMenuShortcut.</returns>
        private static IList<LegacyCbp.CBPTypes.StartMenuShortcut> Convert2ProtobufListOfStartMenuShortcut(IList<Protocol.Cbp.StartMenuShortcut> list)
        {
            IList<LegacyCbp.CBPTypes.StartMenuShortcut> list2 = new List<LegacyCbp.CBPTypes.StartMenuShortcut>();
            if (list == null)
            {
                return list2;
            }

            foreach (var shortcut in list)
            {
                list2.Add(Convert2ProtobufStartMenuShortcut(shortcut));
            }

            return list2;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="reply">Represents the CBP reply.</param>
        /// <returns>Returns the equivalent protobuf reply.</returns>
        public static LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsReply Convert2ProtobufQueryAllStartMenuShortcutsReply(Protocol.Cbp.QueryAllStartMenuShortcutsReply reply)
        {
            if (reply == null)
            {
                return new LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsReply();
            }

            var shortcuts = new LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsReply();
            // Shortcuts is a repeated field and is filled after construction; a null source list
            // leaves it empty.
            shortcuts.Shortcuts.Add(Convert2ProtobufListOfStartMenuShortcut(reply.Shortcuts));

            return shortcuts;
        }

        /// <summary>
        /// Convert from CBP API type to protobuf.
        /// </summary>
        /// <param name="reply">Represents the CBP reply.</param>
        /// <returns>Returns the equivalent protobuf reply.</returns>
        public static LegacyCbp.CBPTypes.QueryStartMenuShortcutIconReply Convert2ProtobufQueryStartMenuShortcutIconReply(Protocol.Cbp.QueryStartMenuShortcutIconReply reply)
        {
            // A null reply yields an icon reply with an empty Icon field, so the proxy cannot tell
            // a missing reply from an icon with no bytes.
            if (reply == null)
            {
                return new LegacyCbp.CBPTypes.QueryStartMenuShortcutIconReply();
            }

            var icon = new LegacyCbp.CBPTypes.QueryStartMenuShortcutIconReply
            {
                Icon = ProtobufCommon.CopyToProtobufByteString(reply.Icon),
            };

            return icon;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryAllSessionsRequest.</param>
        /// <returns>Returns QueryAllSessionsReply from underlying query agent manager.</returns>
        public static QueryAllSessionsReply QueryAllSessions(QueryAllSessionsRequest request)
        {
            // Manager is evaluated per call, so this creates a new manager instance for this
            // request alone.
            var reply = Manager.QueryAllSessions(request);
            return reply;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryAllSessionsRequest.</param>
        /// <returns>Logs an error and returns null as legacy CBP that calls into this API does not support the return type.</returns>
        public static QueryAllSessionsReply2 QueryAllSessions2(QueryAllSessionsRequest request)
        {
            // The legacy wire format has no QueryAllSessionsReply2 message, so this entry point
            // only logs and yields null. ProcessIQueryAgentMessage never routes to it.
            Obrotro.Fenvavel.BrokerAgent.Log.CBP.TraceError("Legacy CBP does not support QueryAllSessions2!");
            return null;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryUsersRequest.</param>
        /// <returns>Returns QueryUsersReply from underlying query agent manager.</returns>
        public static QueryUsersReply QueryUsers(QueryUsersRequest request)
        {
            var reply = Manager.QueryUsers(request);
            return reply;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryAllFtasRequest.</param>
        /// <returns>Returns QueryAllFtasReply from underlying query agent manager.</returns>
        public static QueryAllFtasReply QueryAllFtas(QueryAllFtasRequest request)
        {
            var reply = Manager.QueryAllFtas(request);
            return reply;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryAllStartMenuShortcutsRequest.</param>
        /// <returns>Returns QueryAllStartMenuShortcutsReply from underlying query agent manager.</returns>
        public static QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcuts(QueryAllStartMenuShortcutsRequest request)
        {
            var reply = Manager.QueryAllStartMenuShortcuts(request);
            return reply;
        }

        /// <summary>
        /// Entry point for querying query agent.
        /// </summary>
        /// <param name="request">Represents the CBP QueryStartMenuShortcutIconRequest.</param>
        /// <returns>Returns QueryStartMenuShortcutIconReply from underlying query agent manager.</returns>
        public static QueryStartMenuShortcutIconReply QueryStartMenuShortcutIcon(QueryStartMenuShortcutIconRequest request)
        {
            var reply = Manager.QueryStartMenuShortcutIcon(request);
            return reply;
        }

        /// <summary>
        /// Entry point for processing QueryAgent commands for CBP proxy
        /// </summary>
        /// <param name="message">Represents the command request</param>
        /// <param name="socket">Represents the towards-CBP-proxy outbound socket </param>
        public static void ProcessIQueryAgentMessage(LegacyCbp.CBPTypes.ToWorkerMessage message, Socket socket)
        {
            Obrotro.Fenvavel.BrokerAgent.Log.CBP.TraceEntry("ProcessIQueryAgentMessage");
            byte[] response = null;
            // Any method value not matched below leaves response null, so nothing is sent back on
            // the socket for it; the proxy gets no reply rather than an error.
            switch (message.Method)
            {
                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.QueryAllSessions:
                    {
                        // ParseFrom throws on malformed data, and nothing here catches it, so the
                        // exception leaves this method before anything is sent back to the proxy.
                        LegacyCbp.CBPTypes.QueryAllSessionsRequest pbRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryAllSessionsRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.QueryAllSessionsRequest request = Convert2CBPQueryAllSessionsRequest(pbRequest);
                        Protocol.Cbp.QueryAllSessionsReply reply = QueryAllSessions(request);
                        LegacyCbp.CBPTypes.QueryAllSessionsReply pbReply = Convert2ProtobufQueryAllSessionsReply(reply);
                        response = pbReply.ToByteArray();
                        break;
                    }

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.QueryUsers:
                    {
                        LegacyCbp.CBPTypes.QueryUsersRequest pbRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryUsersRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.QueryUsersRequest request = Convert2CBPQueryUsersRequest(pbRequest);
                        Protocol.Cbp.QueryUsersReply reply = QueryUsers(request);
                        LegacyCbp.CBPTypes.QueryUsersReply pbReply = Convert2ProtobufQueryUsersReply(reply);
                        response = pbReply.ToByteArray();
                        break;
                    }

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.QueryAllFtas:
                    {
                        LegacyCbp.CBPTypes.QueryAllFtasRequest pbRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryAllFtasRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.QueryAllFtasRequest request = Convert2CBPQueryAllFtasRequest(pbRequest);
                        Protocol.Cbp.QueryAllFtasReply reply = QueryAllFtas(request);
                        LegacyCbp.CBPTypes.QueryAllFtasReply pbReply = Convert2ProtobufQueryAllFtasReply(reply);
                        response = pbReply.ToByteArray();
                        break;
                    }

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.QueryAllStartMenuShortcuts:
                    {
                        LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsRequest pbRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.QueryAllStartMenuShortcutsRequest request = Convert2CBPQueryAllStartMenuShortcutsRequest(pbRequest);
                        Protocol.Cbp.QueryAllStartMenuShortcutsReply reply = QueryAllStartMenuShortcuts(request);
                        LegacyCbp.CBPTypes.QueryAllStartMenuShortcutsReply pbReply = Convert2ProtobufQueryAllStartMenuShortcutsReply(reply);
                        response = pbReply.ToByteArray();
                        break;
                    }

                case Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerMethod.QueryStartMenuShortcutIcon:
                    {
                        LegacyCbp.CBPTypes.QueryStartMenuShortcutIconRequest pbRequest = Obrotro.Fenvavel.LegacyCbp.CBPTypes.QueryStartMenuShortcutIconRequest.Parser.ParseFrom(message.Data);
                        Protocol.Cbp.QueryStartMenuShortcutIconRequest request = Convert2CBPQueryStartMenuShortcutIconRequest(pbRequest);
                        Protocol.Cbp.QueryStartMenuShortcutIconReply reply = QueryStartMenuShortcutIcon(request);
                        LegacyCbp.CBPTypes.QueryStartMenuShortcutIconReply pbReply = Convert2ProtobufQueryStartMenuShortcutIconReply(reply);
                        response = pbReply.ToByteArray();
                        break;
                    }
            }

            // Only a handled method produces bytes here. An empty reply message still serializes
            // to a non-null, possibly zero-length array, which is still sent.
            if (response != null)
            {
                // The byte count is logged before sending, so a failure in SendAll still leaves
                // the intended size in the trace.
                Obrotro.Fenvavel.BrokerAgent.Log.CBP.TraceInformation("Sending {0} bytes to CBP Proxy.", response.Length);
                // The reply is written as raw serialized protobuf bytes with no method tag, so the
                // proxy has to match it to the request it sent on this socket.
                UDS.SendAll(socket, response);
            }

            // The exit trace runs only when no step above threw; a parse, manager or send
            // exception skips it.
            Obrotro.Fenvavel.BrokerAgent.Log.CBP.TraceExit("ProcessIQueryAgentMessage");
        }
    }
}
