/*
 * Holds a paired phone's endpoint, whether pairing was manual, and its device info, all set once
 * in the constructor.
 */
using QualeRel.BToE.Service.Dispatcher;
using System.Net;

namespace QualeRel.BToE.Service.Phone
{
    public class PairingInfo
    {
        public PairingInfo(IPEndPoint endPoint, bool manualPairing, DeviceInfo deviceInfo)
        {
            ManualPairing = manualPairing;
            EndPoint = endPoint;
            DeviceInfo = deviceInfo;
        }

        public bool ManualPairing { get; private set; }

        public IPEndPoint EndPoint { get; private set; }

        public DeviceInfo DeviceInfo { get; private set; }

        /// <summary>
        /// Returns only the address part of the endpoint, or an empty string when there is no
        /// endpoint; ToString uses it.
        /// </summary>
        public string PhoneIp
        {
            get { if (this.EndPoint != null) return this.EndPoint.Address.ToString();
            return string.Empty;
            }
        }

        public override string ToString()
        {
            return "PairingInfo: ip= " + this.PhoneIp + " ManualPairing= " + ManualPairing.ToString();
        }
    }
}
