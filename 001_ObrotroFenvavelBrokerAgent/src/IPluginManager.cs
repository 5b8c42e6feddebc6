using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// this interface defines the contract with the infrastructure partner.
    /// This interface is implemented by plugins
    /// </summary>
    public interface IPluginManager :IDisposable
    {
        /// <summary>
        /// Loads the plugins. Capabilities and messaging depend on the loaded set, so this runs
        /// before them.
        /// </summary>
        void LoadPlugins();

        /// <summary>
        /// This method provides the plugin with the list of capabilities the VDA supports which
        /// it will be reporting to the controller.
        /// </summary>
        IList<string> Capabilities { get; }

        /// <summary>
        /// This method requests the plugin to queue the specified message to the
        /// specified plugin for that plugin to process.
        /// </summary>
        /// <param name="plugin">The plugin to queue the plugin message to</param>
        /// <param name="commandName">The command name passed to the plugin for processing</param>
        /// <param name="payload">An optional message payload included in the above message for processing</param>
        /// <returns>true if message was queued to the specified plugin</returns>
        bool QueueMessageToPlugin(string plugin,
            string commandName,
            byte[] payload);

        /// <summary>
        /// handler for registraion events
        /// </summary>
        void NotifyRegistrationEvent(RegistrationEvent registrationEvent, CbpVersion cbpVersion);

        /// <summary>
        /// Handler for connection events
        /// </summary>
        void NotifyConnectEvent(AgentProtocol agentProtocol);

        /// <summary>
        /// Handler for session events
        /// </summary>
        void NotifySessionEvent(Guid sessionKey, AgentSessionEvent sessionEventType, TerminateReasonCode reasonCode);


        /// <summary>
        /// Handler for app events in a session. The resource type tells the kinds of app apart.
        /// </summary>
        void NotifyAppEvent(Guid sessionKey, AgentAppEvent appEventType, string browserName, CbpResourceType appType);

        /// <summary>
        /// Handler for PrepareSession events
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="isReconnect"></param>
        /// <param name="domain"></param>
        /// <param name="username"></param>
        /// <param name="launchToken"></param>
        void NotifyPrepareSessionEvent(Guid sessionKey,
            bool isReconnect,
            string domain,
            string username,
            string launchToken,
            bool success);

        /// <summary>
        /// Handler for Validate Session events
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="isValidated"></param>
        /// <param name="validationResponseTimeStamp"></param>
        /// <param name="isReconnect"></param>
        void NotifyValidateSessionEvent(Guid sessionKey,
            ValidateTicketExchangeResult isValidated,
            DateTime validationResponseTimeStamp,
            bool isReconnect);

        /// <summary>
        /// Perform the synchronous plugin call and wait for the results
        /// </summary>
        /// <param name="targetPlugin">target plugin</param>
        /// <param name="messages">A SynchronousMessageList is an aggregation of plugin messages</param>
        /// <returns>returns a SynchronousMessageResponseList of the a response to SynchronousMessageList</returns>
        SynchronousMessageResponseList CallPluginSynchronousMethod(string targetPlugin,
                                                     SynchronousMessageList messages);

        /// <summary>
        /// Log plugins - writes the name of the plugins to the EventLog indicating that the plugin has loaded
        /// </summary>
        void LogPlugins();
    }
}
