using System.Runtime.Serialization;

namespace QualeRel.BToE.Service
{
    /// <summary>
    /// The service state as sent to the tray: Ip and DeviceName of the paired phone while Enabled.
    /// </summary>
    [DataContract]
    public class StateDC
    {
        [DataMember]
        public ServiceState State { get; set; }

        [DataMember]
        public string Ip { get; set; }

        [DataMember]
        public bool ForcedAutoMode { get; set; }

        [DataMember]
        public string DeviceName { get; set; }
    }
}
