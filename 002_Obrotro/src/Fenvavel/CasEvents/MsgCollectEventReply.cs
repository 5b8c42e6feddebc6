/*
 * Receive-only message. Deserialize reads one length-prefixed string from the body as the JSON
 * payload, which EtClient hands to its callback, while Serialize always throws
 * NotSupportedException.
 */
using System;

namespace Obrotro.Fenvavel.CasEvents
{
    public class MsgCollectEventReply : MsgBase
    {
        private string _json;

        public MsgCollectEventReply() : base(IpcCommand.CollectEventReply)
        {
        }

        public override void Deserialize(MemoryStreamReader reader)
        {
            base.Deserialize(reader);
            _json = reader.ReadString();
        }

        public override void Serialize(MemoryStreamWriter writer)
        {
            // Not agent's responsibility.
            throw new NotSupportedException("not implemented yet!");
        }

        public override string ToString()
        {
            return ("#MsgCollectEventReply: " + _json);
        }

        public string Json
        {
            get { return _json; }
        }
    }
}
