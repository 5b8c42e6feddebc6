/*
 * Builds outgoing message bytes in a fixed array that never grows, advancing _endPos after every
 * write, so a write past the initial capacity throws. Numbers use BitConverter's host byte order.
 * Clear only rewinds the position and leaves the old bytes in place.
 */
using System;
using System.Text;

namespace Obrotro.Fenvavel.CasEvents
{
    public class MemoryStreamWriter
    {
        internal byte[] _bytes;
        internal int _endPos;

        public MemoryStreamWriter(int initialSpace = 64)
        {
            _bytes = new byte[initialSpace];
        }

        public int Length
        {
            get { return _endPos; }
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }

        public void Clear()
        {
            _endPos = 0;
        }

        public void Write(byte val)
        {
            _bytes[_endPos++] = val;
        }

        public void Write(ushort val)
        {
            Array.Copy(BitConverter.GetBytes(val), 0,
                _bytes, _endPos, sizeof(ushort));
            _endPos += sizeof(ushort);
        }

        public void Write(byte[] bytes)
        {
            Array.Copy(bytes, 0,
                _bytes, _endPos, bytes.Length);
            _endPos += bytes.Length;
        }

        /// <summary>
        /// The ushort length counts the UTF-8 bytes plus the trailing zero: "abc" is written as
        /// length 4, its three bytes, then 0.
        /// </summary>
        public void Write(string val)
        {
            byte b = 0;
            byte[] bytes = Encoding.UTF8.GetBytes(val);
            ushort len = (ushort)(bytes.Length + 1);
            Write(len);
            Write(bytes);
            Write(b);
        }

        public void WriteMagic()
        {
            byte b = 0;
            Write(Encoding.ASCII.GetBytes(IpcHeader.MAGIC));
            Write(b);
        }
    }
}
