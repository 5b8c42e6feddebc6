/*
 * Decodes the frame header in the layout MsgBase.Serialize writes: the 12-character magic plus a
 * zero byte (13 bytes), a 2-byte total size, a 1-byte command and a reserved byte, so 13 + 2 + 1 +
 * 1 = 17. The size includes the header, so GetBodySize subtracts 17; a size of 40 leaves a 23-byte
 * body.
 */
using System;

namespace Obrotro.Fenvavel.CasEvents
{
    public class IpcHeader
    {
        public static readonly ushort HEADER_SIZE = 17;
        public static readonly String MAGIC = "CTXET_IPC_V1";

        private string _magic;
        private ushort _size;
        private IpcCommand _ipcCommand;
        private byte _reserved;

        public static IpcHeader FromBytes(byte[] bytes)
        {
            MemoryStreamReader reader = new MemoryStreamReader(bytes);
            IpcHeader header = new IpcHeader();
            header._magic = reader.ReadMagic();
            header._size = reader.ReadUInt16();
            header._ipcCommand = (IpcCommand)reader.ReadByte();
            header._reserved = reader.ReadByte();
            return header;
        }

        public string Magic
        {
            get { return _magic; }
        }

        public ushort Size
        {
            get { return _size; }
        }

        public IpcCommand IpcCommand
        {
            get { return _ipcCommand; }
        }

        public int GetBodySize()
        {
            return (_size - HEADER_SIZE);
        }
    }
}
