/*
 * Exposes the service's WCF operations to the tray as one shared instance that several threads may
 * call at once. Tray callback channels are kept in a locked list. Every state change goes through
 * SendState, which stores the latest StateDC and pushes it to a copy of that list, dropping any
 * channel whose call throws. Pairing changes arrive from PhoneDriverDispatcher through
 * IsReadyChanged and are mapped to a ServiceState. Enable, Disable and the two Connect operations
 * save settings and drive the phone handler, while PC-audio bytes go out through PublishEvent and
 * come back to subscribers through PostPcAudioControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using log4net;
using QualeRel.BToE.Service.Dispatcher;
using QualeRel.BToE.Service.Phone;
using QualeRel.BToE.Service.Properties;
using QualeRel.BToE.Service.Util;

namespace QualeRel.BToE.Service
{
    /// <summary>
    /// The WCF face of the service: keeps the tray's callback channels, turns pairing changes into
    /// the ServiceState the tray shows, and relays PC-audio messages both ways.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class BToEService : BaseHandler, IBToEService
    {
        private static ILog _log = LogUtil.GetLogger("service");
        private readonly List<IBToEServiceCallback> _subscribers = new List<IBToEServiceCallback>();
        private readonly object _subscribersLock = new object();
        /// <summary>
        /// Whether the user asked for the link. It decides between Idle and Disabled when the phone
        /// reports Disabled, and an invalid pair code clears it.
        /// </summary>
        private volatile bool _enabled;
        /// <summary>
        /// The last state sent, replayed to each new subscriber; volatile so every calling thread
        /// reads the latest reference.
        /// </summary>
        private volatile StateDC _state = new StateDC { State = ServiceState.Disabled };

        public BToEService()
        {
            Dispatcher = new PhoneDriverDispatcher(this);
            Dispatcher.IsReadyChanged += Dispatcher_IsReadyChanged;
        }

        public PhoneDriverDispatcher Dispatcher { get; private set; }

        private PhoneHandler Phone
        {
            get { return Dispatcher.Phone; }
        }

        public void Subscribe()
        {
            // This is the channel of the tray session making this call, so it can only be taken
            // inside a WCF operation.
            var callback = OperationContext.Current.GetCallbackChannel<IBToEServiceCallback>();
            lock (_subscribersLock)
            {
                // A channel already in the list is not added a second time.
                if (!_subscribers.Contains(callback))
                {
                    _subscribers.Add(callback);
                }
            }
            _log.Info("Subscribe");
            // The current state goes to the new subscriber outside the lock, so a slow tray does
            // not hold up other callers.
            Notify(callback, s => s.SetState(_state));
        }

        public void UnSubscribe()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IBToEServiceCallback>();
            lock (_subscribersLock)
            {
                _subscribers.Remove(callback);
            }
            _log.Info("UnSubscribe");
        }

        public void ConnectToNewPhone(string pairCode)
        {
            _log.Info("ConnectToNewPhone " + pairCode);
            // The code is saved first because Enable reads it back from settings; Enable runs even
            // if the link was off.
            Settings.Default.PairCode = pairCode;
            Settings.Default.Save();
            Enable();
        }

        public void ConnectToNewPort(int port)
        {
            _log.Info("ConnectToNewPort " + port);
            Settings.Default.TcpPort = port;
            Settings.Default.Save();
            // A new port restarts the link only while it is enabled; otherwise it is just stored
            // for the next Enable.
            if (_enabled)
            {
                Enable();
            }
        }

        /// <summary>
        /// IsLyncSignedIn is a two-way callback, so it is made here, inside an operation the tray
        /// called (see IBToEServiceCallback).
        /// </summary>
        public void Enable()
        {
            _enabled = true;
            var pairCode = Settings.Default.PairCode;
            // An empty stored pair code is passed to Phone.Enable as null.
            Phone.Enable(string.IsNullOrEmpty(pairCode) ? null : pairCode, Settings.Default.TcpPort, true);
            foreach (var subscriber in Subscribers())
            {
                // A subscriber whose IsLyncSignedIn call throws is dropped by Notify like any
                // other failing subscriber.
                Notify(subscriber, s => _log.Info("IsLyncSignedIn: " + s.IsLyncSignedIn()));
            }
            // Enable makes no new state itself, so the last stored one is re-sent.
            SendState(_state);
        }

        public void Disable()
        {
            _log.Info("Disable");
            _enabled = false;
            Phone.Disable();
            // Disabled is sent at once, and because _enabled is already false, a later Disabled
            // pairing event also maps to Disabled rather than Idle.
            SendState(new StateDC { State = ServiceState.Disabled });
        }

        public string GetPairCode()
        {
            return Settings.Default.PairCode;
        }

        public int GetTcpPort()
        {
            return Settings.Default.TcpPort;
        }

        public string GetDeviceName()
        {
            var info = Phone.DeviceInfo;
            // Empty while the phone is unpaired or has no device info.
            return Phone.IsPaired && info != null ? info.GetDeviceNameString() : string.Empty;
        }

        public VersionInfo GetVersion()
        {
            return new VersionInfo { Build = Assembly.GetExecutingAssembly().GetName().Version.ToString() };
        }

        public void PcAudioControlSendMessage(byte[] data)
        {
            // When PublishEvent returns false the data is dropped and only logged; the tray is not
            // told.
            if (!PublishEvent(DispatcherEventTypes.SendPcAudioControl, data))
            {
                _log.Error("PcAudioControlSendMessage refused: the phone is not paired");
            }
        }

        [DispatcherSubscribe(DispatcherEventTypes.PostPcAudioControl)]
        public void PostPcAudioControl(byte[] data)
        {
            // Every subscriber receives the same byte array.
            foreach (var subscriber in Subscribers())
            {
                Notify(subscriber, s => s.PcAudioControlMessageRecived(data));
            }
        }

        private void Dispatcher_IsReadyChanged(object sender, PairingChangeEventArgs e)
        {
            _log.Info("IsReadyChanged: " + e);
            var state = new StateDC();
            switch (e.PairingState)
            {
                case PairingStates.Paired:
                    state.State = ServiceState.Enabled;
                    state.Ip = e.PairingInfo.PhoneIp;
                    state.DeviceName = e.PairingInfo.DeviceInfo != null ? e.PairingInfo.DeviceInfo.GetDeviceNameString() : string.Empty;
                    // Auto mode is reported only when pairing was not manual and a pair code is
                    // saved, e.g. ManualPairing false with code "1234" gives true.
                    state.ForcedAutoMode = !e.PairingInfo.ManualPairing && !string.IsNullOrEmpty(Settings.Default.PairCode);
                    break;
                case PairingStates.Pairing:
                    // Pairing while the network is Reconnecting shows Connected; any other pairing
                    // attempt shows Searching.
                    state.State = e.NetworkState == NetworkStates.Reconnecting ? ServiceState.Connected : ServiceState.Searching;
                    break;
                case PairingStates.Failed:
                    state.State = ServiceState.Connected;
                    break;
                case PairingStates.Disabled:
                    // The phone is off: Idle if the user still wants the link, else Disabled.
                    state.State = _enabled ? ServiceState.Idle : ServiceState.Disabled;
                    break;
                case PairingStates.InvalidPairCode:
                    // An invalid code switches the link off as a Disable would, so later Disabled
                    // events report Disabled, not Idle.
                    _enabled = false;
                    state.State = ServiceState.Disabled;
                    break;
            }
            SendState(state);
        }

        private void SendState(StateDC state)
        {
            // Stored before sending so that a tray subscribing meanwhile replays this state.
            _state = state;
            _log.Info("SendState " + state.State);
            foreach (var subscriber in Subscribers())
            {
                Notify(subscriber, s => s.SetState(state));
            }
        }

        private List<IBToEServiceCallback> Subscribers()
        {
            lock (_subscribersLock)
            {
                // Callers loop over a copy, so Notify can remove a failing subscriber and
                // Subscribe can add one without breaking the loop.
                return _subscribers.ToList();
            }
        }

        /// <summary>
        /// A subscriber whose call throws is dropped.
        /// </summary>
        private void Notify(IBToEServiceCallback subscriber, Action<IBToEServiceCallback> call)
        {
            try
            {
                call(subscriber);
            }
            catch (Exception ex)
            {
                _log.Warn("Subscriber failed, dropping it", ex);
                lock (_subscribersLock)
                {
                    // Removes by equality; a subscriber that is already gone leaves the list
                    // unchanged.
                    _subscribers.Remove(subscriber);
                }
            }
        }
    }
}
