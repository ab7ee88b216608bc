/*
 * Turns updates about a conversation's audio/video modality and remote participant into status and
 * command messages for the IPP side. Each public Update method replaces one part of a shared
 * AggregatedState under a lock, taking snapshots before and after. BuildPcAudioMessages then
 * compares the two snapshots and decides which messages apply. The messages are sent through the
 * client monitor as a lazily built sequence of send tasks, and a final continuation records the
 * send time on the conversation handler only when something was sent. Changes are ignored unless
 * the audio render device, before or after, matches the configured BToE device name.
 */
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System;
using log4net;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using LyncPcAudio.Messages;
using LyncPcAudio.Util;

namespace LyncPcAudio.LyncApi
{
    public class StateAggregator
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards every read and write of _state, so each Update call takes its before and after
        /// snapshots without another update interleaving.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// One shared, already completed task with result false. It is returned when there is
        /// nothing to send, so callers get no new task and LastMessageSentTime is left alone.
        /// </summary>
        private static Task<bool> s_completedFalseTask;
        /// <summary>
        /// The current combined state. The reference itself never changes; only its two parts are
        /// replaced by the Update methods.
        /// </summary>
        private readonly AggregatedState _state;
        /// <summary>
        /// Read once in the constructor, so later changes on the manager are not seen here.
        /// </summary>
        private string _btoeDeviceName;
        private readonly ConversationHandler _convHandler;
        /// <summary>
        /// Performs the actual sends to IPP; fetched from the handler's manager chain at
        /// construction.
        /// </summary>
        private readonly LyncClientMonitor _lyncClientMonitor;

        /// <summary>
        /// Builds the shared false task once per type; TrySetResult completes it before any
        /// instance can hand it out.
        /// </summary>
        static StateAggregator()
        {
            var completedFalseSource = new TaskCompletionSource<bool>();
            completedFalseSource.TrySetResult(false);
            s_completedFalseTask = completedFalseSource.Task;
        }

        /// <summary>
        /// Takes everything it needs from the handler's manager chain, so a null link anywhere in
        /// that chain throws here.
        /// </summary>
        public StateAggregator(ConversationHandler convHandler)
        {
            _convHandler = convHandler;
            _lyncClientMonitor = convHandler.LyncClientManager.LyncPcAudioManager.LyncClientMonitor;
            _state = InitState();
            _btoeDeviceName = convHandler.LyncClientManager.LyncPcAudioManager.BtoeDeviceName;
        }

        /// <summary>
        /// Starting baseline: no device, both channels None, mute off and not settable, and
        /// modality Invalid. Because BuildPcAudioMessages builds nothing while the new modality is
        /// still Invalid, a participant update arriving before any modality update produces no
        /// messages.
        /// </summary>
        private static AggregatedState InitState()
        {
            return new AggregatedState
            {
                AvModalityPcAudioState = new AvModalityPcAudioState
                {
                    AudioRenderDevice = null,
                    AudioChannelState = ChannelState.None,
                    VideoChannelState = ChannelState.None,
                    AudioCaptureMute = false,
                    CanSetAudioCaptureMute = false,
                    AvModalityState = ModalityState.Invalid, // Value -1
                },
                RemoteParticipantInfo = new RemoteParticipantInfo
                {
                    SipUri = null,
                    DisplayName = null
                },
            };
        }

        /// <summary>
        /// Substring match, e.g. a render device named "Headset (X)" counts when the configured
        /// name is "X". Returns false if either name is null, so an unset configured name never
        /// matches.
        /// </summary>
        private bool IsDeviceBtoe(string deviceName)
        {
            return (deviceName != null && _btoeDeviceName != null
                && deviceName.Contains(_btoeDeviceName));
        }

        /// <summary>
        /// Compares two snapshots and returns an ordered list of messages, or null when nothing
        /// applies; any exception is logged and also yields null. The first if/else chain picks at
        /// most one call-state outcome, and the later blocks append video, participant, mute and
        /// hold messages. The participant and hold blocks check the list first so they do not add a
        /// second EstablishedPcAudioCall.
        /// </summary>
        private IEnumerable<PcAudioMessage> BuildPcAudioMessages(AggregatedState oldState, AggregatedState newState)
        {
            var messages = new List<PcAudioMessage>();

            try
            {
                var oldAvModality = oldState.AvModalityPcAudioState;
                var newAvModality = newState.AvModalityPcAudioState;

                // Invalid is the InitState value; while the new state still carries it, nothing is
                // built.
                if (newAvModality.AvModalityState == ModalityState.Invalid) // Value -1
                {
                    return null;
                }

                bool oldVideo = (oldAvModality.VideoChannelState != ChannelState.None);
                bool oldIsDeviceBtoe = IsDeviceBtoe(oldAvModality.AudioRenderDevice);
                bool curVideo = (newAvModality.VideoChannelState != ChannelState.None);
                bool curIsDeviceBtoe = IsDeviceBtoe(newAvModality.AudioRenderDevice);

                // A change counts only if the render device is BToE before or after, so a call
                // that stays on a non-BToE device produces no messages at all.
                if (!curIsDeviceBtoe && !oldIsDeviceBtoe)
                {
                    log.Info("Ignoring state with AudioRenderDevice != BToE");
                    return null;
                }
                else if (newAvModality.AvModalityState == ModalityState.Disconnected &&
                         newAvModality.AvModalityState != oldAvModality.AvModalityState)
                {
                    // Reported only on the transition into Disconnected, and returned at once so
                    // no participant, mute or hold messages follow. This check sits before the
                    // mute-capability test, so a hang-up is reported even when mute cannot be set.
                    log.Warn("Sending TerminatedPcAudioCall because AvModality changed to Disconnected");
                    messages.Add(new PcAudioMessage
                    {
                        MessageType = MessageType.ClientStatusTerminatedPcAudioCall,
                        TerminatedPcAudioCall = new TerminatedPcAudioCall()
                    });
                    return messages;
                }
                else if (!newAvModality.CanSetAudioCaptureMute) // No approved mute control is available.
                {
                    // Returning here also drops any participant, mute or hold change carried by
                    // this same update.
                    log.Info("Ignoring state that cannot set mute!!");
                    return null;
                }
                else if (oldIsDeviceBtoe && !curIsDeviceBtoe)
                {
                    // The audio moved off the BToE device, which is reported as a termination
                    // whatever the channel state is; the later blocks may still append messages.
                    messages.Add(new PcAudioMessage
                    {
                        MessageType = MessageType.ClientStatusTerminatedPcAudioCall,
                        TerminatedPcAudioCall = new TerminatedPcAudioCall()
                    });
                }
                else if (newAvModality.AudioChannelState != oldAvModality.AudioChannelState ||
                         curVideo != oldVideo || curIsDeviceBtoe != oldIsDeviceBtoe)
                {
                    // Entered on any change of audio channel state, video presence or BToE status.
                    // For example, old Connecting and new SendReceive on BToE gives
                    // EstablishedPcAudioCall, with IsVideoCall taken from the new video channel.
                    log.InfoFormat("AudioChannelState '{0}' --> '{1}'",
                                   oldAvModality.AudioChannelState, newAvModality.AudioChannelState);
                    switch (newAvModality.AudioChannelState)
                    {
                        case ChannelState.Connecting: // Value 1
                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusOutgoingPcAudioCall,
                                OutgoingPcAudioCall = new OutgoingPcAudioCall()
                                {
                                    IsVideoCall = curVideo,
                                    RemoteParticipant = newState.RemoteParticipantInfo
                                }
                            });
                            break;

                        // Incoming calls are announced only when video is set and the modality is
                        // not Connecting; audio-only Notified states are logged and dropped.
                        case ChannelState.Notified: // Value 2
                            if (newAvModality.AvModalityState == ModalityState.Connecting)
                            {   // Lync client sends Incoming message for missed call notification also.
                                log.Info("Not sending IncomingPcAudioCall because AvModalityState is Connecting");
                            }
                            else if (curVideo)
                            {
                                messages.Add(new PcAudioMessage
                                {
                                    MessageType = MessageType.ClientStatusIncomingPcAudioCall,
                                    IncomingPcAudioCall = new IncomingPcAudioCall()
                                    {
                                        IsVideoCall = curVideo,
                                        RemoteParticipant = newState.RemoteParticipantInfo
                                    }
                                });
                            }
                            else
                            {
                                // Bug in Lync client that video indicated as false
                                log.Warn("Not sending IncomingPcAudioCall with video=false due to Lync client bug!");
                            }
                            break;

                        case ChannelState.Send: // Value 3
                        case ChannelState.Receive: // Value 4
                        case ChannelState.SendReceive: // Value 5
                            // Any active direction counts as established, so a one-way Send or
                            // Receive audio channel also reports EstablishedPcAudioCall.
                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusEstablishedPcAudioCall,
                                EstablishedPcAudioCall = new EstablishedPcAudioCall()
                                {
                                    IsVideoCall = curVideo,
                                    RemoteParticipant = newState.RemoteParticipantInfo
                                }
                            });
                            break;

                        case ChannelState.None: // Value 0
                        case ChannelState.Inactive: // Value 6
                            // Reached, for example, when the audio channel goes from SendReceive
                            // to Inactive while the device is BToE.
                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusTerminatedPcAudioCall,
                                TerminatedPcAudioCall = new TerminatedPcAudioCall()
                            });
                            break;
                    }
                }
                // Independent of the chain above. It fires only on the step from one-way video to
                // SendReceive, e.g. Receive to SendReceive, and always marks the call as video.
                if (newAvModality.VideoChannelState == ChannelState.SendReceive &&
                    (oldAvModality.VideoChannelState == ChannelState.Send ||
                     oldAvModality.VideoChannelState == ChannelState.Receive))
                {   // IEE-3058: Need to send EstablishedPcAudioCall for voice-video calls
                    // since Lync Client doesn't supply new voice call message.
                    messages.Add(new PcAudioMessage
                    {
                        MessageType = MessageType.ClientStatusEstablishedPcAudioCall,
                        EstablishedPcAudioCall = new EstablishedPcAudioCall()
                        {
                            IsVideoCall = true,
                            RemoteParticipant = newState.RemoteParticipantInfo
                        }
                    });
                }
                // Compared with the type's != operator. The reaction depends on the new audio
                // state: it is ignored before any audio activity, folded into
                // EstablishedPcAudioCall once audio flows, and sent as ParticipantUpdate
                // otherwise, for example while Connecting or Notified.
                if (newState.RemoteParticipantInfo != oldState.RemoteParticipantInfo)
                {
                    switch (newAvModality.AudioChannelState)
                    {
                        case ChannelState.None: // Value 0
                            log.Debug("Ignoring RemoteParticipantInfo before AudioChannelState change");
                            break;

                        case ChannelState.Send: // Value 3
                        case ChannelState.Receive: // Value 4
                        case ChannelState.SendReceive: // Value 5

                            if (messages.Any(m => m.MessageType == MessageType.ClientStatusEstablishedPcAudioCall))
                            {   // Already in established case - no need to send RemoteParticipantInfo
                                break;
                            }

                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusEstablishedPcAudioCall,
                                EstablishedPcAudioCall = new EstablishedPcAudioCall()
                                {
                                    IsVideoCall = curVideo,
                                    RemoteParticipant = newState.RemoteParticipantInfo
                                }
                            });
                            break;
                        default:
                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusParticipantUpdate,
                                ParticipantUpdate = new ParticipantUpdate
                                {
                                    RemoteParticipant = newState.RemoteParticipantInfo
                                }
                            });
                            break;
                    }
                }
                // Mute changes go out as a ClientCmdMute command carrying the new value, not as a
                // status message.
                if (newAvModality.AudioCaptureMute != oldAvModality.AudioCaptureMute)
                {
                    messages.Add(new PcAudioMessage()
                    {
                        MessageType = MessageType.ClientCmdMute,
                        AudioCaptureMute = new AudioCaptureMute()
                        {
                            Mute = newAvModality.AudioCaptureMute
                        }
                    });
                }
                if (oldAvModality.CanSendDtmf != newAvModality.CanSendDtmf)
                {
                    // Problem is that Lync client only notifies us on hold but does not notify
                    // us when hold is cancelled (handling for DTMF with side-kick but not us).
                    // CanSentDtmf event changes from false to true (off hold).
                    log.DebugFormat("CanSendDtmf is {0}, AudioChannelState: '{1}' --> '{2}'",
                        newAvModality.CanSendDtmf, oldAvModality.AudioChannelState, newAvModality.AudioChannelState);
                    // Only the false-to-true edge is acted on, and only when no
                    // EstablishedPcAudioCall is already queued. For example, a hold resume with no
                    // other change yields one EstablishedPcAudioCall with the current video flag
                    // and participant.
                    if (newAvModality.CanSendDtmf)
                    {
                        // Turning hold off
                        if (messages.Any(m => m.MessageType == MessageType.ClientStatusEstablishedPcAudioCall))
                        {
                            log.Debug("Ignoring hold change because relevant message was already sent");
                        }
                        else
                        {
                            log.Debug("Sending EstablishedPcAudioCall as a result of CanSendDtmf true (meaning hold resume)");
                            messages.Add(new PcAudioMessage
                            {
                                MessageType = MessageType.ClientStatusEstablishedPcAudioCall,
                                EstablishedPcAudioCall = new EstablishedPcAudioCall()
                                {
                                    IsVideoCall = curVideo,
                                    RemoteParticipant = newState.RemoteParticipantInfo
                                }
                            });
                        }
                    }
                    else
                    {   // Turning hold on
                        log.Debug("Ignoring CanSendDtmf false (meaning call hold)");
                    }
                }
                // Every no-op outcome, including an empty list, is returned as null.
                if (messages.Count > 0)
                {
                    return messages;
                }
                else
                {
                    log.Info("No relevant change in states. Not need to send message to IPP");
                    return null;
                }
            }
            catch (Exception exc)
            {
                log.Warn("BuildPcAudioMessage error", exc);
                return null;
            }
        }

        /// <summary>
        /// Returns the shared false task when there is nothing to send. Otherwise it returns a task
        /// that becomes true once the task from TaskUtils.Iterate completes without an exception,
        /// or faults with that exception. The null check must come before Count(), which enumerates
        /// the list.
        /// </summary>
        private Task<bool> CreateAndSendPcAudioMessages(AggregatedState oldState, AggregatedState newState)
        {
            IEnumerable<PcAudioMessage> pcAudioMessages = BuildPcAudioMessages(oldState, newState);
            if (pcAudioMessages == null || pcAudioMessages.Count() == 0)
            {
                return s_completedFalseTask;
            }
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                // The continuation maps a faulted iteration onto tcs; a synchronous throw while
                // starting is caught below and also faults tcs.
                TaskUtils.Iterate(GetLazyTaskEnumerator(pcAudioMessages)).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.Warn("Error sending message to IPP", t.Exception);
                        tcs.TrySetException(t.Exception);
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }
                });
            }
            catch (Exception exc)
            {
                log.Warn("Error start sending message to IPP", exc);
                tcs.TrySetException(exc);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Lazy: each SendMessageToIppAsync call is made only when the consumer advances the
        /// enumerator. Sends therefore start in list order, and none starts before it is pulled.
        /// </summary>
        private IEnumerable<Task> GetLazyTaskEnumerator(IEnumerable<PcAudioMessage> pcAudioMessages)
        {
            foreach (var message in pcAudioMessages)
            {
                yield return _lyncClientMonitor.SendMessageToIppAsync(message);
            }
        }

        /// <summary>
        /// Fire-and-forget: nothing awaits the returned task, and errors are only logged.
        /// ExecuteSynchronously asks for the continuation to run on the thread that completes the
        /// send task.
        /// </summary>
        private void CreateAndSendPcAudioMessageAndUpdateConversation(
            ConversationHandler conversationHandler, AggregatedState oldState, AggregatedState newState)
        {
            CreateAndSendPcAudioMessages(oldState, newState).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    log.Warn("Error sending message", t.Exception);
                }
                else
                {
                    if (t.Result) // So we will update LastMessageSentTime only when actually a message was sent.
                    {
                        conversationHandler.LastMessageSentTime = DateTime.Now;
                    }
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Ignores null. Otherwise it replaces the participant part under the lock and compares
        /// before and after outside it, so sending never holds _syncRoot.
        /// </summary>
        public void UpdateRemoteParticipant(ConversationHandler conversationHandler, RemoteParticipantInfo newRemoteParticipantInfo)
        {
            if (newRemoteParticipantInfo == null)
            {
                log.Warn("Null newRemoteParticipantInfo!");
                return;
            }

            AggregatedState oldState, newState;
            lock (_syncRoot)
            {
                // Uses the type's == operator; an equal value ends here without any snapshot or
                // send.
                if (_state.RemoteParticipantInfo == newRemoteParticipantInfo)
                {
                    log.Info("No change in RemoteParticipantInfo. Not sending any message");
                    return;
                }
                oldState = (AggregatedState)_state.Clone(); // Deep clone
                _state.RemoteParticipantInfo = newRemoteParticipantInfo;
                // Taken inside the same lock as the old snapshot, so no other update can slip
                // between the two.
                newState = (AggregatedState)_state.Clone();
            }

            CreateAndSendPcAudioMessageAndUpdateConversation(conversationHandler, oldState, newState);
        }

        /// <summary>
        /// Same lock, snapshot and compare pattern as UpdateRemoteParticipant, replacing only the
        /// modality part.
        /// </summary>
        public void UpdateAvModalityPcAudioState(ConversationHandler conversationHandler, AvModalityPcAudioState avModalityPcAudioState)
        {
            AggregatedState oldState, newState;
            lock (_syncRoot)
            {
                if (_state.AvModalityPcAudioState == avModalityPcAudioState)
                {
                    log.Info("No change in AvModalityPcAudioState. Not sending any message");
                    return;
                }
                oldState = (AggregatedState)_state.Clone(); // Deep clone
                _state.AvModalityPcAudioState = avModalityPcAudioState;
                newState = (AggregatedState)_state.Clone();
            }

            CreateAndSendPcAudioMessageAndUpdateConversation(conversationHandler, oldState, newState);
        }
    }
}
