using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Contract for the store of pending launches, keyed by session key, that backs the prepare and
    /// ticket exchange steps. Disposable, so the owner releases it when the agent stops.
    /// </summary>
    public interface ILaunchStore : IDisposable
    {
        /// <summary>
        /// Called on StatupRetryTimer firing to init launch store.
        /// </summary>
        void InitializeLaunchStore(CbpVersion cbpVersion, SessionBrokeringMode sessionMode);

        /// <summary>
        /// ReInitializeLaunchStore is called when we are capable of switching
        /// to Legacy Cbp V1 session mode and we are switching the session mode.
        ///
        /// Default implementation of a re InitializeLaunchStore
        /// </summary>
        /// <param name="cbpVersion"></param>
        /// <param name="sessionMode"></param>
        void ReInitializeLaunchStore(CbpVersion cbpVersion, SessionBrokeringMode sessionMode);

        #region LaunchAndSessionManagement

        /// <summary>
        /// (V2 only). Notifies the agent LaunchStore that a brokered session is about to
        /// start some time in the future.
        ///
        /// This function will add the PrepareRequest to the Dictionary keyed on the SessionKey.
        /// The entry is removed either because of a timeout set by launchExpirationTime or when
        /// the session key is moved to the terminated state.
        /// In the V1 session mode launch entries are not timed out and the timeout is ignored.
        ///
        /// If an entry with the same session key already exists in the dictionary,
        /// the function returns a Guid.Empty.
        /// </summary>
        /// <param name="sessionKey">An unique session key identifying this launch</param>
        /// <param name="launchPrepareRequest">The accompanying Prepare() request data required for the
        /// validate/ticket exchange</param>
        /// <param name="launchExpirationTime">Launch read timeout. This is the time allowed for the
        /// client to read the ICA file with the launch hash and then send an exchange message
        /// with a hash of the launch ticket.</param>
        /// <param name="prepareProtocol">The protocol used to deliver the launch request</param>
        /// <param name="connectionMode">Identifies the contents of the OpaqueBlob in terms of leased session (ConnectionLeaseDetails)
        /// versus direct session (ConnectionDetails)</param>
        Guid AddLaunchEntry(Guid sessionKey,
            PrepareRequest launchPrepareRequest,
            TimeSpan launchExpirationTime,
            AgentProtocol prepareProtocol,
            AgentConnectionMode connectionMode);

        /// <summary>
        /// Service a validate/ticket exchange. In session less this entry is removed from
        /// the available launch entries.
        /// In the case of a reconnect, the refHash, ticketHash and sessionkey are passed
        /// in directly. This will result in a prepare for connection for a persistent connection.
        /// </summary>
        /// <param name="ticketHash">The presented hash to exchange</param>
        /// <param name="launchRefHash">The launch hash presented in the ini file</param>
        /// <param name="sessionKey">The session key</param>
        /// <param name="exchangeExpiration">Time allowed between exchange and logon complete. If the session
        /// was not in the arbitration cancel state and the timeout has expired, the session
        /// key state is moved to the terminated state.</param>
        /// <returns>Returns ExchangeResults</returns>
        ExchangeResult ExchangeHash(byte[] ticketHash, byte[] launchRefHash,
            Guid sessionKey, TimeSpan exchangeExpiration);


        /// <summary>
        /// Picks among the user's existing sessions for a launch over the given protocol. The
        /// result uses the same ExchangeResult type as ExchangeHash, so callers handle both the
        /// same way.
        /// </summary>
        ExchangeResult PerformSessionArbitration(string[] userSessions, AgentProtocol protocol);

        /// <summary>
        ///  QueryRsAppInformation queries the launch store for information related to reverse seamless apps
        ///  using the Launch store interface instead of using the PassThrough interface to the controller.
        /// </summary>
        IList<ReverseSeamlessApp> QueryRsAppInformation(Guid sessionKey);

        /// <summary>
        ///     Get available session properties for the given session key.
        /// </summary>
        /// <param name="sessionKey">Launch store entry session key</param>
        /// <returns> session properties, otherwise NULL</returns>
        List<KeyValuePair<string, string>> QueryBrokerSessionProperties(Guid sessionKey);

        /// <summary>
        ///     Get avaiable session property for the given session key.
        /// </summary>
        /// <param name="sessionKey">Launch store entry session key</param>
        /// <param name="sessionProperty">Session property name</param>
        /// <returns> session property value, otherwise NULL</returns>
        string QuerySingleBrokerSessionProperty(Guid sessionKey, string sessionProperty);

        /// <summary>
        /// Returns the prepare request kept for a session key after its ticket exchange, so later
        /// steps can read the launch data once the entry has left the available launches.
        /// </summary>
        PrepareRequest ReturnExchangedPrepareRequest(Guid sessionKey);

        #endregion


        #region Vda OperationalStateAudit

        /// <summary>
        /// Methods used for reporting on the audit console. Returns a IEnumerable
        /// collection that will be enumerated for output to Vda Operational State
        /// </summary>
        /// <returns>An IEnumerable collection of LaunchStoreAuditEntry entries</returns>
        IEnumerable<LaunchStoreAuditEntry> AuditLaunchStore();

        /// <summary>
        /// Maps the user in a prepare request to a local account. It sits in the audit region but
        /// is a separate operation.
        /// </summary>
        LocalAccount AddLocalMappedAccountUser(PrepareRequest prepareRequest);


        #endregion
    }
}
