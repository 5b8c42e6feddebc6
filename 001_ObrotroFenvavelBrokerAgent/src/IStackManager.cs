using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Controls the remote display stack through stack control.
    /// </summary>
    public interface IStackManager : IDisposable
    {
        /// <summary>
        /// Must run before any other call. simulatedStack lets a stack be passed in.
        /// </summary>
        void Initialize(IInformationManager cache, IIcaStackControl simulatedStack);

        /// <summary>
        /// Contact the stack control server
        /// Query the stackcapabilities
        /// Compare stackcapabilities
        /// return new corrected stackcapabilities
        /// or throw an exception
        /// </summary>
        /// <returns>Updated Stack Capabilities</returns>
        StackCapabilities ConnectToStackControlServerAndVerify();

        /// <summary>
        /// retryCount limits the attempts. The capabilities are updated through ref.
        /// </summary>
        void ConnectToStackControlServer(ref StackCapabilities actualStackCapabilities, int retryCount);

        /// <summary>
        /// isReconnect with both hashes prepares a reconnect, and browserName names a published
        /// app.
        /// </summary>
        PrepareForConnectionReply PrepareForConnection(AgentProtocol protocol,
            Guid sessionKey,
            string launchToken,
            TimeSpan timeout,
            bool isReconnect,
            byte[] launchRefHash,
            byte[] ticketHash, string browserName);

        /// <summary>
        /// Prepares a rendezvous connection to the given FQDN and port. The protocol is passed as
        /// an int.
        /// </summary>
        PrepareForRendezvousReply PrepareRendezvousConnection(int protocol, string token, string fqdn, int port);

        /// <summary>
        /// The same, naming the rendezvous protocol version that the stack is to use.
        /// </summary>
        PrepareForRendezvousReply PrepareRendezvousConnection(int protocol, string token, string fqdn, int port, int rendezvousVersion);

        /// <summary>
        /// Cancels an earlier PrepareForConnection for the key.
        /// </summary>
        void CancelPrepareForConnection(Guid sessionKey);

        /// <summary>
        /// Stack control disconnect method.
        /// </summary>
        void Disconnect(Guid sessionKey, TimeSpan timeout, SessionOpReason reason);

        /// <summary>
        /// The timeout and reason are passed with the logoff.
        /// </summary>
        void LogOff(Guid sessionKey, TimeSpan timeout, SessionOpReason reason);

        /// <summary>
        /// style is a uint.
        /// </summary>
        void SendMessage(Guid sessionKey,
                            string title,
                            string message,
                            uint style,
                            TimeSpan timeout,
                            SessionOpReason reason);

        /// <summary>
        /// Disconnects every session.
        /// </summary>
        void DisconnectAll(TimeSpan timeout, SessionOpReason reason);

        /// <summary>
        /// notifyUser tells the session that recording has started.
        /// </summary>
        void StartRecording(Guid sessionKey, bool notifyUser, TimeSpan timeout, SessionOpReason reason);

        /// <summary>
        /// Stops recording in the session.
        /// </summary>
        void StopRecording(Guid sessionKey, TimeSpan timeout, SessionOpReason reason);

        /// <summary>
        /// The status comes back through the out parameter.
        /// </summary>
        void GetRecordingStatus(Guid sessionKey, TimeSpan timeout, SessionOpReason reason, out bool recordingStatus);

        /// <summary>
        /// Lists the session keys the stack knows.
        /// </summary>
        IList<Guid> EnumerateSessionKeys();

        /// <summary>
        /// Leaves high availability mode.
        /// </summary>
        void ExitHighAvailabilityMode();

        /// <summary>
        /// log code to track down problem of "flip back and forth" rebooting in HA mode.
        /// </summary>
        bool DetermineHighAvailabilityMode(DateTime? firstRegistrationAttemptTime);

        /// <summary>
        /// True while in high availability mode.
        /// </summary>
        bool InHighAvailabilityMode { get; }

        /// <summary>
        /// The VDA operation mode reported by the stack.
        /// </summary>
        VdaOperationMode VdaOperationModeValue { get; }

        /// <summary>
        /// Sets the stack features and the hash crypt method.
        /// </summary>
        void SetStackFeatures(UInt32 stackFeatures, UInt32 hashCrypMethod);

        /// <summary>
        /// Reads the capabilities of the stack.
        /// </summary>
        StackCapabilities QueryStackCapabilities();

        /// <summary>
        /// This gets a UserToken associated with a user on the session key.
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>UserToken returned</returns>
        UInt32 QuerySingleUserToken(Guid sessionKey, bool domainUserOnly);

        /// <summary>
        /// Returns user details for the session.
        /// </summary>
        UserInfo QuerySingleUserInfo(Guid sessionKey);

        /// <summary>
        /// Restarts the VDA.
        /// </summary>
        void RestartVda();

        /// <summary>
        /// Returns the CAL bytes for an id from QueryRdsCalIds.
        /// </summary>
        byte[] QueryRdsCal(int rdsCalId);

        /// <summary>
        /// Lists the CAL ids, to use with QueryRdsCal.
        /// </summary>
        int[] QueryRdsCalIds();

        /// <summary>
        /// Marks the given CAL ids as replicated.
        /// </summary>
        void MarkRdsCalsReplicated(int[] rdsCalIds);
    }
}
