/*
 * Tracks the running Lync client and the Windows session lock state, and sends messages to the
 * IPP. Start subscribes to a LyncRegistryMonitor whose LyncClientRunning event triggers
 * TryGetLyncClient, starts that monitor, hooks SystemEvents.SessionSwitch, and makes one immediate
 * attempt to get the client. A newly obtained client is stored, its StateChanged and
 * ClientDisconnected events are hooked, and LyncClientAvailable is raised; a disconnect clears it
 * and raises InvalidClient. Lock and unlock switches update a cached flag and send a
 * ClientStatusSessionLock message through SendMessageToIppAsync, which serializes it, encodes it
 * as UTF-8 and hands the bytes to the settings' send method.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using LyncPcAudio.Messages;
using LyncPcAudio.Util;
using Microsoft.Lync.Model;
using System.Text;

namespace LyncPcAudio.LyncApi
{
    /// <summary>
    /// LyncClientMonitorEventArgs
    /// </summary>
    public class LyncClientMonitorEventArgs : EventArgs
    {
        private readonly LyncClient _client;

        public LyncClient Client
        {
            get { return _client; }
        }

        public LyncClientMonitorEventArgs(LyncClient client)
        {
            // Both LyncClientAvailable and InvalidClient carry the client instance, so a null
            // client is rejected here.
            if (client == null) throw new ArgumentNullException("client");
            _client = client;
        }
    }

    /// <summary>
    /// Monitors creation of Lync client.
    /// </summary>
    public class LyncClientMonitor
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly LyncRegistryMonitor _lyncRegistryMonitor;
        private readonly LyncPcAudioManager _lyncPcAudioManager;
        /// <summary>
        /// Starts false and changes only on SessionLock and SessionUnlock switches; it is read when
        /// the IPP asks for the current state.
        /// </summary>
        private bool _isSessionLocked;

        public LyncPcAudioManager LyncPcAudioManager
        {
            get { return _lyncPcAudioManager; }
        }

        public event EventHandler<LyncClientMonitorEventArgs> LyncClientAvailable;

        public event EventHandler<LyncClientMonitorEventArgs> InvalidClient;

        public LyncClientMonitor(LyncPcAudioManager lyncPcAudioManager)
        {
            _lyncPcAudioManager = lyncPcAudioManager;
            _lyncRegistryMonitor = new LyncRegistryMonitor(this);
            _isSessionLocked = false;
        }

        public bool IsSessionLocked { get { return _isSessionLocked; }  }
        /// <summary>
        /// The client last announced through LyncClientAvailable. TryGetLyncClient sets it under
        /// _syncRoot, and a disconnect clears it.
        /// </summary>
        private LyncClient _currentClient;
        private object _syncRoot = new object();

        public void Start()
        {
            try
            {
                // The handler is registered before the registry monitor starts, so any
                // LyncClientRunning raised once monitoring begins is handled.
                RegisterLyncRegistryMonitorEvents(true);
                _lyncRegistryMonitor.Start();
                Microsoft.Win32.SystemEvents.SessionSwitch +=
                    SystemEventsSessionSwitch;
            }
            catch (Exception ex)
            {
                log.Warn("Error starting LyncRegistryMonitor", ex);
                throw;
            }
            // Called outside the try, so its errors are not logged as registry-monitor start
            // failures. It handles LyncClientException itself and rethrows any other exception to
            // Start's caller.
            TryGetLyncClient();
        }

        public void Stop()
        {
            Microsoft.Win32.SystemEvents.SessionSwitch -=
                SystemEventsSessionSwitch;
            RegisterLyncRegistryMonitorEvents(false);
            _lyncRegistryMonitor.Stop();
            // Copied to a local before the null check because ClientDisconnected can set the field
            // to null.
            var client = _currentClient;
            if (client != null)
            {
                RegisterClientEvents(client, false);
            }
        }

        private void TryGetLyncClient()
        {
            try
            {
                var client = LyncClient.GetClient(false);
                // Check for validity
                var clientState = client.State;
                if (clientState == ClientState.Invalid)
                {
                    // Retries up to 100 times, sleeping 100 ms and fetching the client again each
                    // time, so this can block for about 10 seconds. If the state is still Invalid,
                    // an ApplicationException is thrown; it is not a LyncClientException, so the
                    // outer handler logs it as an error and rethrows it.
                    for (int i = 0; i < 100; i++)
                    {
                        log.WarnFormat("Client state is Invalid. Sleeping 100ms and retrying ({0})", i);

                        System.Threading.Thread.Sleep(100);
                        client = LyncClient.GetClient(false);
                        clientState = client.State;
                        if (clientState != ClientState.Invalid) break;
                    }
                    if (clientState == ClientState.Invalid) throw new ApplicationException("Client state is invalid after many retries");
                }

                log.InfoFormat("Successfully got LyncClient with state '{0}'", clientState);

                lock (_syncRoot)
                {
                    // Check if same client as we already know
                    if (client == _currentClient) 
                    {
                        log.Warn("Got same client reference. Ignoring");
                        return;
                    }
                    
                    // Setup new client
                    RegisterClientEvents(client, true);
                    _currentClient = client;
                    // Raise LyncClientAvailable event
                    RaiseLyncMonitorEvent(LyncClientAvailable, client);
                }
            }
            catch (LyncClientException ex)
            {
                // A LyncClientException is only logged, and _currentClient keeps its previous
                // value; a later LyncClientRunning event triggers another attempt.
                log.Warn("Error getting Lync client", ex);
            }
            catch (Exception ex)
            {
                log.Error("Unexpected exception getting Lync client", ex);
                throw;
            }
        }

        private void RaiseLyncMonitorEvent(EventHandler<LyncClientMonitorEventArgs> handler,
            LyncClient client)
        {
            if (handler != null)
            {
                handler(this, new LyncClientMonitorEventArgs(client));
            }
        }

        private void DeInitializeAndRaiseEvent(LyncClient client)
        {
            // Clears the stored client, unhooks that client's events, and only then raises
            // InvalidClient with the disconnected instance.
            _currentClient = null;
            RegisterClientEvents(client, false);
            RaiseLyncMonitorEvent(InvalidClient, client);
        }

        private void RegisterClientEvents(LyncClient client, bool on)
        {
            if (on)
            {
                client.StateChanged += ClientStateChanged;
                client.ClientDisconnected += ClientDisconnected;
            }
            else
            {
                client.StateChanged -= ClientStateChanged;
                client.ClientDisconnected -= ClientDisconnected;
            }
        }

        private void ClientDisconnected(object sender, EventArgs e)
        {
            var client = (LyncClient)sender;
            log.Warn("ClientDisconnected");
            DeInitializeAndRaiseEvent(client);
        }

        private void ClientStateChanged(object sender, ClientStateChangedEventArgs e)
        {
            // A nonzero status code is logged in hex, and the old and new states are then not
            // logged.
            if (e.StatusCode != 0)
            {
                log.ErrorFormat("ClientStateChanged StatusCode error: 0x{0:x8}", e.StatusCode);
                return;
            }

            log.WarnFormat("ClientStateChanged: '{0}' --> '{1}' (code: {2})",
                e.OldState, e.NewState, e.StatusCode);
        }

        private void RegisterLyncRegistryMonitorEvents(bool on)
        {
            if (on)
            {
                _lyncRegistryMonitor.LyncClientRunning += LyncRegistryMonitorClientRunning;
            }
            else
            {
                _lyncRegistryMonitor.LyncClientRunning -= LyncRegistryMonitorClientRunning;
            }
        }

        private void LyncRegistryMonitorClientRunning(object sender, EventArgs e)
        {
            log.Info("Got LyncRegistryMonitorClientRunning event. Trying to get client");
            TryGetLyncClient();
        }

        /// <summary>
        /// The message is serialized and validated before sending, so those failures throw
        /// synchronously instead of faulting the returned task. The task completes with true, or
        /// faults with the send task's AggregateException.
        /// </summary>
        public Task SendMessageToIppAsync(PcAudioMessage pcAudioMessage)
        {
            var tcs = new TaskCompletionSource<bool>();

            var msgStr = MessageSerializer.SerializeMessage(pcAudioMessage);
            if (string.IsNullOrEmpty(msgStr)) throw new ArgumentNullException("msgStr");

            if (pcAudioMessage.MessageType == MessageType.Invalid)
                throw new ArgumentException("Invalid MessageType");

            var msgBytes = System.Text.Encoding.UTF8.GetBytes(msgStr);
            log.InfoFormat("Sending message to IPP:\r\n'{0}'", msgStr);
            _lyncPcAudioManager.Settings.PcAudioSendMessageAsync(msgBytes).ContinueWith(t =>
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
            return tcs.Task;
        }
        private void SystemEventsSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    // The flag is updated before sending, so SendCurrentSessionLockStateToIpp
                    // reports the new state even if this send fails. Other switch reasons are only
                    // logged.
                    _isSessionLocked = true;
                    SendSessionLockMessageToIpp(true);

                    break;

                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    _isSessionLocked = false;
                    SendSessionLockMessageToIpp(false);

                    break;

                default:
                    log.WarnFormat("Other session switch event '{0}'", e.Reason);
                    break;
            }
        }

        public void SendCurrentSessionLockStateToIpp()
        {
            SendSessionLockMessageToIpp(_isSessionLocked);
        }

        /// <summary>
        /// Fire-and-forget: synchronous errors from SendMessageToIppAsync are caught and logged,
        /// and asynchronous ones are logged by the continuation. Nothing propagates to the
        /// SessionSwitch handler or to Ipp2Lync.
        /// </summary>
        private void SendSessionLockMessageToIpp(bool isLocked)
        {
            // Prepare message
            var msg = new PcAudioMessage()
            {
                MessageType = MessageType.ClientStatusSessionLock,
                SessionLock = new SessionLock()
                {
                    IsLocked = isLocked
                }
            };

            try
            {
                log.InfoFormat("Sending session lock message with IsLocked: {0}", isLocked);
                SendMessageToIppAsync(msg).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.Warn("Error sending message to IPP", t.Exception);
                    }
                });
            }
            catch (Exception ex)
            {
                log.Warn("Error start sending message to IPP", ex);
            }
        }
    }
}
