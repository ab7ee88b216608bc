/*
 * Drives a LyncPcAudioManager from tests through the Lync client model. The run object is handed
 * to the manager as its settings, so every message the manager sends to the phone arrives in
 * PcAudioSendMessageAsync. There it is parsed back into a PcAudioMessage and queued for Next or
 * NothingSent. The constructor resets the manager's static start counter before building the
 * manager; unless start is false, it then brings the client up, starts the manager, reports the
 * phone and ensures two audio devices. IncomingCall and Command act on the client and on the
 * manager's receive path, and Dispose removes conversations and stops the manager.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LyncPcAudio;
using LyncPcAudio.Messages;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Win32;

namespace LyncPcAudioTests
{
    /// <summary>
    /// A started LyncPcAudioManager on the Lync stand-in, recording what it sends to the phone.
    /// </summary>
    public class LyncRun : ILyncPcAudioSettings, IDisposable
    {
        /// <summary>
        /// Render device the calls default to; a call on another device, such as "Speakers", is
        /// expected to produce no message.
        /// </summary>
        public const string Device = "Handset (BToE Phone)";
        /// <summary>
        /// Filled by PcAudioSendMessageAsync and drained by Next and NothingSent; being blocking
        /// lets a test wait for a message with a timeout.
        /// </summary>
        private readonly BlockingCollection<PcAudioMessage> _sent = new BlockingCollection<PcAudioMessage>();

        public LyncRun(bool start = true)
        {
            // Start may run once per process; each test plays a fresh start.
            typeof(LyncPcAudioManager).GetField("s_starteCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            // The manager gets this object as its settings before any start, so sends are captured
            // from the first one.
            Manager = new LyncPcAudioManager(this);
            // start: false lets a test call Start itself, for example to see it fail while the
            // registry key is missing.
            if (!start) return;
            // In the registry-key test the same call is what leads to a "SignedIn" client state,
            // so the manager starts against a signed-in client.
            LyncClient.SetUpAndRunning(2);
            Manager.Start();
            Manager.DeviceConnected("BToE Phone");
            Client = LyncClient.GetClient();
            // Devices are added only while the list is empty, so a run on a client that already
            // has them leaves the list as it is.
            if (Client.DeviceManager.AudioDevices.Count == 0)
            {
                Client.DeviceManager.AddAudioDevice("Speakers");
                Client.DeviceManager.AddAudioDevice(Device);
            }
        }

        public LyncPcAudioManager Manager { get; private set; }
        public LyncClient Client { get; private set; }

        /// <summary>
        /// Each outgoing message is decoded as UTF-8 XML and deserialized before queuing, so tests
        /// compare parsed fields; the already completed task means the sender never waits.
        /// </summary>
        public Task PcAudioSendMessageAsync(byte[] data)
        {
            _sent.Add(MessageSerializer.DeserializeMessage<PcAudioMessage>(Encoding.UTF8.GetString(data)));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Takes the oldest message, waiting up to three seconds by default; a timeout fails the
        /// test with TimeoutException instead of returning null.
        /// </summary>
        public PcAudioMessage Next(int milliseconds = 3000)
        {
            PcAudioMessage message;
            if (!_sent.TryTake(out message, milliseconds)) throw new TimeoutException("nothing sent to the phone");
            return message;
        }

        /// <summary>
        /// True when nothing arrives within the wait (500 ms by default); a message that does
        /// arrive is consumed and discarded.
        /// </summary>
        public bool NothingSent(int milliseconds = 500)
        {
            PcAudioMessage message;
            return !_sent.TryTake(out message, milliseconds);
        }

        /// <summary>An incoming call from Alice, on the given render device.</summary>
        public Conversation IncomingCall(string device = Device, bool video = true)
        {
            // The call is built participant first, then audio channel and modality Notified, then
            // the render device; the video channel is marked only when video is true, which the
            // incoming message reports as IsVideoCall.
            var conversation = Client.ConversationManager.AddConversation();
            conversation.AddParticipant(new Contact("sip:alice@example.org", "Alice"));
            var av = conversation.AudioVideo;
            av.AudioChannel.SetState(Microsoft.Lync.Model.Conversation.AudioVideo.ChannelState.Notified);
            av.SetState(ModalityState.Notified);
            av.SetProperty(ModalityProperty.AudioRenderDevice, device);
            if (video) av.VideoChannel.SetState(Microsoft.Lync.Model.Conversation.AudioVideo.ChannelState.Notified);
            return conversation;
        }

        /// <summary>
        /// Delivers a command as if the phone sent it, wrapping body in a version-1 PcAudioMessage
        /// element with the given MessageType.
        /// </summary>
        public void Command(string messageType, string body)
        {
            // A conversation counts as active once its message is sent (just after the phone got it).
            var deadline = DateTime.Now.AddSeconds(1);
            // Polls every 20 ms for up to one second until any handler has a LastMessageSentTime;
            // with no client manager it does not wait at all.
            while (DateTime.Now < deadline && Manager.LyncClientManager != null &&
                   !System.Linq.Enumerable.Any(Manager.LyncClientManager.ConversationHandlerDict.Values, h => h.LastMessageSentTime != default(DateTime)))
            {
                Thread.Sleep(20);
            }
            Manager.LyncPcAudioMessageReceived(Encoding.UTF8.GetBytes(string.Format("<PcAudioMessage MessageType=\"{0}\" Version=\"1\">{1}</PcAudioMessage>", messageType, body)));
        }

        /// <summary>
        /// Polls every 50 ms and throws TimeoutException once past the deadline (5 s by default); a
        /// condition already true returns at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("condition not met");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (Client != null)
            {
                // Copied into a list first so removing conversations does not change the
                // collection being enumerated.
                foreach (var conversation in new System.Collections.Generic.List<Conversation>(Client.ConversationManager.Conversations))
                {
                    Client.ConversationManager.RemoveConversation(conversation);
                }
            }
            // The manager is stopped last, after its conversations are gone.
            Manager.Stop();
        }
    }
}
