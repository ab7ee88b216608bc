/*
 * Explicit layout gives an 8-byte header whose Int16 at offset 6 is Length.
 */
using System;
using System.Runtime.InteropServices;

namespace QualeRel.BToE.Service.Driver
{
    [StructLayout(LayoutKind.Explicit)]
    public struct UsbHeader
    {
        [FieldOffset(6)]
        public Int16 Length;
    }
}
