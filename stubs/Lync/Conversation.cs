/*
 * Stand-in for the Lync client SDK's conversation types (see LyncClient.cs): conversations,
 * participants and modalities whose changes are made by plain methods that raise the SDK's events.
 */
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState { Inactive, Active, Parked, Terminated }
    public enum ConversationProperty { ConferencingUri, Subject }
    public enum ModalityTypes { InstantMessage, AudioVideo }
    public enum ModalityState { Invalid = -1, Disconnected, Connecting, Notified, Joining, Connected, Suspended, OnHold, Forwarding }
    public enum ModalityProperty { AudioRenderDevice, AudioCaptureMute, AVModalityAudioCaptureMute }
    public enum ModalityAction { Accept, Reject, Disconnect, Forward, Hold, Retrieve }
    public enum ModalityDisconnectReason { None, Decline, Busy }

    public class ConversationManagerEventArgs : EventArgs
    {
        public ConversationManagerEventArgs(Conversation conversation) { Conversation = conversation; }
        public Conversation Conversation { get; private set; }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        public ConversationState OldState { get; set; }
        public ConversationState NewState { get; set; }
        public int StatusCode { get; set; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public ParticipantCollectionChangedEventArgs(Participant participant) { Participant = participant; }
        public Participant Participant { get; private set; }
        public int StatusCode { get; set; }
    }

    public class ConversationPropertyChangedEventArgs : EventArgs
    {
        public ConversationProperty Property { get; set; }
        public object Value { get; set; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        public ModalityState OldState { get; set; }
        public ModalityState NewState { get; set; }
        public int StatusCode { get; set; }
    }

    public class ModalityPropertyChangedEventArgs : EventArgs
    {
        public ModalityProperty Property { get; set; }
        public object Value { get; set; }
    }

    public class ModalityActionAvailabilityChangedEventArgs : EventArgs
    {
        public ModalityAction Action { get; set; }
        public bool IsAvailable { get; set; }
    }

    public class IsContributingChangedEventArgs : EventArgs
    {
        public bool IsContributing { get; set; }
    }

    public class ConversationManager
    {
        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public IList<Conversation> Conversations { get; } = new List<Conversation>();

        public Conversation AddConversation()
        {
            var conversation = new Conversation();
            Conversations.Add(conversation);
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation));
            return conversation;
        }

        public void RemoveConversation(Conversation conversation)
        {
            Conversations.Remove(conversation);
            ConversationRemoved?.Invoke(this, new ConversationManagerEventArgs(conversation));
        }
    }

    public class Participant
    {
        public Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; private set; }
        public bool IsSelf { get; private set; }
    }

    public class Conversation
    {
        public Conversation()
        {
            // Every conversation's self participant is one fixed contact in this stub, unlike the
            // Lync SDK, where it is the user signed in to the client.
            SelfParticipant = new Participant(new Contact("sip:me@example.org", "Me"), true);
            Participants = new List<Participant> { SelfParticipant };
            Modalities = new Dictionary<ModalityTypes, Modality> { { ModalityTypes.AudioVideo, new AVModality() } };
        }

        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;
        public event EventHandler<ConversationPropertyChangedEventArgs> PropertyChanged;

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }
        public IList<Participant> Participants { get; private set; }
        public Participant SelfParticipant { get; private set; }
        public ConversationState State { get; private set; }

        public AVModality AudioVideo
        {
            get { return (AVModality)Modalities[ModalityTypes.AudioVideo]; }
        }

        public Participant AddParticipant(Contact contact)
        {
            var participant = new Participant(contact, false);
            Participants.Add(participant);
            ParticipantAdded?.Invoke(this, new ParticipantCollectionChangedEventArgs(participant));
            return participant;
        }

        public void RemoveParticipant(Participant participant)
        {
            Participants.Remove(participant);
            ParticipantRemoved?.Invoke(this, new ParticipantCollectionChangedEventArgs(participant));
        }

        public void SetState(ConversationState state)
        {
            var args = new ConversationStateChangedEventArgs { OldState = State, NewState = state };
            State = state;
            StateChanged?.Invoke(this, args);
        }

        public void SetProperty(ConversationProperty property, object value)
        {
            PropertyChanged?.Invoke(this, new ConversationPropertyChangedEventArgs { Property = property, Value = value });
        }
    }

    /// <summary>
    /// A modality's actions are available by its state, as the client offers them: Accept,
    /// Reject and Forward while Notified, Retrieve while OnHold, Disconnect until Disconnected.
    /// </summary>
    public class Modality
    {
        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public ModalityState State { get; private set; } = ModalityState.Disconnected;
        public IDictionary<ModalityProperty, object> Properties { get; } = new Dictionary<ModalityProperty, object>();

        /// <summary>Where the last BeginForward sent the call.</summary>
        public ContactEndpoint ForwardedTo { get; private set; }

        public virtual void SetState(ModalityState state)
        {
            var args = new ModalityStateChangedEventArgs { OldState = State, NewState = state };
            State = state;
            ModalityStateChanged?.Invoke(this, args);
        }

        public virtual void SetProperty(ModalityProperty property, object value)
        {
            Properties[property] = value;
        }

        public bool CanInvoke(ModalityAction action)
        {
            switch (action)
            {
                case ModalityAction.Accept:
                case ModalityAction.Reject:
                case ModalityAction.Forward:
                    return State == ModalityState.Notified;
                case ModalityAction.Retrieve:
                    return State == ModalityState.OnHold;
                case ModalityAction.Hold:
                    return State == ModalityState.Connected;
                default:
                    return State != ModalityState.Disconnected;
            }
        }

        /// <summary>
        /// This stub allows every property in every state, unlike the Lync SDK, where the answer
        /// depends on the property and the modality's state.
        /// </summary>
        public bool CanSetProperty(ModalityProperty property)
        {
            return true;
        }

        public virtual void Accept()
        {
            Require(ModalityAction.Accept);
            SetState(ModalityState.Connected);
        }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state)
        {
            return Run(() => { Require(ModalityAction.Disconnect); SetState(ModalityState.Disconnected); }, callback, state);
        }

        public void EndDisconnect(IAsyncResult result) { End(result); }

        public IAsyncResult BeginForward(ContactEndpoint endpoint, AsyncCallback callback, object state)
        {
            Require(ModalityAction.Forward);
            return Run(() => { ForwardedTo = endpoint; SetState(ModalityState.Disconnected); }, callback, state);
        }

        public void EndForward(IAsyncResult result) { End(result); }

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object state)
        {
            return Run(() => { Require(ModalityAction.Retrieve); SetState(ModalityState.Connected); }, callback, state);
        }

        public void EndRetrieve(IAsyncResult result) { End(result); }

        public IAsyncResult BeginSetProperty(ModalityProperty property, object value, AsyncCallback callback, object state)
        {
            return Run(() => SetProperty(property == ModalityProperty.AVModalityAudioCaptureMute ? ModalityProperty.AudioCaptureMute : property, value), callback, state);
        }

        public void EndSetProperty(IAsyncResult result) { End(result); }

        private void Require(ModalityAction action)
        {
            if (!CanInvoke(action)) throw new LyncClientException(action + " is not available in state " + State);
        }

        /// <summary>The operation runs at once; its outcome is given by End*, as the SDK does.</summary>
        private static IAsyncResult Run(Action operation, AsyncCallback callback, object state)
        {
            var task = System.Threading.Tasks.Task.Factory.StartNew(_ => operation(), state);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        private static void End(IAsyncResult result)
        {
            ((System.Threading.Tasks.Task)result).Wait();
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum ChannelState
    {
        None = 0,
        Connecting = 1,
        Notified = 2,
        Send = 3,
        Receive = 4,
        SendReceive = 5,
        Inactive = 6,
        Idle,
        SendOnly
    }

    public enum ChannelAction { Start, Stop, Accept, SendKeyInformation }
    public enum MediaDirection { None, Send, Receive, SendReceive }

    public class ChannelStateChangedEventArgs : EventArgs
    {
        public ChannelState OldState { get; set; }
        public ChannelState NewState { get; set; }
    }

    public class ChannelActionAvailabilityEventArgs : EventArgs
    {
        public ChannelAction Action { get; set; }
        public bool IsAvailable { get; set; }
    }

    public class StreamStateChangedEventArgs : EventArgs
    {
        public Channel Channel { get; set; }
        public MediaDirection Direction { get; set; }
        public bool IsActive { get; set; }
    }

    public class Channel
    {
        private readonly HashSet<ChannelAction> _available = new HashSet<ChannelAction>();

        public event EventHandler<ChannelStateChangedEventArgs> StateChanged;
        public event EventHandler<ChannelActionAvailabilityEventArgs> ActionAvailabilityChanged;

        public ChannelState State { get; private set; }

        public bool CanInvoke(ChannelAction action)
        {
            return _available.Contains(action);
        }

        public void SetState(ChannelState state)
        {
            var args = new ChannelStateChangedEventArgs { OldState = State, NewState = state };
            State = state;
            StateChanged?.Invoke(this, args);
        }

        public void SetActionAvailable(ChannelAction action, bool isAvailable)
        {
            if (isAvailable) _available.Add(action); else _available.Remove(action);
            ActionAvailabilityChanged?.Invoke(this, new ChannelActionAvailabilityEventArgs { Action = action, IsAvailable = isAvailable });
        }
    }

    public class AudioChannel : Channel { }

    public class VideoChannel : Channel { }

    /// <summary>
    /// Connected (Accept, Retrieve) connects the call's audio both ways; a disconnect ends both
    /// channels. Hold and keypad (DTMF) availability are the player's to set.
    /// </summary>
    public class AVModality : Modality
    {
        public event EventHandler<ModalityPropertyChangedEventArgs> AVModalityPropertyChanged;

        public AudioChannel AudioChannel { get; } = new AudioChannel();
        public VideoChannel VideoChannel { get; } = new VideoChannel();

        public override void SetProperty(ModalityProperty property, object value)
        {
            base.SetProperty(property, value);
            AVModalityPropertyChanged?.Invoke(this, new ModalityPropertyChangedEventArgs { Property = property, Value = value });
        }

        public override void SetState(ModalityState state)
        {
            base.SetState(state);
            if (state == ModalityState.Connected)
            {
                AudioChannel.SetState(ChannelState.SendReceive);
            }
            else if (state == ModalityState.Disconnected)
            {
                AudioChannel.SetState(ChannelState.None);
                VideoChannel.SetState(ChannelState.None);
            }
        }
    }
}
