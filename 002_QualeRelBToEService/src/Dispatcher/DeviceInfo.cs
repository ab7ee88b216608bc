/*
 * Holds a phone's vendor id, product id, name bytes and IP text bytes. GetDeviceNameString reads
 * the name as ASCII and strips the null padding.
 */
using System;
using System.Text;

namespace QualeRel.BToE.Service.Dispatcher
{
    public class DeviceInfo
    {
        public UInt16 Vid { get; set; }
        public UInt16 Pid { get; set; }
        public byte[] DeviceName { get; set; }
        public byte[] PhoneIp { get; set; }

        public string GetDeviceNameString()
        {
            return Encoding.ASCII.GetString(DeviceName).Replace("\0", "");
        }
    }
}
