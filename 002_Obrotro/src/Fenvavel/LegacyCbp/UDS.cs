/*
 * Carries one request and reply with the broker over a Unix domain socket. Each frame is a 4-byte
 * int length from BitConverter followed by the payload bytes. SendtoBroker opens a fresh
 * connection per call, writes the frame with SendAll, reads the reply length with ReadMessageSize
 * and the payload with ReceiveMessage, then closes the socket. MsgLen and Data are set only when
 * the whole reply arrived; errors are logged and the message is returned as constructed.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Google.Protobuf;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public class UDS
    {
        /// <summary>
        /// 1 MiB, used both as the socket send and receive buffer size and as the cap on
        /// ReceiveMessage's chunk.
        /// </summary>
        private static int SocketBufferSize = 1024 * 1024;
        /// <summary>
        /// Width of the length prefix, matching the 4 bytes BitConverter produces for an int.
        /// </summary>
        private static int SIZE_LEN = 4;

        public static int ReadMessageSize(Socket s)
        {
            int messageLength = 0;
            byte[] buff = new byte[SIZE_LEN];
            int bytesRec = s.Receive(buff);
            CBP.TraceInformation("ReadMessageSize: receive length bytes, size: {0}", bytesRec);

            // The prefix is decoded in the host's byte order, the same order that
            // BitConverter.GetBytes in SendAll writes.
            messageLength = BitConverter.ToInt32(buff, 0);
            return messageLength;

        }

        /// <summary>
        /// Fills the caller's buffer in place from offset 0. Each Receive asks only for the bytes
        /// still missing, until messageLength bytes have arrived or Receive returns 0. The buffer
        /// must hold at least messageLength bytes. Socket errors are logged and the partial count
        /// is returned, so callers should compare the result with messageLength.
        /// </summary>
        public static int ReceiveAll(Socket s, byte[] buff, int messageLength)
        {
            int bytesTotal = 0;
            int bytesRec = 0;

            try
            {
                while (bytesTotal < messageLength &&
                       (bytesRec = s.Receive(buff, bytesTotal, messageLength - bytesTotal, SocketFlags.None)) > 0)
                {
                    bytesTotal = bytesTotal + bytesRec;
                    CBP.TraceInformation("ReceiveAll: receive data, size: {0}", bytesTotal);
                    if (bytesTotal == messageLength)
                    {
                        CBP.TraceInformation("ReceiveAll: receive all bytes.");
                        break;
                    }
                }

            }
            catch (SocketException ex)
            {
                CBP.TraceInformation(ex.Message);
            }
            return bytesTotal;
        }

        private static byte[] ReceiveMessage(Socket s, int messageLength)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The chunk is capped at SocketBufferSize. For example, a 3,000,000-byte reply
                // uses a 1,048,576-byte chunk and needs at least three reads, while a 0-byte reply
                // skips the loop and returns an empty array.
                byte[] chunk = new byte[Math.Min(messageLength, SocketBufferSize)];
                int bytesTotal = 0;
                try
                {
                    while (bytesTotal < messageLength)
                    {
                        int bytesRec = s.Receive(chunk, 0, Math.Min(chunk.Length, messageLength - bytesTotal), SocketFlags.None);
                        // A return of 0 means the peer closed; the bytes read so far are returned,
                        // and SendtoBroker spots the shortfall by comparing lengths.
                        if (bytesRec <= 0)
                            break;
                        stream.Write(chunk, 0, bytesRec);
                        bytesTotal += bytesRec;
                    }
                }
                catch (SocketException ex)
                {
                    CBP.TraceInformation(ex.Message);
                }
                return stream.ToArray();
            }
        }


        public static int SendAll(Socket s, byte[] buff)
        {
            int messageLength = buff.Length;

            // The length prefix goes first. The count this method returns covers only the payload,
            // not these 4 bytes.
            int bytesSend = s.Send(BitConverter.GetBytes(messageLength));

            CBP.TraceInformation("SendAll: send length bytes, size: {0}", bytesSend);
            int bytesTotal = s.Send(buff);
            CBP.TraceInformation("SendAll: send data bytes, size: {0}", bytesTotal);

            return bytesTotal;
        }

        public static ProtobufCommon.ProtobufMessage SendtoBroker(ToControllerMessage message)
        {
            byte[] sendBytes = message.ToByteArray();

            Socket s = new Socket(System.Net.Sockets.AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            s.ReceiveBufferSize = SocketBufferSize;
            s.SendBufferSize = SocketBufferSize;
            UnixDomainSocketEndPoint ep = new UnixDomainSocketEndPoint(ProtobufCommon.controllerSocketFile);

            ProtobufCommon.ProtobufMessage reply = new ProtobufCommon.ProtobufMessage();
            try
            {
                s.Connect(ep);
                int bytesSend = SendAll(s, sendBytes);
                CBP.TraceInformation("SendtoBroker: Sending message to Broker. total size: {0}, sent size: {1}", sendBytes.Length, bytesSend);

                int readSize = ReadMessageSize(s);
                if (readSize < 0)
                {
                    CBP.TraceError("SendtoBroker: Received invalid length from Broker: {0}.", readSize);
                }
                else
                {
                    CBP.TraceInformation("SendtoBroker: Ready to receive message from Broker, size {0}.", readSize);
                    byte[] recvBytes = ReceiveMessage(s, readSize);
                    int bytesRec = recvBytes.Length;
                    CBP.TraceInformation("SendtoBroker: Received message from Broker, size {0}.", bytesRec);

                    // Data is set only when the byte count matches the announced length; on a
                    // short read the reply keeps its constructed state.
                    if (bytesRec == readSize)
                    {
                        reply.MsgLen = readSize;
                        reply.Data = recvBytes;
                    }
                    else
                    {
                        CBP.TraceError("SendtoBroker: readSize does not match messageLength.");
                    }
                }
                s.Close();
            }
            catch (Exception e)
            {
                CBP.TraceError(e.Message);
                CBPDebug.TraceInformation(e.StackTrace);
                if (s != null)
                {
                    s.Close();
                }
            }
            return reply;
        }
    }
}
