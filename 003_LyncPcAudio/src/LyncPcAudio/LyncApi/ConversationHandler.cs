/*
 * Wraps one Lync conversation. It owns the conversation's StateAggregator and AvModalityHandler
 * and reports the remote party to that aggregator. In a two-party call, participant added and
 * removed events recompute the single non-self participant. Once a non-empty conferencing URI
 * arrives, it is reported as the remote party under the display name "Conference", and later
 * participant changes are ignored. Start and Stop attach or detach the conversation's handlers
 * first and then the modality handler's.
 */
using System;
using System.Reflection;
using log4net;
using LyncPcAudio.LyncApi;
using LyncPcAudio.Messages;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace LyncPcAudio.LyncApi
{
    public class ConversationHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Display name sent with the conferencing URI in place of a real contact name.
        /// </summary>
        public const string ConferenceDisplayName = "Conference";

        private readonly AvModalityHandler _avModalityHandler;
        private readonly Conversation _conv;
        private readonly LyncClientManager _lyncClientManager;
        private readonly StateAggregator _stateAggregator;

        /// <summary>
        /// Null until a non-empty ConferencingUri arrives. Once set, nothing here clears it, and it
        /// switches the handler into conference mode for the rest of the conversation.
        /// </summary>
        private string _confUri;

        public LyncClientManager LyncClientManager
        {
            get { return _lyncClientManager; }
        }

        public Conversation Conversation
        {
            get { return _conv; }
        }

        public StateAggregator StateAggregator
        {
            get { return _stateAggregator; }
        }

        public DateTime LastMessageSentTime { get; set; }

        /// <summary>
        /// The aggregator is created before the modality handler because the AvModalityHandler
        /// constructor reads StateAggregator and LyncClientManager back from this object.
        /// </summary>
        public ConversationHandler(LyncClientManager lyncClientManager, Conversation conversation)
        {
            _conv = conversation;
            _lyncClientManager = lyncClientManager;
            _stateAggregator = new StateAggregator(this);

            _avModalityHandler = new AvModalityHandler(this, (AVModality)conversation.Modalities[ModalityTypes.AudioVideo]);
        }

        public void Start()
        {
            RegisterConvEvents(_conv, true);
            _avModalityHandler.Start();
        }

        /// <summary>
        /// Stopping the modality handler also reports the Idle audio state to the aggregator.
        /// </summary>
        public void Stop()
        {
            RegisterConvEvents(_conv, false);
            _avModalityHandler.Stop();
        }

        private void RegisterConvEvents(Conversation conv, bool on)
        {
            if (on)
            {               
                conv.StateChanged += ConvStateChanged;

                conv.ParticipantAdded += ConvParticipantAdded;
                conv.ParticipantRemoved += ConvParticipantRemoved;
                conv.PropertyChanged += ConvPropertyChanged;
            }
            else
            {
                conv.StateChanged -= ConvStateChanged;

                conv.ParticipantAdded -= ConvParticipantAdded;
                conv.ParticipantRemoved -= ConvParticipantRemoved;
                conv.PropertyChanged -= ConvPropertyChanged;
            }
        }

        /// <summary>
        /// Logging only: a non-zero StatusCode is logged as an error in hex.
        /// </summary>
        private void ConvStateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            if (e.StatusCode != 0)
            {
                log.ErrorFormat("ConvStateChanged '{0}' --> '{1}' StatusCode error: 0x{2:x8}", 
                    e.OldState, e.NewState, e.StatusCode);
            }
            else
            {
                log.DebugFormat("ConvStateChanged: '{0}' --> '{1}' (code: {2})",
                    e.OldState, e.NewState, e.StatusCode);
            }
        }

        /// <summary>
        /// Rather than using e.Participant, recomputes the whole remote party, so a change to the
        /// roster in either direction yields the current single remote contact. Failed events,
        /// conference mode and the self participant all exit without an update.
        /// </summary>
        private void ConvParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            if (e.StatusCode != 0)
            {
                log.ErrorFormat("ConvParticipantAdded StatusCode error: 0x{0:x8}", e.StatusCode);
                return;
            }

            log.Debug("ConvParticipantAdded");

            if (!string.IsNullOrEmpty(_confUri))
            {
                log.Info("Ignoring ConvParticipantAdded because in conference");
                return;
            }

            if (!e.Participant.IsSelf)
            {
                var info = GetRemoteParticipantInfo();
                _stateAggregator.UpdateRemoteParticipant(this, info);
            }
            else
            {
                log.Debug("Ignoring self ConvParticipantAdded");
            }
        }

        /// <summary>
        /// Follows the same rules as the added handler. After a removal the count is usually no
        /// longer 2, so the aggregator receives null.
        /// </summary>
        private void ConvParticipantRemoved(object sender, ParticipantCollectionChangedEventArgs e)
        {
            if (e.StatusCode != 0)
            {
                log.ErrorFormat("ConvParticipantRemoved StatusCode error: 0x{0:x8}", e.StatusCode);
                return;
            }

            log.Debug("ConvParticipantRemoved");

            if (!string.IsNullOrEmpty(_confUri))
            {
                log.Info("Ignoring ConvParticipantRemoved because in conference");
                return;
            }

            if (!e.Participant.IsSelf)
            {
                var info = GetRemoteParticipantInfo();
                _stateAggregator.UpdateRemoteParticipant(this, info);
            }
            else
            {
                log.Debug("Ignoring self ConvParticipantRemoved");
            }
        }

        /// <summary>
        /// Only ConferencingUri is handled. A null or empty URI leaves _confUri unchanged and sends
        /// nothing.
        /// </summary>
        private void ConvPropertyChanged(object sender, ConversationPropertyChangedEventArgs e)
        {
            var property = e.Property;
            switch (property)
            {
                // http://msdn.microsoft.com/en-us/library/microsoft.lync.model.conversation.conversationproperty.conferencinguri.aspx
                case ConversationProperty.ConferencingUri:
                    if (e.Value != null)
                    {
                        var confUri = (string)e.Value;
                        if (!string.IsNullOrEmpty(confUri))
                        {
                            log.InfoFormat("Got conference URI: '{0}'. Sending UpdateRemoteParticipant as conference", 
                                confUri);
                            _confUri = confUri;

                            _stateAggregator.UpdateRemoteParticipant(this, new RemoteParticipantInfo
                            {
                                SipUri = confUri,
                                DisplayName = ConferenceDisplayName
                            });
                        }
                    }
                    else
                    {
                        log.Info("Got null ConferencingUri ?!");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the remote contact only for exactly two participants, one of which is self. For
        /// example, 3 participants or 1 participant give null. A null result is still passed to the
        /// aggregator by the callers.
        /// </summary>
        private RemoteParticipantInfo GetRemoteParticipantInfo()
        {
            if (!string.IsNullOrEmpty(_confUri))
            {
                log.Info("GetRemoteParticipantInfo returning null because in conference");
                return null;
            }

            RemoteParticipantInfo remoteParticipant = null;
            var numParticipants = _conv.Participants.Count;
            var isFoundSelf = false;
            if (numParticipants == 2)
            {
                foreach (var participant in _conv.Participants)
                {
                    // Self is recognised by equality with SelfParticipant and skipped; every other
                    // participant with a Contact overwrites remoteParticipant.
                    if (participant.Equals(_conv.SelfParticipant))
                    {
                        isFoundSelf = true;
                        continue;
                    }

                    if (participant.Contact != null)
                    {
                        var sipUri = participant.Contact.Uri;
                        // The as-cast yields null when the display name is missing or is not a
                        // string, so DisplayName may be null.
                        var displayName = participant.Contact.GetContactInformation(ContactInformationType.DisplayName) as string;
                        remoteParticipant = new RemoteParticipantInfo
                        {
                            SipUri = sipUri,
                            DisplayName = displayName
                        };
                    }                  
                }
            }
            else if (numParticipants > 2)
            {
                log.WarnFormat("There are now {0} participants not in conference?!", numParticipants);
                return null;
            }
            else  
            {
                log.WarnFormat("Unexpected numParticipants: {0}", numParticipants);
                return null;
            }

            // If the roster holds two entries but none is self, null is returned, even when a
            // remote contact was found.
            if (isFoundSelf)
            {
                return remoteParticipant;
            }

            log.Warn("Self conversation participant not found ?!");
            return null;
        }
    }
}
