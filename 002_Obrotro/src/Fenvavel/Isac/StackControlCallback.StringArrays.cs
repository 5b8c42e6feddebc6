using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.Fenvavel.Isac
{
    public partial class StackControlCallback
    {
        /// <summary>
        /// Packs the strings, each UTF-8 and NUL-terminated, back to back in one native block for
        /// the stack, which frees it: size is the block's byte count, count the number of strings.
        /// A null or empty array gives size 0, count 0 and no block.
        /// </summary>
        private static void MarshalStringArray(string[] strings, ref int size, ref int count, ref IntPtr block)
        {
            size = 0;
            count = 0;
            block = IntPtr.Zero;
            if (strings == null || strings.Length == 0)
            {
                return;
            }

            var bytes = new System.Collections.Generic.List<byte>();
            foreach (string s in strings)
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(s ?? string.Empty));
                bytes.Add(0);
            }

            size = bytes.Count;
            count = strings.Length;
            block = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes.ToArray(), 0, block, size);
        }
    }
}
