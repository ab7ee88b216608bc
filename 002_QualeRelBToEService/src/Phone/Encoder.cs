/*
 * Wraps two native routines. One turns an ASCII pair string into an IPv4 address; the other
 * transforms a buffer with a one-byte key and the static 256-byte table into a new buffer of equal
 * length.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using log4net;

namespace QualeRel.BToE.Service.Phone
{
    // UNICODE is not supported ... no need for UNICODE here ... (use ACIIEncoding)
    class Encoder
    {
        // 256-byte encoding table, placeholder
        static byte[] HashTable0 = new byte[256];

        [DllImport("PairCodeGenerator.dll")]
        private static extern void EncodeDecodeBuffer(byte key, byte[] in_table, byte[] inBuff, int len, byte[] outBuffr);

        [DllImport("PairCodeGenerator.dll")]
        public static extern int DecodePairCode(byte[] inPtr, int len, byte[] ip, int ip_length);

        public static IPAddress ParsePairString(String pairString)
        {
            byte[] inBuff = System.Text.Encoding.ASCII.GetBytes(pairString);
            // Starts as the four bytes of IPAddress.Any, so the result is an IPv4 address built
            // from whatever the native call leaves in the array.
            byte[] ip = IPAddress.Any.GetAddressBytes();

            DecodePairCode(inBuff, inBuff.Length, ip, ip.Length);
            IPAddress parsedIp = new IPAddress(ip);
            return parsedIp;
        }

        public static byte[] EncodeDecodeBuffer(byte key, byte[] in_buff)
        {
            // The output has the same length as the input, which is passed as len.
            byte[] out_buff = new byte[in_buff.Length];
            EncodeDecodeBuffer(key, HashTable0, in_buff, in_buff.Length, out_buff);
            return out_buff;
        }
    }
}
