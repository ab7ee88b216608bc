/*
 * Describes the remote party of a call by SIP URI and display name. Equality compares both strings
 * by value, so two instances with the same text are equal under both Equals and ==.
 */
using System;

namespace LyncPcAudio.Messages
{
    public class RemoteParticipantInfo : ICloneable
    {
        public string SipUri { get; set; }
        public string DisplayName { get; set; }

        public object Clone()
        {
            // A shallow copy is enough because both members are immutable strings.
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType()) 
            {
                return false;
            }

            var other = (RemoteParticipantInfo)obj;

            return string.Equals(SipUri, other.SipUri) &&
                   string.Equals(DisplayName, other.DisplayName);
        }

        public override int GetHashCode()
        {
            int hash = 7;

            // Null strings are skipped, so equal instances always produce equal hashes, which
            // keeps the hash consistent with Equals.
            if (SipUri != null) hash ^= SipUri.GetHashCode();
            if (DisplayName != null) hash ^= DisplayName.GetHashCode();

            return hash;
        }

        public static bool operator ==(RemoteParticipantInfo p1, RemoteParticipantInfo p2)
        {
            if (ReferenceEquals(p1, null))
            {
                return ReferenceEquals(p2, null);
            }

            return p1.Equals(p2);
        }

        public static bool operator !=(RemoteParticipantInfo p1, RemoteParticipantInfo p2)
        {
            return !(p1 == p2);
        }
    }
}
