using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The raw stack control interface that IStackManager wraps.
    /// </summary>
    public interface IIcaStackControl
    {
        /// <summary>
        /// Must connect before the other calls.
        /// </summary>
        void ConnectToStackControlServer();

        /// <summary>
        /// Reads the capabilities of the stack.
        /// </summary>
        StackCapabilities QueryStackCapabilities();

        /// <summary>
        /// The second argument is the maximum credential security algorithm.
        /// </summary>
        void SetStackFeatures(UInt32 stackFeatures, UInt32 stackMaxCredentialSecurityAlgorithm);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="selectedProtocol">The protocol</param>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        /// <param name="timeout">The timeout</param>
        /// <param name="isReconnect">isReconnect Boolean is true if this is a repeat 'prepareForConnection' call for an existing connection, is false for a call which is the first for a new connection.</param>
        /// <param name="launchRefHash">The launch ref hash</param>
        /// <param name="ticketHash">The ticket hash</param>
        /// <returns>The stack control return code</returns>
        PrepareForConnectionReply PrepareForConnection(
            AgentProtocol selectedProtocol,
            Guid sessionKey,
            TimeSpan timeout,
            bool isReconnect,
            byte[] launchRefHash,
            byte[] ticketHash, string browserName);

        /// <summary>
        /// The protocol is passed as an int.
        /// </summary>
        PrepareForRendezvousReply PrepareRendezvousConnection(
          int protocol,
          string token,
          string fqdn,
          int port,
          int rendezvousVersion);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        void CancelPrepareForConnection(Guid sessionKey);


        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        void Disconnect(Guid sessionKey);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        void Logoff(Guid sessionKey);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        /// <param name="notifyUser">true if the session should be notified that it is being recorded</param>
        void StartRecording(Guid sessionKey, bool notifyUser);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        void StopRecording(Guid sessionKey);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        /// <param name="isRecording">true if recording is in progress or false if not.</param>
        void GetRecordingStatus(Guid sessionKey, out bool isRecording);

        /// <summary>
        /// Translate from a call to the Isac stack control interface.
        /// </summary>
        /// <param name="sessionKey">The session key to use in the stackcontrol call</param>
        /// <param name="title">The message title</param>
        /// <param name="message">The message to show</param>
        /// <param name="messageBoxStyle">The message box style</param>
        /// <param name="timeout">The timeout</param>
        void SendMessage(Guid sessionKey,
            string title,
            string message,
            UInt32 messageBoxStyle,
            Int32 timeout);

        /// <summary>
        /// Restarts the VDA.
        /// </summary>
        void RestartVda();

        /// <summary>
        /// Return a list of session keys in the current session table.
        /// </summary>
        /// <returns>list of session Keys or an empty list</returns>
        IList<Guid> EnumerateSessionKeys();

        /// <summary>
        /// This method take a session key and returns the UserToken assoicated with the specified session
        /// key.
        /// </summary>
        /// <param name="sessionKey">they session key</param>
        /// <returns>UserToken of null or UserToken</returns>
        UInt32 GetUserToken(Guid sessionKey, UInt32 processId);

        /// <summary>
        /// Returns user details for the session.
        /// </summary>
        UserInfo GetUserInfo(Guid SessionKey);

        /// <summary>
        /// Returns the CAL bytes for an id from QueryRdsCalIds.
        /// </summary>
        byte[] QueryRdsCal(int rdsCalId);

        /// <summary>
        /// Lists the CAL ids.
        /// </summary>
        int[] QueryRdsCalIds();

        /// <summary>
        /// Marks the given CAL ids as replicated.
        /// </summary>
        void MarkRdsCalsReplicated(int[] rdsCalIds);
    }
}
