/*
 * Holds a snapshot of two pieces of call state, the PC audio modality state and the remote
 * participant info, so snapshots can be copied and compared. Clone copies each non-null member
 * through that member's own Clone, so the copy shares no member objects with the original.
 */
using System;
using LyncPcAudio.Messages;

namespace LyncPcAudio.LyncApi
{
    public class AggregatedState : ICloneable
    {
        public AvModalityPcAudioState AvModalityPcAudioState { get; set; }
        public RemoteParticipantInfo RemoteParticipantInfo { get; set; }

        public object Clone()
        {
            var clone = (AggregatedState)MemberwiseClone();

            if (AvModalityPcAudioState != null)
            {
                clone.AvModalityPcAudioState = (AvModalityPcAudioState)AvModalityPcAudioState.Clone();
            }

            if (RemoteParticipantInfo != null)
            {
                clone.RemoteParticipantInfo = (RemoteParticipantInfo)RemoteParticipantInfo.Clone();
            }

            return clone;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (AggregatedState)obj;
            // Each member is compared with its type's == operator. For RemoteParticipantInfo that
            // compares SipUri and DisplayName by value, so a clone compares equal to its source.
            return AvModalityPcAudioState == other.AvModalityPcAudioState &&
                   RemoteParticipantInfo == other.RemoteParticipantInfo;
        }

        public override int GetHashCode()
        {
            // A null member contributes 0, so hashing never dereferences a missing member.
            return 7 ^
                   (AvModalityPcAudioState != null ? AvModalityPcAudioState.GetHashCode() : 0) ^
                   (RemoteParticipantInfo != null ? RemoteParticipantInfo.GetHashCode() : 0);
        }

        public static bool operator ==(AggregatedState a, AggregatedState b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }

            return a.Equals(b);
        }

        public static bool operator !=(AggregatedState a, AggregatedState b)
        {
            return !(a == b);
        }
    }
}
