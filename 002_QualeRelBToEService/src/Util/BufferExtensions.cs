using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QualeRel.BToE.Service.Util
{
    public static class BufferExtensions
    {
        public static string PrintBuffer(this byte[] buffer)
        {
            return buffer == null ? string.Empty : string.Join(" ", buffer.Select(b => b.ToString("X2")));
        }

        public static string PrintBuffer(this List<byte> buffer)
        {
            return buffer == null ? string.Empty : PrintBuffer(buffer.ToArray());
        }

        /// <summary>
        /// Copies the first bytes of the buffer into a struct of type T (as many as T's size).
        /// </summary>
        public static T ToStructure<T>(this byte[] buffer) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
