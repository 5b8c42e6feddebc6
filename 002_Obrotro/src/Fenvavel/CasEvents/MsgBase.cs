/*
 * Base for IPC messages. Serialize writes the 17-byte header with this message's command and a
 * size of 17, which describes header-only messages such as CollectEvent. Deserialize reads nothing
 * here, because EtClient parses the header separately and passes only the body on.
 */
using System;
using System.Text;

namespace Obrotro.Fenvavel.CasEvents
{
    public class MsgBase
    {
        internal IpcCommand _ipcCommand;

        public MsgBase(IpcCommand ipcCommand)
        {
            _ipcCommand = ipcCommand;
        }

        public virtual void Deserialize(MemoryStreamReader reader)
        {
        }

        public virtual void Serialize(MemoryStreamWriter writer)
        {
            ushort size = IpcHeader.HEADER_SIZE;
            byte reserved = 0;
            writer.WriteMagic();
            writer.Write(size);
            writer.Write((byte)_ipcCommand);
            writer.Write((byte)reserved);
        }

        private void DoFixSize(MemoryStreamWriter writer)
        {
            byte[] bytes = writer.GetBytes();
            ushort size = (ushort)bytes.Length;

            Array.Copy(BitConverter.GetBytes(size), 0,
                bytes, IpcHeader.MAGIC.Length + 1, sizeof(ushort));
        }
    }
}
