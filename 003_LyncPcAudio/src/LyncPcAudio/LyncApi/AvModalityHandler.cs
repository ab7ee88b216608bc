/*
 * Tracks the audio/video side of one Lync conversation and reports a snapshot of its audio state
 * to the conversation's StateAggregator. Start subscribes to modality, channel and BToE device
 * events. Each relevant modality or channel event rebuilds a fresh AvModalityPcAudioState from the
 * live modality and pushes it to the aggregator. On the first BToE disconnect the current snapshot
 * is copied and kept. On reconnect, if that snapshot's render device matches the BToE device, the
 * device is made active again and a held call is retrieved. Stop unsubscribes and reports both
 * channels as Idle.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Device;
using LyncPcAudio.LyncApi;

namespace LyncPcAudio.LyncApi
{
    class AvModalityHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ConversationHandler _conversationHandler;
        private readonly AVModality _avModality;
        private readonly StateAggregator _stateAggregator;
        private readonly LyncPcAudioManager _lyncPcAudioManager;
        /// <summary>
        /// Starts as the manager's BToE name and is replaced by each non-empty name in a connect
        /// event; every match against Lync device names is a substring test on this value.
        /// </summary>
        private string _btoeDeviceName;
        private DateTime _lastConnectTime;         
        private DateTime _lastDisconnectTime;     // Time of BToE device disconnect
        /// <summary>
        /// Disconnect flag kept as an int so Interlocked can test and set it: 0 means no disconnect
        /// pending, 1 means a disconnect was seen and its snapshot saved.
        /// </summary>
        private int _isBtoeDeviceDisconnected;

        /// <summary>
        /// Null until the first BToE disconnect; read on reconnect to decide whether the BToE
        /// device was the render device when the device went away.
        /// </summary>
        private AvModalityPcAudioState _disconnectAvModalityPcAudioState;

        public ConversationHandler ConversationHandler
        {
            get { return _conversationHandler; }
        }

        public AVModality AVModality
        {
            get { return _avModality; }
        }

        /// <summary>
        /// Reads the audio manager, device name and aggregator from the conversation handler, so
        /// that handler must already have its LyncClientManager and StateAggregator set before this
        /// runs.
        /// </summary>
        public AvModalityHandler(ConversationHandler conversationHandler, AVModality aVModality)
        {
            _conversationHandler = conversationHandler;
            _avModality = aVModality;
            _lyncPcAudioManager = conversationHandler.LyncClientManager.LyncPcAudioManager;
            _btoeDeviceName = _lyncPcAudioManager.BtoeDeviceName;
            _stateAggregator = conversationHandler.StateAggregator;
        }

        public void Start()
        {
            RegisterAvModalityEvents(true);
        }

        /// <summary>
        /// Unsubscribing before reporting the Idle state keeps a later modality event from
        /// replacing it with a live snapshot.
        /// </summary>
        public void Stop()
        {
            RegisterAvModalityEvents(false);
            UpdateTerminatedState();
        }

        /// <summary>
        /// Runs on whatever thread raises the manager event. A connect with an empty name is only
        /// logged: the flag stays set and no reconnect is attempted.
        /// </summary>
        private void BtoeDeviceStateChanged(object sender, BToEDeviceStateChangedEventArgs e)
        {
            if (e.IsConnected)
            {
                _lastConnectTime = DateTime.Now;

                if (!string.IsNullOrEmpty(e.DeviceName))
                {
                    _btoeDeviceName = e.DeviceName;
                    log.WarnFormat("Got BToE device '{0}' connected event", e.DeviceName);
                    // The reconnect runs while the flag is still 1; clearing it afterwards lets
                    // the next disconnect save a new snapshot.
                    HandleBtoeDeviceReconnect();
                    Interlocked.Exchange(ref _isBtoeDeviceDisconnected, 0);
                }
                else
                {
                    log.Error("Empty BToE device name when connected!!");
                }
            }
            else   // disconnect
            {
                _lastDisconnectTime = DateTime.Now;

                // Atomically flips 0 to 1, so only the first disconnect of a run saves a snapshot.
                // Repeated disconnect events keep that earlier snapshot and do not overwrite it
                // with a state taken after the device left.
                if (Interlocked.CompareExchange(ref _isBtoeDeviceDisconnected, 1, 0) == 0)
                {
                    // Save the state of the LyncPcAudio plugin at time of disconnecting the BToE device
                    var state = GetAvModalityPcAudioState();
                    _disconnectAvModalityPcAudioState = (AvModalityPcAudioState) state.Clone();

                    log.Warn("Got BToE device disconnected event");
                }
                else
                {
                    log.Info("Ignoring redundant BToE device disconnected event");
                }
            }   
        }

        /// <summary>
        /// Restores the BToE device only when the render device at disconnect contained its name.
        /// For example, with name "Desk" and saved render device "Desk Speaker", the check passes.
        /// Every failure is caught and logged, so nothing is thrown back to the event raiser.
        /// </summary>
        private void HandleBtoeDeviceReconnect()
        {
            try
            {
                if (!string.IsNullOrEmpty(_btoeDeviceName) &&
                    _disconnectAvModalityPcAudioState != null &&
                    _disconnectAvModalityPcAudioState.AudioRenderDevice != null &&
                    _disconnectAvModalityPcAudioState.AudioRenderDevice.Contains(_btoeDeviceName))
                {
                    log.InfoFormat("Got BToE reconnect to '{0}' which was device at disconnect", _btoeDeviceName);

                    var lyncDeviceManager = _lyncPcAudioManager.LyncClientManager.LyncClient.DeviceManager;
                    if (lyncDeviceManager.AudioDevices != null)
                    {
                        // Find BToE device
                        var device  = lyncDeviceManager.AudioDevices.FirstOrDefault(x => x.Name.Contains(_btoeDeviceName));                        
                        // Lync may list the device later than the connect event arrives, so the
                        // code polls every 50 ms for up to 10 s, about 200 checks. This blocks the
                        // calling thread for that time.
                        if (device == null)
                        {
                            // BToE device not reconnected yet, waiting max 10 seconds
                            var stopWatch = Stopwatch.StartNew();
                            var timeout = TimeSpan.FromSeconds(10);
                            log.WarnFormat("No audio device containing '{0}' to reconnect found. Waiting maximum {1} ms", 
                                _btoeDeviceName, timeout.TotalMilliseconds);
                            do
                            {
                                Thread.Sleep(50);
                                device = lyncDeviceManager.AudioDevices.FirstOrDefault(x => x.Name.Contains(_btoeDeviceName));
                                if (device != null)
                                {
                                    stopWatch.Stop();

                                    log.InfoFormat("Lync found BToE device after {0} ms", stopWatch.ElapsedMilliseconds);
                                    break;
                                }
                            } while (!(stopWatch.Elapsed > timeout));

                            if (device == null)
                            {
                                stopWatch.Stop();
                                log.WarnFormat("Timeout waiting for BToE device after {0} ms", stopWatch.ElapsedMilliseconds);
                            }
                        }

                        if (device != null)
                        {
                            // ActiveAudioDevice takes an AudioDevice, so a matching device of
                            // another Device type is left alone.
                            var newAudioDevice = device as AudioDevice;
                            if (newAudioDevice != null)
                            {
                                log.InfoFormat("Changing Lync active audio device from '{0}' to '{1}'",
                                    lyncDeviceManager.ActiveAudioDevice.Name, newAudioDevice.Name);
                                lyncDeviceManager.ActiveAudioDevice = newAudioDevice;

                                // Handle when device changes while on hold
                                var avModalityState = _avModality.State;
                                log.InfoFormat("AVModality.State after reconnect is '{0}'", avModalityState);
                                // Switching the device while the call is on hold does not resume
                                // it, so a held call is retrieved here. Any other state is left as
                                // it is.
                                if (avModalityState == ModalityState.OnHold)
                                {
                                    if (_avModality.CanInvoke(ModalityAction.Retrieve))
                                    {
                                        try
                                        {
                                            log.Info("Starting retrieve");
                                            // BeginRetrieve is asynchronous. The callback must
                                            // call EndRetrieve to finish the operation and surface
                                            // its error. Failures at either step are only logged.
                                            _avModality.BeginRetrieve(ar =>
                                            {
                                                try
                                                {
                                                    _avModality.EndRetrieve(ar);
                                                    log.Info("EndRetrieve success");
                                                }
                                                catch (Exception e)
                                                {
                                                    log.Warn("EndRetrieve error", e);
                                                }
                                            }, null);
                                        }
                                        catch (Exception e1)
                                        {
                                            log.Warn("BeginRetrieve error", e1);
                                        }
                                    }
                                    else
                                    {
                                        log.Warn("AVModality cannot invoke retrieve");
                                    }
                                }
                                else
                                {
                                    log.Info("AVModality.State not OnHold so not retrieving");
                                }
                            }
                        }
                        else
                        {
                            log.WarnFormat("BToE device '{0}' not found after timeout. CANNOT reconnect", _btoeDeviceName);
                        }
                    }
                    else
                    {
                        log.Warn("Null AudioDevices at reconnect?!");
                    }
                }
                else
                {
                    log.Warn("Conditions to reconnect BToE device not met");
                }
            }
            catch (Exception e)
            {
                log.Warn("Error handling BToE reconnect", e);
            }
        }

        /// <summary>
        /// Reports the conversation as ended with both channels Idle. Every other field keeps its
        /// default: a null render device, false flags and the default ModalityState.
        /// </summary>
        private void UpdateTerminatedState()
        {
            var avModalityPcAudioState = new AvModalityPcAudioState
            {
                AudioChannelState = ChannelState.Idle,
                VideoChannelState = ChannelState.Idle
            };

            _stateAggregator.UpdateAvModalityPcAudioState(_conversationHandler, avModalityPcAudioState);
        }

        /// <summary>
        /// Adds or removes exactly the same handlers. Both branches must stay in step so that Stop
        /// detaches everything Start attached.
        /// </summary>
        private void RegisterAvModalityEvents(bool on)
        {
            var avModality = _avModality;

            if (on)
            {
                _lyncPcAudioManager.BtoeDeviceStateChanged += BtoeDeviceStateChanged;

                avModality.ModalityStateChanged += AvModalityStateChanged;
                avModality.AVModalityPropertyChanged += AVModalityPropertyChanged;

                avModality.AudioChannel.StateChanged += AudioChannelStateChanged;
                avModality.VideoChannel.StateChanged += VideoChannelStateChanged;

                avModality.AudioChannel.ActionAvailabilityChanged += AudioChannelActionAvailabilityChanged;
            }
            else
            {
                _lyncPcAudioManager.BtoeDeviceStateChanged -= BtoeDeviceStateChanged;

                avModality.ModalityStateChanged -= AvModalityStateChanged;
                avModality.AVModalityPropertyChanged -= AVModalityPropertyChanged;

                avModality.AudioChannel.StateChanged -= AudioChannelStateChanged;
                avModality.VideoChannel.StateChanged -= VideoChannelStateChanged;             

                avModality.AudioChannel.ActionAvailabilityChanged -= AudioChannelActionAvailabilityChanged;
            }
        }

        /// <summary>
        /// A non-zero StatusCode is logged as an 8-digit hex warning. In both cases the state is
        /// refreshed.
        /// </summary>
        private void AvModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            if (e.StatusCode != 0)
            {
                log.WarnFormat("AvModalityStateChanged '{0}' --> '{1}' (StatusCode error: 0x{2:x8})", e.OldState, e.NewState, e.StatusCode);
            }
            else
            {
                log.DebugFormat("AvModalityStateChanged '{0}' --> '{1}'", e.OldState, e.NewState);
            }

            UpdateAvModalityPcAudioState();
        }

        /// <summary>
        /// Logging only: names the channel type and reports the stream direction and activity.
        /// </summary>
        private void AvStreamStateChanged(object sender, StreamStateChangedEventArgs e)
        {
            var reason = e.Channel is AudioChannel ? "Audio Channel" :
                    (e.Channel is VideoChannel ? "Video channel" : "Unknown channel!!" );

            log.DebugFormat("AvStreamStateChanged: {0}: direction: '{1}', IsActive: '{2}'", 
                reason, e.Direction, e.IsActive);
        }

        private void AvModalityActionAvailabilityChanged(object sender, ModalityActionAvailabilityChangedEventArgs e)
        {
            log.WarnFormat("AvModalityActionAvailabilityChanged '{0}', available: {1}", e.Action, e.IsAvailable);
        }

        /// <summary>
        /// Only render-device and capture-mute changes refresh the state. Every other property
        /// change is ignored.
        /// </summary>
        private void AVModalityPropertyChanged(object sender, ModalityPropertyChangedEventArgs e)
        {
            switch (e.Property)
            {
                case ModalityProperty.AudioRenderDevice:  
                    var deviceName = (string) e.Value;
                    if (!string.IsNullOrEmpty(_btoeDeviceName) &&
                        !string.IsNullOrEmpty(deviceName))
                    {
                        bool foundRenderDevice = deviceName.Contains(_btoeDeviceName);
                    }

                    log.DebugFormat("Modality property '{0}': '{1}'", e.Property, e.Value);
                    UpdateAvModalityPcAudioState();
                    break;

                case ModalityProperty.AudioCaptureMute:
                    log.DebugFormat("Modality property '{0}': '{1}'", e.Property, e.Value);
                    UpdateAvModalityPcAudioState();
                    break;
            }
        }

        private void AvModalityIsContributingChanged(object sender, IsContributingChangedEventArgs e)
        {
            log.WarnFormat("AvModalityIsContributingChanged contributing: '{0}'", e.IsContributing);
        }

        /// <summary>
        /// Any audio channel transition refreshes the snapshot, since AudioChannelState is one of
        /// its fields.
        /// </summary>
        private void AudioChannelStateChanged(object sender, ChannelStateChangedEventArgs e)
        {
            log.DebugFormat("Audio Channel '{0}' --> '{1}'",
                e.OldState, e.NewState);

            UpdateAvModalityPcAudioState();
        }

        private void VideoChannelStateChanged(object sender, ChannelStateChangedEventArgs e)
        {
            log.DebugFormat("Video Channel '{0}' --> '{1}'", e.OldState, e.NewState);
            UpdateAvModalityPcAudioState();
        }

        /// <summary>
        /// Only SendKeyInformation matters, because CanSendDtmf is read from that action; other
        /// availability changes are ignored.
        /// </summary>
        private void AudioChannelActionAvailabilityChanged(object sender, ChannelActionAvailabilityEventArgs e)
        {
            switch (e.Action)
            {                
                case ChannelAction.SendKeyInformation:
                    log.DebugFormat("Action '{0}' is now {1} available", e.Action, 
                        e.IsAvailable ? string.Empty : "NOT");
                    UpdateAvModalityPcAudioState();
                    break;
            }
        }

        private void VideoChannelActionAvailabilityChanged(object sender, ChannelActionAvailabilityEventArgs e)
        {
            log.WarnFormat("Video Channel Action '{0}' Availability '{1}", e.Action, e.IsAvailable);
        }

        /// <summary>
        /// Builds a new snapshot from the live modality on each call and applies two corrections
        /// before returning it.
        /// </summary>
        private AvModalityPcAudioState GetAvModalityPcAudioState()
        {
            var epa = new AvModalityPcAudioState();

            epa.AudioChannelState = _avModality.AudioChannel.State;
            epa.VideoChannelState = _avModality.VideoChannel.State;

            epa.AvModalityState = _avModality.State;

            // A connected call whose audio channel reports SendOnly is reported as SendReceive.
            // Any other combination is passed through unchanged.
            if (epa.AvModalityState == ModalityState.Connected &&
                epa.AudioChannelState == ChannelState.SendOnly)
            {
                epa.AudioChannelState = ChannelState.SendReceive;
                log.WarnFormat("Lync client bug workaround. Reporting AudioChannelState as 'SendReceive'. " +
                        "Current state: AudioChannelState: '{0}', VideoChannelState: '{1}', ModalityState: '{2}'",
                        _avModality.AudioChannel.State, _avModality.VideoChannel.State, _avModality.State);
            }

            const ModalityProperty audioRenderDevice = ModalityProperty.AudioRenderDevice;
            object value;  
            // Properties are read only if present. A missing render device stays null and a
            // missing mute value stays false.
            if (_avModality.Properties.TryGetValue(audioRenderDevice, out value))
            {
                epa.AudioRenderDevice = (string) value;
            }

            const ModalityProperty audioCaptureMute = ModalityProperty.AudioCaptureMute;
            if (_avModality.Properties.TryGetValue(audioCaptureMute, out value))
            {
                epa.AudioCaptureMute = (bool) value;
            }

            epa.CanSetAudioCaptureMute = _avModality.CanSetProperty(ModalityProperty.AudioCaptureMute);

            // Interesting !! For some reason CanSetAudioCaptureMute returns TRUE when disconnected
            if (epa.AvModalityState == ModalityState.Disconnected && epa.CanSetAudioCaptureMute)
            {
                epa.CanSetAudioCaptureMute = false;
                log.Warn("Forced CanSetAudioCaptureMute to false because ModalityState isDisconnected");
            }
                     
            // Mirrors whether DTMF keys can be sent right now on the audio channel.
            epa.CanSendDtmf = _avModality.AudioChannel.CanInvoke(ChannelAction.SendKeyInformation);
   
            return epa;
        }

        /// <summary>
        /// Each event pushes a full new snapshot, not a delta, so the aggregator always receives a
        /// complete state.
        /// </summary>
        private void UpdateAvModalityPcAudioState()
        {
            var currentAvModalityPcAudioState = GetAvModalityPcAudioState();
            _stateAggregator.UpdateAvModalityPcAudioState(_conversationHandler, currentAvModalityPcAudioState);
        }
    }

    // This class must be a class, cannot be a struct, due to AVModalityPcAudioState.Equals() mentioned
    // at http://msdn.microsoft.com/en-us/library/ms173147.aspx
    public class AvModalityPcAudioState : ICloneable
    {
        public string AudioRenderDevice { get; set; }

        public ChannelState AudioChannelState { get; set; }
        public ChannelState VideoChannelState { get; set; }
        public bool AudioCaptureMute { get; set; }
        public bool CanSetAudioCaptureMute { get; set; }

        public ModalityState AvModalityState { get; set; }

        public bool CanSendDtmf { get; set; }

        /// <summary>
        /// MemberwiseClone gives a shallow copy. Every field is a value type or an immutable
        /// string, so the copy does not change when the source does.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Only an object of exactly the same runtime type can be equal. The static string.Equals
        /// compares the render device names ordinally and treats two nulls as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (AvModalityPcAudioState)obj;
            return string.Equals(AudioRenderDevice, other.AudioRenderDevice) &&
                   AudioChannelState == other.AudioChannelState &&
                   VideoChannelState == other.VideoChannelState &&
                   AudioCaptureMute == other.AudioCaptureMute &&
                   CanSetAudioCaptureMute == other.CanSetAudioCaptureMute &&
                   AvModalityState == other.AvModalityState &&
                   CanSendDtmf == other.CanSendDtmf;
        }

        public override int GetHashCode()
        {
            // XORs the hashes of the same fields Equals compares, so equal snapshots always hash
            // alike; a null render device contributes 0.
            return (AudioRenderDevice != null ? AudioRenderDevice.GetHashCode() : 0) ^ (AudioChannelState.GetHashCode() ^ 
                VideoChannelState.GetHashCode() ^ AudioCaptureMute.GetHashCode() ^ 
                CanSetAudioCaptureMute.GetHashCode() ^ AvModalityState.GetHashCode() ^ CanSendDtmf.GetHashCode());
        }

        /// <summary>
        /// Two nulls are equal; null against non-null is not. Otherwise the test defers to Equals,
        /// which returns false when b is null.
        /// </summary>
        public static bool operator ==(AvModalityPcAudioState a, AvModalityPcAudioState b)
        {
            if (System.Object.ReferenceEquals(a, null))
            {
                return System.Object.ReferenceEquals(b, null);
            }          
            return a.Equals(b);
        }

        public static bool operator !=(AvModalityPcAudioState a, AvModalityPcAudioState b)
        {
            return !(a == b);
        }
    }
}
