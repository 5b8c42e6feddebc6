/*
 * Talks to a local event server over a Unix domain stream socket at a fixed path. Connect opens
 * the socket, Process sends one CollectEvent request and then blocks reading framed replies, and
 * Stop closes the socket. Each frame is a 17-byte header followed by a body whose length the
 * header gives. Each CollectEventReply body is decoded and its JSON passed to the caller's
 * callback.
 */
using System;
using System.Net.Sockets;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.CasEvents
{
    public class EtClient
    {
        private readonly string _etServerPath = "/var/xdl/.ctxetserver";
        private Socket _sock = null;
        private UnixDomainSocketEndPoint _endpoint;

        public string ServerPath
        {
            get { return _etServerPath; }
        }

        public EtClient()
        {
        }

        /// <summary>
        /// Must run before Process, which uses the socket created here.
        /// </summary>
        public void Connect()
        {
            _sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            _endpoint = new UnixDomainSocketEndPoint(_etServerPath);
            _sock.Connect(_endpoint);
        }

        public void Stop()
        {
            // Close errors are swallowed and the field is cleared either way, so repeated Stop
            // calls do nothing.
            if (_sock != null)
            {
                try
                {
                    _sock.Close();
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    _sock = null;
                }
            }
        }

        public delegate void ProcessCallback(string json);

        public void Process(ProcessCallback cb)
        {
            MemoryStreamWriter writer = new MemoryStreamWriter();
            MsgCollectEvent msgCollectEvent = new MsgCollectEvent();
            msgCollectEvent.Serialize(writer);

            // Only the first Length bytes are sent, because the writer's array is larger than what
            // was written.
            _sock.Send(writer.GetBytes(), 0, writer.Length, SocketFlags.None);

            while(true)
            {
                byte[] headerBuff = new byte[IpcHeader.HEADER_SIZE];

                int received = _sock.Receive(headerBuff);

                // One Receive call must deliver the whole header; a zero-byte read at peer close,
                // or any shorter read, ends the loop.
                if (received != headerBuff.Length)
                {
                    BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: connection closed by peer, received {0}, expected {1}.", received, headerBuff.Length);
                    break;
                }

                IpcHeader header = IpcHeader.FromBytes(headerBuff);

                Byte[] bodyBuff = new byte[(int)header.GetBodySize()];
                received = 0;
                int got;
                // The body may arrive in pieces, so reads accumulate at offset received until the
                // buffer fills or Receive returns 0.
                while (received < bodyBuff.Length && (got = _sock.Receive(bodyBuff, received, bodyBuff.Length - received, SocketFlags.None)) > 0)
                {
                    received += got;
                }

                if (received != bodyBuff.Length)
                {
                    BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: connection closed by peer, received {0}, expected {1}.", received, bodyBuff.Length);
                    break;
                }

                // Frames with other commands are still fully read, then ignored, so the next read
                // starts at a header.
                if (header.IpcCommand == IpcCommand.CollectEventReply)
                {
                    MsgCollectEventReply msgReply = new MsgCollectEventReply();
                    MemoryStreamReader readerReply = new MemoryStreamReader(bodyBuff);
                    msgReply.Deserialize(readerReply);
                    BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: Got message: {0}.", msgReply.ToString());
                    cb(msgReply.Json);
                }
            }
        }
    }    
}
