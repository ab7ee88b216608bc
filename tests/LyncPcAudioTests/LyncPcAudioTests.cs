/*
 * Exercises LyncPcAudioManager end to end through LyncRun. The tests cover registry-driven client
 * monitoring, the messages sent to the phone as a call on its device changes state, phone commands
 * applied to the call, voicemail forwarding, refusal of malformed commands, session lock
 * reporting, device reconnection and message serialization. Each test builds its own LyncRun in a
 * using block, so the manager is stopped and conversations removed afterwards. Parallel runs are
 * disabled for the assembly because runs share the static client and the manager's static counter.
 */
using System;
using System.Linq;
using LyncPcAudio.Messages;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyncPcAudioTests
{
    public class LyncPcAudioTests
    {
        /// <summary>
        /// Three stages. With the key deleted, Start throws ApplicationException. With the client
        /// set up as 0, Start succeeds but no client manager exists. After switching to 2, the
        /// monitor picks the client up within five seconds and reports SignedIn, and Disconnect
        /// clears the client manager again.
        /// </summary>
        [Fact]
        public void TheClientMonitorFollowsTheLyncRegistryKey()
        {
            // The false argument lets the delete pass when the key is already absent.
            Registry.CurrentUser.DeleteSubKeyTree(LyncClient.RegistryKey, false);
            using (var run = new LyncRun(start: false))
            {
                Assert.Throws<ApplicationException>(() => run.Manager.Start());
            }
            LyncClient.SetUpAndRunning(0);
            using (var run = new LyncRun(start: false))
            {
                run.Manager.Start();
                Assert.Null(run.Manager.LyncClientManager);
                LyncClient.SetUpAndRunning(2);
                LyncRun.WaitFor(() => run.Manager.LyncClientManager != null);
                Assert.Equal("SignedIn", run.Manager.GetLyncClientState());
                // Asserted right after the call, so the disconnect is expected to clear the client
                // manager before it returns.
                run.Manager.LyncClientManager.LyncClient.Disconnect();
                Assert.Null(run.Manager.LyncClientManager);
            }
        }

        /// <summary>
        /// Walks one call through the manager's messages, each taken in queue order, so an extra or
        /// missing message shifts every assertion after it.
        /// </summary>
        [Fact]
        public void ACallOnThePhonesDeviceIsReportedStepByStep()
        {
            using (var run = new LyncRun())
            {
                var conversation = run.IncomingCall();
                var av = conversation.AudioVideo;
                var incoming = run.Next();
                Assert.Equal(MessageType.ClientStatusIncomingPcAudioCall, incoming.MessageType);
                Assert.True(incoming.IncomingPcAudioCall.IsVideoCall);
                Assert.Equal("Alice", incoming.IncomingPcAudioCall.RemoteParticipant.DisplayName);

                // A Connecting audio channel is reported as an outgoing call, and a Connected
                // modality as an established call carrying the remote participant's SIP URI.
                av.AudioChannel.SetState(ChannelState.Connecting);
                Assert.Equal(MessageType.ClientStatusOutgoingPcAudioCall, run.Next().MessageType);
                av.SetState(ModalityState.Connected);
                Assert.Equal("sip:alice@example.org", run.Next().EstablishedPcAudioCall.RemoteParticipant.SipUri);

                // A conference replaces the remote participant.
                av.AudioChannel.SetState(ChannelState.Notified);
                // Taking the message caused by the channel going back to Notified keeps the queue
                // aligned; its content is not checked.
                run.Next();
                // Setting a conferencing URI yields a participant update whose display name is the
                // handler's ConferenceDisplayName instead of the caller's name.
                conversation.SetProperty(ConversationProperty.ConferencingUri, "sip:conf@example.org");
                var update = run.Next();
                Assert.Equal(MessageType.ClientStatusParticipantUpdate, update.MessageType);
                Assert.Equal(ConversationHandlerName, update.ParticipantUpdate.RemoteParticipant.DisplayName);

                av.SetProperty(ModalityProperty.AudioCaptureMute, true);
                Assert.True(run.Next().AudioCaptureMute.Mute);

                // Off hold: the keypad comes back.
                av.AudioChannel.SetActionAvailable(ChannelAction.SendKeyInformation, true);
                Assert.Equal(MessageType.ClientStatusEstablishedPcAudioCall, run.Next().MessageType);

                // Disconnecting the modality ends the sequence with a terminated-call message.
                av.SetState(ModalityState.Disconnected);
                Assert.Equal(MessageType.ClientStatusTerminatedPcAudioCall, run.Next().MessageType);
            }
        }

        /// <summary>
        /// Read from the handler itself, so the assertion follows whatever name it gives
        /// conferences.
        /// </summary>
        private const string ConversationHandlerName = LyncPcAudio.LyncApi.ConversationHandler.ConferenceDisplayName;

        /// <summary>
        /// A call rendered on the speakers instead of the phone's device yields no message within
        /// half a second.
        /// </summary>
        [Fact]
        public void ACallOnAnotherDeviceSendsNothing()
        {
            using (var run = new LyncRun())
            {
                run.IncomingCall("Speakers");
                Assert.True(run.NothingSent());
            }
        }

        /// <summary>
        /// After each command both the reply message and the Lync state are checked, so a command
        /// that only reports without acting fails.
        /// </summary>
        [Fact]
        public void PhoneCommandsRunOnLync()
        {
            using (var run = new LyncRun())
            {
                var av = run.IncomingCall().AudioVideo;
                run.Next();
                run.Command("IppCmdAnswerCall", "<AnswerCall />");
                Assert.Equal(MessageType.ClientStatusEstablishedPcAudioCall, run.Next().MessageType);
                Assert.Equal(ModalityState.Connected, av.State);

                run.Command("IppCmdMute", "<AudioCaptureMute><Mute>true</Mute></AudioCaptureMute>");
                Assert.True(run.Next().AudioCaptureMute.Mute);

                run.Command("IppCmdTerminateCall", "<TerminateCall />");
                Assert.Equal(MessageType.ClientStatusTerminatedPcAudioCall, run.Next().MessageType);
                Assert.Equal(ModalityState.Disconnected, av.State);
            }
        }

        /// <summary>
        /// Runs twice on one client: without a voicemail endpoint the command only disconnects the
        /// call, and with one it also forwards it, which shows as a non-null ForwardedTo.
        /// </summary>
        [Fact]
        public void ForwardToVoicemailFallsBackToDisconnect()
        {
            LyncClient.SetUpAndRunning(2);
            var self = LyncClient.GetClient().Self.Contact.Endpoints;
            foreach (var hasVoicemail in new[] { false, true })
            {
                // The self contact's endpoints are reset each round, so only this round's
                // voicemail choice is present.
                self.Clear();
                if (hasVoicemail) self.Add(new ContactEndpoint(ContactEndpointType.VoiceMail, "sip:me@example.org;opaque=app:voicemail"));
                using (var run = new LyncRun())
                {
                    var av = run.IncomingCall().AudioVideo;
                    run.Next();
                    run.Command("IppCmdForwardToVoicemail", "<ForwardToVoicemail />");
                    // The outcome is seen in the call state, not in a queued message, so it is
                    // polled.
                    LyncRun.WaitFor(() => av.State == ModalityState.Disconnected);
                    Assert.Equal(hasVoicemail, av.ForwardedTo != null);
                }
            }
        }

        /// <summary>
        /// Three inputs that must not act on the call: bytes that are not XML, a status type that
        /// is not a command, and an answer command without its body; the call staying Notified
        /// shows none of them answered it.
        /// </summary>
        [Fact]
        public void BadCommandsAreRefusedAndNothingRuns()
        {
            using (var run = new LyncRun())
            {
                var av = run.IncomingCall().AudioVideo;
                run.Next();
                run.Manager.LyncPcAudioMessageReceived(System.Text.Encoding.UTF8.GetBytes("<not xml"));
                run.Command("ClientStatusTerminatedPcAudioCall", "<TerminatedPcAudioCall />");
                run.Command("IppCmdAnswerCall", "");
                Assert.Equal(ModalityState.Notified, av.State);
            }
        }

        /// <summary>
        /// Asks for the lock state, then feeds a lock event straight into the monitor's private
        /// handler by reflection; a locked message must follow and IsSessionLocked must be true.
        /// </summary>
        [Fact]
        public void TheSessionLockStateIsSent()
        {
            using (var run = new LyncRun())
            {
                run.Command("IppCmdGetSessionLock", "<GetSessionLock />");
                var message = run.Next();
                Assert.Equal(MessageType.ClientStatusSessionLock, message.MessageType);
                Assert.False(message.SessionLock.IsLocked);
                // What Windows raises on a lock (there is no session switch here).
                var handler = typeof(LyncPcAudio.LyncApi.LyncClientMonitor).GetMethod("SystemEventsSessionSwitch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The sender is null; only the SessionLock reason in the event args is passed.
                handler.Invoke(run.Manager.LyncClientMonitor, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock) });
                Assert.True(run.Next().SessionLock.IsLocked);
                Assert.True(run.Manager.LyncClientMonitor.IsSessionLocked);
            }
        }

        /// <summary>
        /// The call is held when the phone goes away and Lync falls back to the speakers; when the
        /// phone is reported again, a timer adds its device back 300 ms later.
        /// </summary>
        [Fact]
        public void AReconnectedPhoneDeviceIsMadeActiveAndTheHeldCallRetrieved()
        {
            using (var run = new LyncRun())
            {
                var devices = run.Client.DeviceManager;
                var av = run.IncomingCall().AudioVideo;
                run.Next();
                av.Accept();
                run.Next();
                av.SetState(ModalityState.OnHold);
                run.Manager.DeviceDisconnected();
                devices.RemoveAudioDevice(LyncRun.Device);
                Assert.Equal("Speakers", devices.ActiveAudioDevice.Name);
                // The device comes back to Lync shortly after the service reports it.
                new System.Threading.Timer(_ => devices.AddAudioDevice(LyncRun.Device), null, 300, System.Threading.Timeout.Infinite);
                // The active device is checked right after this returns, so DeviceConnected has to
                // wait for the device to appear and make it active.
                run.Manager.DeviceConnected("BToE Phone");
                Assert.Equal(LyncRun.Device, devices.ActiveAudioDevice.Name);
                // The held call is retrieved afterwards, so that is waited for.
                LyncRun.WaitFor(() => av.State == ModalityState.Connected);
            }
        }

        /// <summary>
        /// The XML has no xmlns declarations and declares utf-8. The round trip keeps type and
        /// version and leaves unset parts null. An empty string throws ArgumentNullException.
        /// </summary>
        [Fact]
        public void MessagesSerializeWithoutNamespacesAndRoundTrip()
        {
            var xml = MessageSerializer.SerializeMessage(new PcAudioMessage { MessageType = MessageType.ClientCmdMute, AudioCaptureMute = new AudioCaptureMute { Mute = true } });
            Assert.DoesNotContain("xmlns", xml);
            Assert.Contains("encoding=\"utf-8\"", xml);
            var back = MessageSerializer.DeserializeMessage<PcAudioMessage>(xml);
            Assert.Equal(MessageType.ClientCmdMute, back.MessageType);
            // Version was never set before serializing, so it comes back as
            // PcAudioMessage.ProtocolVersion.
            Assert.Equal(PcAudioMessage.ProtocolVersion, back.Version);
            Assert.Null(back.AnswerCall);
            Assert.Throws<ArgumentNullException>(() => MessageSerializer.DeserializeMessage<PcAudioMessage>(""));
        }
    }
}
