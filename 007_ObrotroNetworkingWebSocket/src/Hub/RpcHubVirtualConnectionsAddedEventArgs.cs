/*
 * Pairs a list of connections with a revision number as event data, both fixed in the constructor.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubVirtualConnectionsAddedEventArgs : EventArgs
    {
        public RpcHubVirtualConnectionsAddedEventArgs(IList<RpcHubConnection> rpcHubConnections, long revisionNumber)
        {
            Connections = rpcHubConnections;
            RevisionNumber = revisionNumber;
        }

        /// <summary>
        /// The list passed in is kept by reference, so later changes to it show here.
        /// </summary>
        public IList<RpcHubConnection> Connections
        {
            get;
        }

        public long RevisionNumber
        {
            get;
        }
    }
}
