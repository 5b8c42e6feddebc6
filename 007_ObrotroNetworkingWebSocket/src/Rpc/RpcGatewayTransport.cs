/*
 * Specializes the WebSocket RPC transport for a gateway connection. It reports itself as a
 * gateway. Once InitGatewayHeader has built a request header from the connection id,
 * OverwriteHeader copies that header into whatever GatewayHeader slot the caller passes.
 */
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal sealed class RpcGatewayTransport : RpcWebSocketTransport, IRpcWebSocketTransport
    {
        /// <summary>
        /// This is the header that OverwriteHeader copies out; it keeps its default value until
        /// InitGatewayHeader runs.
        /// </summary>
        private GatewayHeader m_gatewayHeader;

        #region IRpcWebSocketTransport
        bool IRpcWebSocketTransport.IsGateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => true; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p) { *p = m_gatewayHeader; }
        RpcConnection IRpcWebSocketTransport.Gateway => null;
        #endregion

        public RpcGatewayTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendMultipleAcks, sendQueueThreadPool) { }

        public override void InitGatewayHeader(string connectionId)
        {
            // new Guid throws if connectionId is null or not in a Guid format, and the field is
            // then left as it was.
            m_gatewayHeader = new GatewayHeader { Subject = new Guid(connectionId), Flags = GatewayFlags.Request, Reserved1 = 0, Reserved2 = 0, Reserved3 = 0 };
        }
    }
}
