/*
 * Turns command bytes from the IPP into actions on the Lync client's current audio/video call.
 * IssueLyncCommand decodes the bytes as UTF-8 and deserializes a PcAudioMessage. It then
 * dispatches on MessageType to handlers for answer, terminate, mute, forward-to-voicemail or
 * session lock. Each call handler first requires its payload property, then takes the conversation
 * whose handler sent a message most recently and checks CanInvoke or CanSetProperty on its
 * AudioVideo modality before acting. Disconnect, mute and forward use the Begin/End asynchronous
 * pattern, so they return once the operation has started, and errors raised at End are only
 * logged. Session lock requests are passed on to LyncClientMonitor, which sends the reply.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using LyncPcAudio.Messages;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace LyncPcAudio.LyncApi
{
    /// <summary>
    /// IPP commands to Lync
    /// </summary>
    internal class Ipp2Lync
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The shared manager is read on every command, so each command uses whichever
        /// LyncClientManager and LyncClientMonitor are current at that moment.
        /// </summary>
        private readonly LyncPcAudioManager _lyncPcAudioManager;

        public Ipp2Lync(LyncPcAudioManager lyncPcAudioManager)
        {
            _lyncPcAudioManager = lyncPcAudioManager;
        }

        /// <summary>
        /// Issue command from IPP on LyncAPI
        /// </summary>
        /// <param name="ippcmdBytes"></param>
        public void IssueLyncCommand(byte[] ippcmdBytes)
        {
            if (ippcmdBytes == null) throw new ArgumentNullException("ippcmdBytes");

            // The raw text is logged before deserializing, so a malformed command still shows up
            // in the log next to the warning below.
            var msgsrt = System.Text.Encoding.UTF8.GetString(ippcmdBytes);
            log.InfoFormat("Received message from IPP:\r\n'{0}'", msgsrt);

            PcAudioMessage msg;
            try
            {
                msg = MessageSerializer.DeserializeMessage<PcAudioMessage>(msgsrt);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Error deserializing IPP command: '{0}'", msgsrt), ex);
                // The error is logged and then rethrown, so a payload that cannot be parsed
                // reaches the caller instead of being silently dropped.
                throw;
            }

            switch (msg.MessageType)
            {
                case MessageType.IppCmdAnswerCall:
                    AnswerCall(msg);
                    break;
                case MessageType.IppCmdTerminateCall:
                    TerminateCall(msg);
                    break;
                case MessageType.IppCmdMute:
                    MuteCall(msg);
                    break;
                case MessageType.IppCmdForwardToVoicemail:
                    ForwardToVoicemail(msg);
                    break;
                case MessageType.IppCmdGetSessionLock:
                    GetSessionLock(msg);
                    break;
                // Any MessageType without a case here, including status types meant for the other
                // direction, raises ArgumentException.
                default:
                    throw new ArgumentException(string.Format("Unexpected IPP MessageType: '{0}'",
                        msg.MessageType));
            }
        }

        /// <summary>
        /// Returns the handler with the latest LastMessageSentTime. For example, with handlers at
        /// times T1 &lt; T2, the T2 handler is chosen. Throws InvalidOperationException if the
        /// client manager is null, if the dictionary is empty, or if even the newest time is
        /// default(DateTime).
        /// </summary>
        private ConversationHandler GetActiveConversationHandler()
        {
            var lcMgr = _lyncPcAudioManager.LyncClientManager;
            if (lcMgr != null)
            {
                // Get ConversationHandler with most recent activity (if more than one)
                // NOTE: This is a potential issue since there may be conversation that
                // have no message transfer but still active. In that case, we might be
                // pointing at the wrong conversation.
                var ch = lcMgr.ConversationHandlerDict
                    .OrderByDescending(x => x.Value.LastMessageSentTime)
                    .Select(x => x.Value)
                    .FirstOrDefault(); 
                
                if (ch == null) throw new InvalidOperationException("Empty ConversationHandlerDict");
                // Because the handlers are sorted newest first, a default time here means no
                // handler in the dictionary has recorded a sent message.
                if (ch.LastMessageSentTime == default(DateTime)) throw new InvalidOperationException("No message sent by any ConversationHandler");

                return ch;
            }
            throw new InvalidOperationException("Null LyncClientManager");
        }

        private void AnswerCall(PcAudioMessage msg)
        {
            // Only the presence of the AnswerCall payload is checked; none of its fields are read.
            if (msg.AnswerCall == null) throw new ArgumentNullException("msg.AnswerCall");

            var convHandler = GetActiveConversationHandler();

            // The AudioVideo entry of Modalities is cast to AVModality to reach Accept,
            // Disconnect, Forward and the mute property.
            var avmod = (AVModality) convHandler.Conversation.Modalities[ModalityTypes.AudioVideo];
            // When Accept cannot be invoked, the method logs a warning and returns normally, so
            // the IPP caller sees no error.
            if (avmod.CanInvoke(ModalityAction.Accept))
            {
                try
                {
                    // Accept runs synchronously, so a failure lands in the catch and is rethrown
                    // out of IssueLyncCommand.
                    avmod.Accept();
                    log.Info("AVModality.Accept OK");
                }
                catch (Exception ex)
                {
                    log.Warn("AVModality.Accept error", ex);
                    throw;
                }
            }
            else
            {
                log.Warn("Cannot invoke AVModality.Accept");
            }
        }

        private void TerminateCall(PcAudioMessage msg)
        {
            if (msg.TerminateCall == null) throw new ArgumentNullException("msg.TerminateCall");

            var conv = GetActiveConversationHandler().Conversation;
            
            var avmod = (AVModality) conv.Modalities[ModalityTypes.AudioVideo];
            if (avmod.CanInvoke(ModalityAction.Disconnect))
            {
                try 
                {
                    // BeginDisconnect returns at once, and the callback later calls EndDisconnect.
                    // A failure there is only logged because no caller is waiting. The "OK" line
                    // below only means the request was started.
                    avmod.BeginDisconnect(ModalityDisconnectReason.None,
                        ar =>
                        {
                            try
                            {
                                avmod.EndDisconnect(ar);
                                log.Info("AVModality.EndDisconnect OK");
                            }
                            catch (Exception ex)
                            {
                                log.Warn("avModality.EndDisconnect error", ex);
                            }
                        }, null);
                    log.Info("AVModality.BeginDisconnect OK");
                }
                catch (Exception ex)
                {
                    log.Warn("AVModality.BeginDisconnect error", ex);
                    throw;
                }
            }
            else
            {
                log.Warn("Cannot invoke Disconnect");
            }
        }

        private void MuteCall(PcAudioMessage msg)
        {
            // Unlike AnswerCall, this payload carries the value used: Mute becomes the new
            // capture-mute property value.
            if (msg.AudioCaptureMute == null) throw new ArgumentNullException("msg.AudioCaptureMute ");

            var conv = GetActiveConversationHandler().Conversation;
            
            var avmod = (AVModality) conv.Modalities[ModalityTypes.AudioVideo];
            if (avmod.CanSetProperty(ModalityProperty.AVModalityAudioCaptureMute))
            {
                try
                {
                    // The callback captures avmod and msg, so the End step can complete the call
                    // and its error log can report the requested mute value.
                    avmod.BeginSetProperty(ModalityProperty.AVModalityAudioCaptureMute, msg.AudioCaptureMute.Mute, 
                        ar =>
                        {
                            try
                            {
                                avmod.EndSetProperty(ar);
                            }
                            catch (Exception ex)
                            {
                                log.Warn(string.Format("Error End set AVModalityAudioCaptureMute = '{0}'",
                                    msg.AudioCaptureMute.Mute), ex);
                            }
                        }, null);
                    log.InfoFormat("Begin set AVModalityAudioCaptureMute = '{0}'", msg.AudioCaptureMute.Mute);
                }
                catch (Exception ex)
                {
                    log.Warn(string.Format("Error Begin set AVModalityAudioCaptureMute = '{0}'",
                        msg.AudioCaptureMute.Mute), ex);
                    throw;
                }
            }
            else
            {
                log.Warn("Cannot set property AVModalityAudioCaptureMute");
            }
        }

        /// <summary>
        /// Begin forwarding call to own voicemail
        /// </summary>
        /// <param name="msg"></param>
        private void ForwardToVoicemail(PcAudioMessage msg)
        {
            // Declared outside the try so the fallback in the catch can still disconnect if the
            // modality was obtained before the failure.
            AVModality avmod = null;
            try
            {
                if (msg.ForwardToVoicemail == null) throw new ArgumentNullException("msg.ForwardToVoicemail ");

                var conv = GetActiveConversationHandler().Conversation;

                avmod = (AVModality)conv.Modalities[ModalityTypes.AudioVideo];
                // Every failure from here on goes to the outer catch and its disconnect fallback.
                // That covers a Forward action that cannot be invoked, a missing voicemail
                // endpoint, and BeginForward throwing.
                if (avmod.CanInvoke(ModalityAction.Forward))
                {
                    // Looked up before BeginForward starts, so a missing endpoint throws
                    // InvalidOperationException before any forwarding begins.
                    var voiceMailContactEndpoint = GetVoicemailContatEndpoint();
                    
                    try
                    {
                        log.Info("Start forwarding to voicemail");
                        avmod.BeginForward(voiceMailContactEndpoint, ar =>
                        {
                            try
                            {
                                avmod.EndForward(ar);
                                log.Info("Forwarding to voicemail completed successfully");
                            }
                            catch (Exception ex)
                            {
                                log.Warn("Error end forwarding to voicemail", ex);
                            }
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Error start forwarding to voicemail", ex);
                        // This rethrow is caught by the outer catch, which tries to disconnect the
                        // call.
                        throw;
                    }
                }
                else
                {
                    throw new InvalidOperationException("Forwarding is enabled at this point");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so IssueLyncCommand returns normally.
                // If avmod is still null, because the payload was missing or no handler was
                // active, nothing else happens.
                log.Warn("Failed to forward to voicemail. Terminating call instead", ex);
                if (avmod != null && avmod.CanInvoke(ModalityAction.Disconnect))
                {
                    avmod.BeginDisconnect(ModalityDisconnectReason.None, ar =>
                    {
                        try
                        {
                            avmod.EndDisconnect(ar);
                        }
                        catch (Exception ex2)
                        {
                            log.Warn("Failed to disconnect", ex2);
                        }
                    }, null);                        
                }
            }
        }

        /// <summary>
        /// Reads the signed-in user's own contact endpoints and returns the first whose Type is
        /// VoiceMail. Throws InvalidOperationException when the information is not an
        /// IEnumerable&lt;object&gt; or when it contains no voicemail endpoint.
        /// </summary>
        private Microsoft.Lync.Model.ContactEndpoint GetVoicemailContatEndpoint()
        {
            var contactInformation =
                _lyncPcAudioManager.LyncClientManager.LyncClient.Self.Contact.GetContactInformation(
                    Microsoft.Lync.Model.ContactInformationType.ContactEndpoints);

            // GetContactInformation returns a plain object, so a soft cast is used and a null
            // result is turned into an explicit error.
            var endpoints = contactInformation as System.Collections.Generic.IEnumerable<object>;
            if (endpoints == null) throw new InvalidOperationException("Cannot get self contact endpoints");
            
            var voicemailEndpoint = 
                endpoints.Cast<Microsoft.Lync.Model.ContactEndpoint>()
                         .FirstOrDefault(
                             c => c.Type == Microsoft.Lync.Model.ContactEndpointType.VoiceMail);
            if (voicemailEndpoint == null) throw new InvalidOperationException("Voicemail endpoint not found");
            
            log.InfoFormat("Got voicemail endpoint with URI '{0}'", voicemailEndpoint.Uri);
            return voicemailEndpoint;
        }

        private void GetSessionLock(PcAudioMessage msg)
        {
            // Only the presence of the payload is checked. The reply is sent asynchronously by
            // LyncClientMonitor from its cached lock flag, not read fresh from the system.
            if (msg.GetSessionLock == null) throw new ArgumentNullException("msg.GetSessionLock ");

            _lyncPcAudioManager.LyncClientMonitor.SendCurrentSessionLockStateToIpp();
        }
    }
}
