/*
 * Defines the XML message format: each message is one PcAudioMessage envelope that holds a
 * MessageType, a protocol Version and a set of optional payload properties, one per kind of
 * message. The System.Xml.Serialization attributes make XmlSerializer write members marked
 * XmlAttribute as attributes and all other properties as child elements. Several payload classes
 * have no members, so for them the element itself is the whole message. Utf8StringWriter gives a
 * string writer that reports UTF-8 as its encoding.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Lync.Model.Conversation;

namespace LyncPcAudio.Messages
{
    public class PcAudioMessage
    {
        public const int ProtocolVersion = 1;
        
        public PcAudioMessage()
        {
            // XmlSerializer calls this constructor before it sets properties, so a parsed message
            // keeps ProtocolVersion only when its XML has no Version attribute.
            Version = ProtocolVersion;
        }

        [XmlAttribute]
        public MessageType MessageType { get; set; }

        [XmlAttribute]
        public int Version { get; set; }

        /// <summary>
        /// Payloads are null unless set, and XmlSerializer writes no element for a null member.
        /// </summary>
        public IncomingPcAudioCall IncomingPcAudioCall { get; set; }

        public OutgoingPcAudioCall OutgoingPcAudioCall { get; set; }

        public EstablishedPcAudioCall EstablishedPcAudioCall { get; set; }

        public TerminatedPcAudioCall TerminatedPcAudioCall { get; set; }

        public ParticipantUpdate ParticipantUpdate { get; set; }

        public PlainPcAudio PlainPcAudio { get; set; }

        public AudioCaptureMute AudioCaptureMute { get; set; }

        public AnswerCall AnswerCall { get; set; }

        public TerminateCall TerminateCall { get; set; }

        public ForwardToVoicemail ForwardToVoicemail { get; set; }

        public SessionLock SessionLock { get; set; }

        public GetSessionLock GetSessionLock { get; set; }
    }

    public abstract class MessageWithRemoteParticipant
    {
        public RemoteParticipantInfo RemoteParticipant { get; set; }
    }

    public abstract class PcAudioMessageWithRemoteParticipant : MessageWithRemoteParticipant
    {
        [XmlAttribute]
        public bool IsVideoCall { get; set; }
    }

    public class IncomingPcAudioCall : PcAudioMessageWithRemoteParticipant
    {
    }

    public class OutgoingPcAudioCall : PcAudioMessageWithRemoteParticipant
    {
    }

    public class EstablishedPcAudioCall : PcAudioMessageWithRemoteParticipant
    {
    }

    public class TerminatedPcAudioCall
    {
    }

    public class ParticipantUpdate : MessageWithRemoteParticipant
    {
    }

    public class PlainPcAudio
    {
        [XmlAttribute]
        public bool Active { get; set; }
    }

    public class AnswerCall
    {
    }

    public class TerminateCall
    {
    }

    public class AudioCaptureMute
    {
        /// <summary>
        /// Mute has no XmlAttribute, so it is written as a child element, unlike
        /// PlainPcAudio.Active.
        /// </summary>
        public bool Mute { get; set; }
    }

    public class ForwardToVoicemail
    {
    }

    public class SessionLock
    {
        public bool IsLocked { get; set; }
    }

    public class GetSessionLock
    {
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, so an XmlWriter over it would declare that encoding;
    /// this override makes it declare UTF-8.
    /// </summary>
    internal class Utf8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding
        {
            get { return System.Text.Encoding.UTF8; }
        }
    }
}
