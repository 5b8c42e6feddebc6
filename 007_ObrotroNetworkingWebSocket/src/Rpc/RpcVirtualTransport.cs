/*
 * Transport for an RPC connection whose traffic is routed through another RpcConnection rather
 * than a socket of its own. Each outgoing packet is prefixed with a header that holds a size word,
 * a GatewayHeader and two type bytes. Finished streams are handed to the carrying connection's
 * work queue. InitHeader sets the connection id in that header, so it should run before the
 * InitFor methods. Closing only detaches the carrying connection, acks are not sent, and
 * OverwriteHeader is not supported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.InteropServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal sealed class RpcVirtualTransport : IRpcWebSocketTransport
    {        
        /// <summary>
        /// Explicit layout puts the size word at offset 0 and the GatewayHeader at offset 2, with a
        /// 22-byte minimum size; sizeof(Header) then gives the offset of the two type bytes that
        /// follow it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 22)]
        [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Gateway")]
        [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "_a")]
        [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Subject")]
        private struct Header
        {
            [FieldOffset(0)][SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")] public ushort Size;
            [FieldOffset(2)][SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")] public GatewayHeader Gateway;
        }
        
        private RpcConnection m_connection;        
        private Header m_sendHeader;

        #region IRpcTransport
        bool IRpcWebSocketTransport.IsVirtual { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => true; }
        bool IRpcWebSocketTransport.IsGateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => false; }
        /// <summary>
        /// Both bytes of 0xFFFF are 0xFF, so byte order does not matter here; the return value is
        /// the count of prefix bytes before the payload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForRpcPacket(byte* p)
        {
            // Set the 'VirtualHeader' + RPC packet magic
            *(Header*)p = m_sendHeader;
            *(short*)(p + sizeof(Header)) = unchecked((short)0xFFFF);
            return sizeof(Header) + 2;
        }
        /// <summary>
        /// On a little-endian machine 0xFEFF is stored as the bytes 0xFF 0xFE, the same last two
        /// bytes that the direct transport writes for a blob prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForBlob(byte* p)
        {
            // Set the 'VirtualHeader' + RawData packet magic
            *(Header*)p = m_sendHeader;
            *(short*)(p + sizeof(Header)) = unchecked((short)0xFEFF);
            return sizeof(Header) + 2;
        }
        /// <summary>
        /// The id is written high byte first and only its low 16 bits survive: id 0x12345 becomes
        /// the bytes 0x23, 0x45.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForStreaming(byte* p, int id)
        {
            // Set the 'VirtualHeader' + StreamData packet type
            *(Header*)(p) = m_sendHeader;
            p[sizeof(Header)] = (byte)(0xFF & (id >> 8));
            p[sizeof(Header) +1] = (byte)(0xFF & id);
            return sizeof(Header) + 2;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p) { throw new NotSupportedException(); }
        /// <summary>
        /// Exposes the connection this transport routes through; the value is null once a close has
        /// run.
        /// </summary>
        RpcConnection IRpcWebSocketTransport.Gateway => m_connection;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.EnqueueStream(SegmentedStream segmentedStream)
        {
            m_connection.EnqueueWorkItem(new RpcWorkItem { BytesStream = segmentedStream });
        }
        /// <summary>
        /// This transport sends no acks, so calls are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.SendAck() { }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        Task<bool> IRpcWebSocketTransport.CloseAsync(DisconnectedReason reason, string statusDescription)
        {
            // The atomic exchange makes closing happen once: only the first caller sees a non-null
            // connection and gets true, and every later call gets false.
            return Task.FromResult(Interlocked.Exchange(ref m_connection, null) != null);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        Task<bool> IRpcWebSocketTransport.CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription)
        {
            return Task.FromResult(Interlocked.Exchange(ref m_connection, null) != null);
        }
        bool IRpcWebSocketTransport.IsClosedOrClosing
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Copying to a local stops a concurrent close from nulling the field between the
                // null check and the IsClosedOrClosing call.
                var c = m_connection;
                return c == null || c.IsClosedOrClosing;
            }
        }
        #endregion

        public RpcVirtualTransport(RpcConnection connection)
        {
            m_connection = connection;
        }

        /// <summary>
        /// Shifting the size into the high byte puts it second in little-endian memory, after a
        /// zero byte. Flags is 0 here, unlike the Request flag the gateway transport uses.
        /// </summary>
        public unsafe void InitHeader(string connectionId)
        {
            // Init the Virtual Transport header with the GatewayHeader provided by the Server.
            m_sendHeader = new Header
            {
                Size = (ushort)(sizeof(GatewayHeader) << 8),
                Gateway = new GatewayHeader { Subject = new Guid(connectionId), Flags = 0, Reserved1 = 0, Reserved2 = 0, Reserved3 = 0 }
            };
        }
    }
}
