/*
 * Bundles a read-only map from string keys to Uri values with a connection and a revision number
 * as event data, all set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubServersListReceivedEventArgs : EventArgs
    {
        public RpcHubServersListReceivedEventArgs(RpcHubConnection rpcHubConnection, IReadOnlyDictionary<string, Uri> serversList, long newRevisionNumber)
        {
            Connection = rpcHubConnection;
            ServersList = serversList;
            NewRevisionNumber = newRevisionNumber;
        }

        public RpcHubConnection Connection
        {
            get;
        }

        public long NewRevisionNumber
        {
            get;
        }

        /// <summary>
        /// Typed as IReadOnlyDictionary, so handlers get no add or remove methods through this
        /// property.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public IReadOnlyDictionary<string, Uri> ServersList
        {
            get;
        }
    }
}
