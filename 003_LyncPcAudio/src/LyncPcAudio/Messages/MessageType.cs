/*
 * Message kinds with fixed numeric codes. StateAggregator produces the incoming, outgoing,
 * established, terminated and participant-update statuses plus ClientCmdMute; zero is Invalid.
 */
namespace LyncPcAudio.Messages
{
    public enum MessageType
    {
        Invalid = 0,
        ClientStatusIncomingPcAudioCall = 1,
        ClientStatusOutgoingPcAudioCall = 2,
        ClientStatusEstablishedPcAudioCall = 3,
        ClientStatusTerminatedPcAudioCall = 4,
        ClientStatusParticipantUpdate = 5,
        ClientStatusPlainPcAudio = 6,
        ClientStatusSessionLock = 7,
        ClientCmdMute = 8,
        IppCmdAnswerCall = 9,
        IppCmdTerminateCall = 10,
        IppCmdMute = 11,
        IppCmdForwardToVoicemail = 12,
        IppCmdGetSessionLock = 13,
    }
}
