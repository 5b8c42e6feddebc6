/*
 * Reads little-endian integers, length-prefixed zero-terminated UTF-8 strings and a fixed 13-byte
 * magic from a window of a byte array. The window runs from start to start plus len. A cursor
 * advances with each read, and a read that would pass the window's end throws without moving it.
 */
using System;
using System.Text;

namespace Obrotro.Fenvavel.CasEvents
{
    public class MemoryStreamReader
    {
        internal byte[] _bytes;
        internal int _pos;
        internal int _endPos;
        public MemoryStreamReader(byte[] bytes) : this(bytes, 0, bytes.Length) { }

        public MemoryStreamReader(byte[] bytes, int start, int len)
        {
            _bytes = bytes;
            _pos = start;
            // Only the end is computed; the window is not checked against the array's length.
            _endPos = start + len;
        }

        public byte ReadByte()
        {
            if (_pos >= _endPos)
            {
                throw new Exception("MemoryStreamReader read past end of buffer");
            }
            return _bytes[_pos++];
        }

        public UInt16 ReadUInt16()
        {
            if (_pos + 2 > _endPos)
            {
                throw new Exception("MemoryStreamReader read past end of buffer");
            }

            // The low byte comes first: bytes 0x34, 0x12 give 0x1234.
            var val = _bytes[_pos] + (_bytes[_pos + 1] << 8);
            _pos += 2;
            return (UInt16)val;
        }

        public void Read(byte[] data, int offset, int length)
        {
            if (length > _endPos - _pos)
            {
                throw new Exception("MemoryStreamReader read past end of buffer");
            }

            Buffer.BlockCopy(_bytes, _pos, data, offset, length);
            _pos += length;
        }

        public string ReadString()
        {
            var len = ReadUInt16();
            // A length of 0 or 1 yields an empty string; a length of 1 also consumes the zero terminator.
            if (len <= 1)
            {
                if (len == 1)
                {
                    ReadByte();
                }
                return "";
            }

            // Length includes zero terminator.
            var data = new byte[len];
            // A length of 4 consumes 4 bytes and decodes the first 3.
            this.Read(data, 0, data.Length);
            var str = Encoding.UTF8.GetString(data, 0, data.Length - 1);
            return str;
        }

        public string ReadMagic()
        {
            // Always consumes exactly 13 bytes and decodes the first 12.
            var data = new byte[13];
            this.Read(data, 0, data.Length);
            var str = Encoding.UTF8.GetString(data, 0, data.Length - 1);  // drop zero terminator
            return str;
        }
    }
}
