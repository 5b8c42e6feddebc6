/*
 * Routes rendezvous connect requests to the stack manager through static state that Initialize
 * sets: the information manager and a delegate bound to the private Connect handler. Initialize
 * must run first; before that, GetConnectCallback returns null and Connect has no stack manager to
 * call. Connect deserializes the JSON payload into a ConnectCallback that wraps a Connect record
 * and checks the FQDN and token. It then asks the stack manager to prepare the connection inside a
 * traced activity and returns that result code. Invalid input or any exception yields 1.
 */
using System;
using System.Diagnostics;
using Obrotro.Xaxd.DistributedTracing;
using Newtonsoft.Json;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Class that defines methods to handle CAS Rendezvous connections
    /// </summary>
    public static class Rendezvous
    {
        /// <summary>
        /// One activity source is shared by every Connect call.
        /// </summary>
        private static readonly ObrotroActivitySource activitySource = new ObrotroActivitySource(typeof(Rendezvous));

        /// <summary>
        /// Information Manager instance
        /// </summary>
        private static IInformationManager InformationManager
        {
            get;
            set;
        }

        /// <summary>
        /// Connect Callback delegate
        /// </summary>
        private static CallbackDelegate ConnectCallbackDelegate
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes the Rendezvous class
        /// </summary>
        /// <param name="informationManager"></param>
        public static void Initialize(IInformationManager informationManager)
        {
            try
            {
                InformationManager = informationManager;
                // The method group converts to CallbackDelegate; because Connect is private,
                // outside code reaches it only through this delegate.
                ConnectCallbackDelegate = Connect;
                Log.BrokerAgent.TraceInformation("Rendezvous class initialized");
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller gets no signal that
                // initialization failed.
                Log.BrokerAgent.TraceError("Rendezvous.Initialize exception={0}", e.ToString());
            }
        }

        /// <summary>
        /// Returns the Connect Callback
        /// </summary>
        /// <returns></returns>
        public static CallbackDelegate GetConnectCallback()
        {
            Log.BrokerAgent.TraceInformation("Rendezvous GetConnectCallback called");
            return ConnectCallbackDelegate;
        }

        /// <summary>
        /// Ngs Rendezvous Connect Callback
        /// </summary>
        /// <param name="data"> Json string of connection parameters from the Ngs Rendezvous channel.</param>
        /// <returns>Result of preparing the rendezvous connection; 1 if the request could not be handled</returns>
        private static int Connect(string data)
        {
            // The value 1 means failure and is returned unchanged when validation fails or an
            // exception is thrown.
            int result = 1;

            try
            {
                ConnectCallback connectDetail = JsonConvert.DeserializeObject<ConnectCallback>(data);
                // A payload without a connect object leaves connectDetail.connect null, so this
                // line throws and the catch returns 1.
                if (!string.IsNullOrWhiteSpace(connectDetail.connect.ngsFqdn) && !string.IsNullOrWhiteSpace(connectDetail.connect.ngsToken))
                {
                    Log.BrokerAgent.TraceInformation("NgsRendezvousConnect: ngsTransactionId {0}", connectDetail.connect.ngsTransactionId);
                    Guid ngsTransactionId = Guid.Empty;
                    // A missing or empty transaction id silently keeps Guid.Empty; a non-empty id
                    // that fails to parse, such as "abc", logs a warning and also leaves
                    // Guid.Empty.
                    if (!string.IsNullOrEmpty(connectDetail.connect.ngsTransactionId) && !Guid.TryParse(connectDetail.connect.ngsTransactionId, out ngsTransactionId))
                    {
                        Log.BrokerAgent.TraceWarning("NgsRendezvousConnect: Failed to convert ngsTransactionId '{0}' to Guid; using empty Guid instead", connectDetail.connect.ngsTransactionId);
                    }
                    using (var activity = activitySource.StartActivity("Rendezvous.Connect", ActivityKind.Client, ngsTransactionId))
                    {
                        activity.SetCasActivity(activity.TransactionGuid());
                        // Arguments go in the order protocol, token, FQDN, port.
                        var prepareResult = InformationManager.StackManager.PrepareRendezvousConnection(connectDetail.connect.ngsProtocol, connectDetail.connect.ngsToken, connectDetail.connect.ngsFqdn, connectDetail.connect.ngsPort, 2);

                        result = prepareResult.Result;

                        Log.BrokerAgent.TraceInformation(
                            "NgsRendezvousConnect (Protocol: {0})  RendezvousFqdn: {1} RendezvousPort: {2} TransactionId: {3} Exit(Result: {4})",
                            connectDetail.connect.ngsProtocol,
                            connectDetail.connect.ngsFqdn,
                            connectDetail.connect.ngsPort,
                            connectDetail.connect.ngsTransactionId,
                            prepareResult.Result);

                        // Returning inside the using block disposes the activity only after the
                        // exit log is written.
                        return result;
                    }
                }

                // This line is reached only when the FQDN or token check fails.
                Log.BrokerAgent.TraceError("NgsRendezvousConnect Invalid input parameters - ngsFqdn and/or ngsToken were null or empty");
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("RegisterRendezvousConnectCallBack exception  = {0}", e.ToString());
            }

            return result;
        }
    }
}
