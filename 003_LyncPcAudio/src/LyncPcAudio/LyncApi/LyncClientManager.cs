/*
 * Keeps one ConversationHandler per Lync conversation for a single LyncClient. Start subscribes to
 * the client's ConversationAdded and ConversationRemoved events, which create and start a handler
 * or remove and stop it. Stop unsubscribes but does not stop handlers still in the dictionary. The
 * dictionary is exposed so Ipp2Lync can choose the active handler. After each add or remove, its
 * count is compared with the client's own conversation list, and only the logging depends on that
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using log4net;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace LyncPcAudio.LyncApi
{
    /// <summary>
    /// Manages Lync client
    /// </summary>
    public class LyncClientManager
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly LyncClient _client;
        private readonly LyncPcAudioManager _lyncPcAudioManager;
        /// <summary>
        /// Keyed by the Lync Conversation object. As a ConcurrentDictionary, its adds and removes
        /// from conversation events can happen while Ipp2Lync enumerates it, without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<Conversation, ConversationHandler> _convHandlerDict;

        public LyncPcAudioManager LyncPcAudioManager
        {
            get { return _lyncPcAudioManager; }
        }

        public LyncClient LyncClient
        {
            get { return _client; }
        }

        public ConcurrentDictionary<Conversation, ConversationHandler> ConversationHandlerDict
        {
            get { return _convHandlerDict; }
        }

        public LyncClientManager(LyncPcAudioManager lyncPcAudioManager, LyncClient client)
        {
            _lyncPcAudioManager = lyncPcAudioManager;
            _client = client;
            _convHandlerDict = new ConcurrentDictionary<Conversation, ConversationHandler>();
        }

        public void Start()
        {
            log.Info("LyncClientManager start");
            RegisterConvEvents(true);
        }

        public void Stop()
        {
            log.Info("LyncClientManager stop");
            RegisterConvEvents(false);
        }

        /// <summary>
        /// Returns the name of the client's ClientState enum value. An exception from the Lync API
        /// is logged and rethrown.
        /// </summary>
        public string GetLyncClientState()
        {
            try
            {
                var st = _client.State;
                return st.ToString();
            }
            catch (Exception ex)
            {
                log.Warn("Error getting Lync client state", ex);
                throw;
            }
        }

        /// <summary>
        /// Shared by Start and Stop so that subscribing and unsubscribing always use the same two
        /// handler methods.
        /// </summary>
        private void RegisterConvEvents(bool on)
        {
            if (on)
            {
                _client.ConversationManager.ConversationAdded += ConversationAdded;
                _client.ConversationManager.ConversationRemoved += ConversationRemoved;
            }
            else
            {
                _client.ConversationManager.ConversationAdded -= ConversationAdded;
                _client.ConversationManager.ConversationRemoved -= ConversationRemoved;
            }
        }

        private void ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            // Add ConversationHandler for new Conversation, and running associated state machine
            var convHandler = new ConversationHandler(this, e.Conversation);

            // The handler is built before TryAdd. If the conversation is already a key, TryAdd
            // fails and the new handler is discarded without being started.
            if (_convHandlerDict.TryAdd(e.Conversation, convHandler))
            {
                // The consistency check only decides whether the count is logged; the handler is
                // started even when the counts differ.
                if (VerifyConsistency())
                {
                    log.InfoFormat("ConversationAdded. Total: {0}", _convHandlerDict.Count);
                }

                convHandler.Start();
            }
            else
            {
                log.Warn("Failed to add new ConversationHandler");
            }
        }

        private void ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            // Get, remove and stop ConversationHandler associated with conversation
            ConversationHandler convHandler;
            // TryRemove hands back the stored handler. It is stopped after removal, so it can no
            // longer be picked as the active conversation.
            if (_convHandlerDict.TryRemove(e.Conversation, out convHandler))
            {
                if (VerifyConsistency())
                {
                    log.InfoFormat("ConversationRemoved. Total: {0}", _convHandlerDict.Count);
                }

                // Stop runs only for a handler actually found in the dictionary; an unknown
                // conversation just logs a warning.
                convHandler.Stop();
            }
            else
            {
                log.Warn("ConversationRemoved: Cannot find conversation");
            }
        }

        /// <summary>
        /// Veryfy that dict is consistent with LyncClient's ConversationManager
        /// </summary>
        /// <returns></returns>
        private bool VerifyConsistency()
        {
            // Verify that _convHandlerDict and _client.ConversationManager.Conversations are consistent
            if (_client.ConversationManager.Conversations.Count != _convHandlerDict.Count)
            {
                // Only counts are compared, not identities. For example, 2 conversations in
                // ConversationManager against 1 entry here logs this warning and returns false,
                // while equal counts return true even if the entries differ.
                log.WarnFormat("Inconsistent number of conversations. ConversationManager: {0}, ConversationHandler dict: {1}",
                    _client.ConversationManager.Conversations.Count, _convHandlerDict.Count);
                return false;
            }
            return true;
        }
    }
}
