/*
 * Serves one length-prefixed protobuf request from a socket. It reads a size, reads exactly that
 * many bytes, parses them as a ToWorkerMessage and hands the message and the socket to ProtobufCbp
 * for dispatch. The socket is closed before the method returns, whether it succeeds, rejects the
 * input or throws.
 */
namespace Obrotro.Fenvavel.LegacyCbp
{
    using Obrotro.Fenvavel.BrokerAgent.Log;
    using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
    using Google.Protobuf;
    using System;
    using System.Net.Sockets;

    public class WorkerThread
    {
        private Socket sock;

        public WorkerThread(Socket sock)
        {
            this.sock = sock;
        }

        public void ProcessWorkerMessage()
        {
            try
            {
                int messageLength = UDS.ReadMessageSize(sock);
                // Only a negative size is rejected here, and the method returns before allocating
                // a buffer.
                if (messageLength < 0)
                {
                    CBP.TraceError("ProcessWorkerMessage: Received invalid length from Broker: {0}.", messageLength);
                    sock.Close();
                    return;
                }
                CBP.TraceInformation("ProcessWorkerMessage: Ready to receive message from Broker, size {0}.", messageLength);

                byte[] readBuffer = new byte[messageLength];
                int readSize = UDS.ReceiveAll(sock, readBuffer, messageLength);
                CBP.TraceInformation("ProcessWorkerMessage: Received message from Broker, size {0}.", readSize);

                // A short read, for example 40 of 100 bytes, skips parsing, so a truncated message
                // is never dispatched.
                if (readSize == messageLength)
                {
                    var parser = ToWorkerMessage.Parser;
                    ToWorkerMessage message = parser.ParseFrom(readBuffer, 0, messageLength);
                    // The socket is passed along so the dispatcher can use it before it is closed
                    // below.
                    ProtobufCbp.ParseToWorkerMessage(message, sock);
                }
                else
                {
                    CBP.TraceError("ProcessWorkerMessage: readSize does not match messageLength.");
                }

                sock.Close();
            }
            catch (Exception ex)
            {
                // Any exception, including a protobuf parse failure, is logged with its stack
                // trace, and the socket is closed.
                CBP.TraceError(ex.Message);
                CBPDebug.TraceInformation(ex.StackTrace);
                if (sock != null)
                {
                    sock.Close();
                }
            }
        }
    }
}
