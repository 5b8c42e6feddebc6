namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface for the Session Query Channel, use to query session info from the VDA
    /// This Channel can only used for local host.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface IQueryAgent
    {
        /// <summary>
        /// Query a session information on the local host.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Session List</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryAllSessionsReply QueryAllSessions(QueryAllSessionsRequest request);

        /// <summary>
        /// Query a session information on the local host.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Session List</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryAllSessionsReply2 QueryAllSessions2(QueryAllSessionsRequest request);

        /// <summary>
        /// Query all users for a numerous set of capabilities, returning information only for those users that satisfy
        /// all of the capabilities.
        /// </summary>
        /// <param name="request">The request to use for the query.</param>
        /// <returns>A list of UserEntry's</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryUsersReply QueryUsers(QueryUsersRequest request);

        /// <summary>
        /// Query a registered FTA information of local/remote users on the VDA.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>FTA List</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryAllFtasReply QueryAllFtas(QueryAllFtasRequest request);

        /// <summary>
        /// Query a start menu shortcut for a local/remote user on the VDA.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>List of ShortcutNames associated with a user</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcuts(QueryAllStartMenuShortcutsRequest request);

        /// <summary>
        /// Query the icon of the specified start menu shortcut for the specified user.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The icon as a byte array, encoding the specified portable network graphic (as a byte array) for the start menu shortcut.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        QueryStartMenuShortcutIconReply QueryStartMenuShortcutIcon(QueryStartMenuShortcutIconRequest request);

        /// <summary>
        /// Provides a simple test to see whether the worker is reachable.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        void Test();
    }
}
