/*
 * Writes and reads the fixed 12-byte packet header field by field. Outgoing headers come from the
 * payload constructor and ToList, and incoming ones from Parse, which walks the fields in the same
 * order so the two layouts match.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QualeRel.BToE.Service.Phone
{
    /// <summary>
    /// ACIPPHeader: 12 bytes: direction, type, 4 bytes packet index, status, version, 2 bytes code, 2 bytes length
    /// </summary>
    public class ACIPPHeader
    {
        public const int _HEADER_SIZE = 12;
        /// <summary>
        /// Shared by every instance and advanced only by the payload constructor, so the first such
        /// header gets index 0, the next gets 1, and so on.
        /// </summary>
        static uint _packetIndex = 0;
        
        public ACIPPHeaderDirection Direction;
        public ACIPPHeaderType Type;
        public uint PacketIndex;
        public ACIPPHeaderStatus Status;
        public byte Version;
        public ushort Code; // rand packet verification code
        public ushort Length;

        public ACIPPHeader()
        {
        }

        public ACIPPHeader(ACIPPHeaderType type)
        {
            Direction = ACIPPHeaderDirection.DIR_PC_TO_PHONE;
            Type = type;
           
            Random r = new Random();
            // Next(1, 255) yields 1 to 254, so the code is never 0 and its upper byte is always 0.
            Code = (byte)r.Next(1, 255);
        }

        public ACIPPHeader(ACIPPHeaderType type, byte[] payload)
            : this(type)
        {
            this.Length = (ushort)payload.Length;
            PacketIndex = _packetIndex++;
        }

        /// <summary>
        /// Needs at least 12 bytes. Multi-byte fields use BitConverter, and so the machine's byte
        /// order, which matches ToList.
        /// </summary>
        internal static ACIPPHeader Parse(byte[] hArr)
        {
            int pos = 0;
            ACIPPHeader ret = new ACIPPHeader
            {
                Direction = (ACIPPHeaderDirection)(hArr[pos++]),
                Type = (ACIPPHeaderType)(hArr[pos++]),
                PacketIndex = BitConverter.ToUInt32(hArr, pos)
            };
            pos += 4;
            ret.Status = (ACIPPHeaderStatus)(hArr[pos++]);
            ret.Version = hArr[pos++];
            ret.Code = BitConverter.ToUInt16(hArr, pos);
            pos += 2;
            ret.Length = BitConverter.ToUInt16(hArr, pos);
            pos += 2;
            return ret;
        }

        /// <summary>
        /// Produces exactly 12 bytes: 1+1+4+1+1+2+2.
        /// </summary>
        internal List<byte> ToList()
        {
            List<byte> ret = new List<byte>
            {
                (byte)Direction,
                (byte)Type
            };
            ret.AddRange(BitConverter.GetBytes(PacketIndex));
            ret.Add((byte)Status);
            ret.Add(Version);
            ret.AddRange(BitConverter.GetBytes(Code));
            ret.AddRange(BitConverter.GetBytes(Length));
            return ret;
        }
    }
}
