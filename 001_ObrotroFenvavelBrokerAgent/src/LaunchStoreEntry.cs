using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Enum with a list of str to api accepted for by the acceptLandStoreEntry method
    /// </summary>
    public enum LaunchStoreApiType
    {
        /// <summary>
        /// Accept the str and call Query Rs App Information
        /// </summary>
        QueryRsAppInformation,

        /// <summary>
        /// Accept the str and call Query Broker Session Properties.
        /// </summary>
        QueryBrokerSessionProperties
    }

    /// <summary>
    /// Enumeration of states the launch store entry can move through
    /// </summary>
    public enum LaunchEntryState
    {
        /// <summary>
        /// Zero value, so an entry that was never set is invalid.
        /// </summary>
        InvalidEntry,
        /// <summary>
        /// Prepared, but no exchange yet.
        /// </summary>
        NotExchanged,
        /// <summary>
        /// The ticket exchange has happened.
        /// </summary>
        Exchanged,
        /// <summary>
        /// The user has logged on.
        /// </summary>
        LoggedOn,
        /// <summary>
        /// Licensing has been queried.
        /// </summary>
        PostLicenseQueried,
        /// <summary>
        /// Final state.
        /// </summary>
        Terminated
    }
}
