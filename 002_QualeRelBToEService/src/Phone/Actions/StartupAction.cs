/*
 * Handles the phone's startup message. It builds a DeviceInfo from the payload and from the
 * session's remote address text, and stores it on Phone. It then switches Phone to paired mode
 * with that info.
 */
using System;
using QualeRel.BToE.Service.Util;
using log4net;
using QualeRel.BToE.Service.Dispatcher;
using System.Text;


namespace QualeRel.BToE.Service.Phone.Actions
{
    class StartupAction : BaseAction
    {
        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            DeviceInfo info = Phone.DeviceInfo = new DeviceInfo();
            info.Vid = BitConverter.ToUInt16(payload, 0);
            info.Pid = BitConverter.ToUInt16(payload, 2);
            info.DeviceName = new byte[80];
            int index = 0;
            // Payload layout: the vendor id is at bytes 0-1 and the product id at 2-3, both read
            // in machine byte order. Name characters are every second byte from offset 4, up to 80
            // of them, so a 10-byte payload yields three. index keeps the first zero byte found,
            // which is used only as the length of the logged name.
            for (int i = 0; i < 80 && (4 + i * 2) < payload.Length; i++)
            {
                info.DeviceName[i] = payload[4 + i * 2];
                if (info.DeviceName[i] == 0 && index == 0)
                {
                    index = i;
                }
            }

            info.PhoneIp = Encoding.ASCII.GetBytes(session.EndPoint.Address.ToString());

            _log.Info(string.Format("Startup: Vid=0x{0:X4} Pid=0x{1:X4} Device={2}", info.Vid, info.Pid, UTF8Encoding.UTF8.GetString(info.DeviceName, 0, index)));
            Phone.SetPairedMode(true, session, info);
            _log.Debug("Paired");
        }
    }
}
