/*
 * WCF data contract carrying the service's build version as text.
 */
using System.Runtime.Serialization;

namespace QualeRel.BToE.Service
{
    [DataContract]
    public class VersionInfo
    {
        [DataMember]
        public string Build { get; set; }
    }
}
