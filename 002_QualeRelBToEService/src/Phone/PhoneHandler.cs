/*
 * Bridges the TCP link to the phone and the in-process dispatcher. Bytes from TcpWrapper are split
 * into 12-byte ACIPP headers plus payloads and handed to the BaseAction registered in a private
 * Unity container under the header type's name. Control payloads from the dispatcher are either
 * answered by an emulator or sent to the phone. Connection changes feed SetPairedMode, which
 * raises IsPairedChanged and gives a dropped paired link a grace period before reporting it
 * unpaired. Two background tasks, gated by HBInterruptEvent, publish a periodic heartbeat
 * interrupt and, less often, the collected GRUU chunks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QualeRel.BToE.Service.Dispatcher;
using QualeRel.BToE.Service.Phone.Actions;
using QualeRel.BToE.Service.Phone.Emulators;
using QualeRel.BToE.Service.Properties;
using QualeRel.BToE.Service.Util;
using log4net;
using Unity;

namespace QualeRel.BToE.Service.Phone
{
    public class PhoneHandler : BaseHandler, IDisposable
    {
        /// <summary>
        /// Only triggers a warning; larger packets are still processed.
        /// </summary>
        private const int _LARGE_PACKET_THRESHOLD = 200;

        //Headers mimic HID sent over USB, the first 8 bytes are the size of the payload
        public const int _USB_HEADER_SIZE = 8;
        public const int _BTOE_MESSAGE_SIZE = 33;
        public const int _BTOE_WITH_HEADER_SIZE = _BTOE_MESSAGE_SIZE + _USB_HEADER_SIZE;

        private List<IEmulator> _emulators;
        private ITcpWraper _tcp;
        private BlockingCollection<bool> _statesQueue = new BlockingCollection<bool>();
        /// <summary>
        /// Sent as ASCII in the STARTUP frame each time the link connects; empty after Disable, or
        /// after Enable with a null code.
        /// </summary>
        private string _pairCode = string.Empty;
        private object _pairedModeLock = new object();
        /// <summary>
        /// True from the start of a reconnect grace period until the next SetPairedMode call, so a
        /// late delay task can see that the delay was already ended.
        /// </summary>
        private bool _inDelay;
        /// <summary>
        /// Set when an unpaired report arrives while the network is connected; cleared by every
        /// SetPairedMode call that reaches the common tail.
        /// </summary>
        private bool _invalidPairCode;
        private const int _REPORT_PER_X_MINUTES = 1;
        private static ILog _log = LogUtil.GetLogger("phoneLog");
        private IUnityContainer _container = null;
        /// <summary>
        /// Volatile because the heartbeat sender task reads it while frame handlers write it.
        /// </summary>
        private volatile bool _isGRUUReady = false;

        /// <summary>
        /// Manual-reset gate for both heartbeat tasks: StartHB sets it, and StopHB and
        /// StopEmulatorsAndHB reset it. DisconnectAfterDelay reads it to decide whether to resume
        /// heartbeats.
        /// </summary>
        private ManualResetEvent HBInterruptEvent;
        private HBMessage _HBInterruptMessage;

        public PhoneHandler()
            : base()
        {
            try
            {
                ControlDisconnected = new ManualResetEvent(false);
                ReceivedNewSession = new ManualResetEvent(false);
                NetworkReconnect = new ManualResetEvent(false);
                GruuPackets = new List<byte[]>();
                _HBInterruptMessage = new HBMessage(BToEMessage.BToEMessageReportType.INPUT_REPORT);
                HBInterruptEvent = new ManualResetEvent(false);
                // The heartbeat tasks start now but block on HBInterruptEvent, which is still
                // unset.
                HBWorkers();
                _tcp = new TcpWrapper();
                _tcp.DataReceived += _tcp_DataReceived;
                _tcp.ConnectionChanged += _tcp_ConnectionChange;
                _container = new UnityContainer();

                // Registering this instance first lets each Resolve below inject it into the
                // [Dependency] Phone property of actions and emulators.
                _container.RegisterInstance(this);
                // Each key is the ACIPPHeaderType name, the same string _tcp_DataReceived builds
                // from a received header. One resolved instance serves every frame of that type.
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_CONTROL.ToString(), _container.Resolve<ControlAction>());
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_INTERRUPT.ToString(), _container.Resolve<InterruptAction>());
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_KEEPALIVE.ToString(), _container.Resolve<KeepaliveAction>());
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_STARTUP.ToString(), _container.Resolve<StartupAction>());
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_PAIR_STR.ToString(), _container.Resolve<PairCodeAction>());
                _container.RegisterInstance(typeof(BaseAction), ACIPPHeaderType.TYPE_PC_AUDIO_CONTROL.ToString(), _container.Resolve<PcAudioAction>());

                // Order matters: SendControl picks the first emulator whose CanExecute accepts, so
                // HBEmulator is tried before HIDEmulator.
                _emulators = new List<IEmulator>();
                _emulators.Add(_container.Resolve<HBEmulator>());
                _emulators.Add(_container.Resolve<HIDEmulator>());
            }
            catch (Exception ex)
            {
                _log.Fatal(ex);
                throw;
            }
        }

        public event EventHandler<PairingChangeEventArgs> IsPairedChanged;
        public bool IsPaired { get; private set; }
        public DeviceInfo DeviceInfo { get; set; }
        public ManualResetEvent ControlDisconnected { get; private set; }
        private ManualResetEvent ReceivedNewSession { get; set; }
        private ManualResetEvent NetworkReconnect { get; set; }

        /// <summary>
        /// Setting true first calls RefreshGruu, so the heartbeat sender sends the GRUU on its next
        /// tick instead of waiting out GruuIntervalSec.
        /// </summary>
        public bool IsGRUUReady 
        {
            get { return _isGRUUReady; }
            set 
            {
                if (value)
                {
                    //There was a state change (reconnecting -> connected) Refresh GRUU
                    RefreshGruu();
                }

                _isGRUUReady = value;
            }
        }

        public List<byte[]> GruuPackets { get; internal set; }

        /// <summary>
        /// Concatenates the chunks decoded as ASCII, in list order; returns an empty string when
        /// the list is null.
        /// </summary>
        public string GruuStr
        {
            get { 
                if (GruuPackets != null)
                {
                    return string.Join("", GruuPackets.Select(s => Encoding.ASCII.GetString(s)).ToArray());
                }

                return "";
            }
        }

        public void SetPairedMode(bool isPaired, ConnectionSession session, DeviceInfo deviceInfo = null, bool isDelayTask = false)
        {
            // The lock serialises calls from the TCP connection handler and the delay task.
            // IsPairedChanged handlers run while it is held.
            lock (_pairedModeLock)
            {
                // _inDelay was already cleared by the call that ended the delay, so this delay
                // task's report is dropped.
                if (!_inDelay & isDelayTask)
                {
                    //Task finished too late
                    _log.Info("irrelvant delayTask - the delay has been canceled");
                    return;
                }


                // PairingState starts from the session's network state and may be overridden
                // below.
                var pairEvent = new PairingChangeEventArgs(session.NetworkState, session.EndPoint, session.AutoReconnect, deviceInfo);

                // The first call after a delay starts also ends it. A paired report wakes the
                // delay task through NetworkReconnect and raises no event. The delay task's own
                // unpaired report raises Failed. Any other unpaired report wakes the task through
                // ReceivedNewSession so it exits quietly, and the event is raised here.
                if (_inDelay)
                {
                    _inDelay = false;
                    if (isPaired)
                    {
                        _log.Info("Network recovered after delay");
                        NetworkReconnect.Set();
                        return;
                    }
                    else if (isDelayTask)
                    {
                        _log.Info("Phone is UnPaired After delay");
                        pairEvent.PairingState = PairingStates.Failed;
                    }
                    else //main thread
                    {
                        _log.InfoFormat("Received new session during delay IsPaired = {0}, isPaired = {1}", IsPaired, isPaired);
                        ReceivedNewSession.Set();
                    }
                }
                else if (_invalidPairCode && !isPaired && session.NetworkState == NetworkStates.Disabled && session.AutoReconnect)
                {
                    _log.InfoFormat("Disable when _InvalidPairCode is true Inform");
                    pairEvent.PairingState = PairingStates.InvalidPairCode;
                }
                else if (!isPaired && session.NetworkState == NetworkStates.Connected)
                {
                    _log.InfoFormat("Invalid PairCode set to true");
                    _invalidPairCode = true;
                    return;
                }
                else if (session.NetworkState == NetworkStates.Reconnecting && !isPaired && IsPaired)
                {
                    _log.Info("SetPairedMode - Start Delay!");
                    ReceivedNewSession.Reset();
                    NetworkReconnect.Reset();
                    _inDelay = true;
                    //The unpair event will be handled after giving chance to wifi to reconnect (DELAY)
                    Task.Factory.StartNew(() => DisconnectAfterDelay(session));
                    return;
                }
                else
                {
                    _log.InfoFormat("SetPairedMode - received new session - IsPaired = {0}, isPaired = {1}", IsPaired, isPaired);
                }

                // Common tail: subscribers learn whether the pairing flag flipped. A change to
                // unpaired also aborts emulators and pauses heartbeats.
                _invalidPairCode = false;
                if (IsPaired != isPaired)
                {
                    IsPaired = isPaired;
                    if (!IsPaired)
                    {
                        StopEmulatorsAndHB();
                    }

                    pairEvent.IsPairedChanged = true;

                }
                else
                {
                    pairEvent.IsPairedChanged = false;
                }


                if (IsPairedChanged != null)
                {
                    IsPairedChanged(this, pairEvent);
                }
            }
        }

        /// <summary>
        /// Aborting puts HBEmulator back to NoHb. Unlike StopHB, no Failed keepalive is sent to the
        /// phone.
        /// </summary>
        private void StopEmulatorsAndHB()
        {
            _log.Info("StopEmulatorsAndHB() enter");
            _emulators.ForEach(e =>
            {
                
                e.Abort();
                
            });

            HBInterruptEvent.Reset();
        }

        private void DisconnectAfterDelay(ConnectionSession session)
        {
            _log.InfoFormat("Start Delay Task! with: {0}", session);
            // WaitAny returns the lowest index among signalled handles, so a new session wins over
            // a control disconnect, which wins over a reconnect.
            int index = WaitHandle.WaitAny(new WaitHandle[] { ReceivedNewSession, ControlDisconnected, NetworkReconnect }, Settings.Default.TcpReconnectTimeout);
            switch (index)
            {
                case 0: // ReceivedNewSession
                    _log.Info("end delay with User Disconnected");
                    break;
                case 1: // ControlDisconnected
                    _log.Info("end delay with Control Disconnected");
                    // Passing isDelayTask true makes SetPairedMode report Failed and clear
                    // IsPaired.
                    SetPairedMode(false, session, null, true);
                    break;
                case 2: // NetworkReconnect
                    _log.Info("end delay with Network Reconnect");
                    _log.Debug("Send message 7 to ipp");

                    //Check if HB was available at the moment of disconnect
                    if (HBInterruptEvent.WaitOne(0))
                    {
                        SendHB(ACIPPHeaderStatus.Success);
                    }
                    _emulators.ForEach(e => e.Reconnect());
                    break;
                case WaitHandle.WaitTimeout: // TIMEOUT
                    _log.Debug("end delay with Network Reconnect TIMEOUT");
                    SetPairedMode(false, session, null, true);
                    break;
                default:
                    _log.Error(string.Format("Unhandled Disconnect After Delay Event, event id = {0}", index));
                    break;
            }
        }

        public void Enable(string pairCode, int port, bool reconnect)
        {
            _log.InfoFormat("Enable() , PairCode: " + (pairCode == null ? "null" : pairCode + ", Reconnect: " + reconnect + ", port: " + port));
            IPEndPoint endPoint = null;

            if (pairCode != null)
            {
                this._pairCode = pairCode;
                // Encoder.ParsePairString turns the pair code into the IP address. With a null
                // code, the TCP layer gets a null endpoint.
                endPoint = new IPEndPoint(Encoder.ParsePairString(pairCode), port);
            }
            else
            {
                this._pairCode = string.Empty;
            }

            _tcp.Enable(endPoint, reconnect, false);
        }

        public bool Disable(bool failIfBusy = false)
        {
            _log.InfoFormat("Request to Disable" + (failIfBusy ? "after received InvalidPairCode" : ""));
            this._pairCode = string.Empty;
            // Returns whatever the TCP layer reports; failIfBusy is passed through unchanged.
            return _tcp.Disable(failIfBusy);
        }

        [DispatcherSubscribe(DispatcherEventTypes.SendControl)]
        public void SendControl(byte[] payload)
        {
            // Example: a 41-byte payload holding an HB message goes to HBEmulator, and any length
            // other than 41 goes to HIDEmulator. A 41-byte non-HB payload matches neither and is
            // forwarded to the phone.
            var emulator = _emulators.FirstOrDefault(e => e.CanExecute(payload));
            if (emulator != null)
            {
                emulator.Execute(payload);
            }
            else
            {
                _log.Info(string.Format("BToE message not supported by the IPP emulator"));
                // ControlAction resets this event when the phone replies. A pending reconnect
                // delay ends as unpaired if it is still set.
                ControlDisconnected.Set();
                var header = new ACIPPHeader(ACIPPHeaderType.TYPE_CONTROL, payload);
                Send(header, payload);
            }
        }

        public void SendAck(ACIPPHeader header)
        {
            // Mutates the received header and sends it back without a payload.
            header.Direction = ACIPPHeaderDirection.DIR_PC_TO_PHONE;
            Send(header);
        }

        public void SendAckWithState(ACIPPHeader header)
        {
            header.Direction = ACIPPHeaderDirection.DIR_PC_TO_PHONE;
            // Relies on the constructor always adding an HBEmulator. The phone sees Failed while
            // heartbeats are in NoHb.
            header.Status = _emulators.OfType<HBEmulator>().First().State == HBEmulator.HbStates.NoHb ? ACIPPHeaderStatus.Failed : ACIPPHeaderStatus.Success;
            Send(header);
        }



        public void SendHB(ACIPPHeaderStatus status)
        {
            var header = new ACIPPHeader(ACIPPHeaderType.TYPE_KEEPALIVE)
            {
                Status = status
            };
            Send(header);
        }

        [DispatcherSubscribe(DispatcherEventTypes.SendPcAudioControl)]
        public void SendPcAudioControl(byte[] data)
        {
            var header = new ACIPPHeader(ACIPPHeaderType.TYPE_PC_AUDIO_CONTROL, data);
            Send(header, data);
        }

        /// <summary>
        /// The frame is the serialized header followed, when header.Length is positive, by the
        /// payload passed through Encoder.EncodeDecodeBuffer keyed by the header's Code. A positive
        /// Length therefore needs a payload.
        /// </summary>
        public void Send(ACIPPHeader header, byte[] payload = null)
        {
            List<byte> list = header.ToList();
            if (header.Length > 0)
            {
                var payloadEncoded = Encoder.EncodeDecodeBuffer((byte)header.Code, payload);
                list.AddRange(payloadEncoded);
            }

            var buf = list.ToArray();

            _log.Debug(string.Format("SEND \"{0}\" (Length= {1}) [{2}]", 
                header.Type, buf.Length, buf.PrintBuffer()));
            _tcp.Send(buf);
        }



        private void _tcp_ConnectionChange(object sender, ConnectionChangeEventArgs e)
        {
            _log.InfoFormat("_tcp_ConnectionChange - " + e);
            // Each successful connection starts with a STARTUP frame carrying the pair code. Every
            // other state is reported to SetPairedMode as unpaired, which starts the grace period
            // for a paired link that is reconnecting.
            if (e.Session.NetworkState == NetworkStates.Connected)
            {
                var data = Encoding.ASCII.GetBytes(_pairCode);
                var header = new ACIPPHeader(ACIPPHeaderType.TYPE_STARTUP, data);
                Send(header, data);
            }
            else
            {

                SetPairedMode(false, e.Session, null, false);
            }
        }

        private void _tcp_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Length > _LARGE_PACKET_THRESHOLD)
            {
                _log.Warn(string.Format("Very Large Packet received ({0} bytes). This is probably a bad sign", e.Length));
            }
            // Each pass consumes either one whole frame or one byte. An unknown type or wrong
            // direction drops a single byte to resync on the next possible header. An incomplete
            // payload stops the loop with its bytes left in e. Example: a header with Length 20
            // needs 32 bytes, so with 30 available the loop breaks.
            while (e.Length >= 12)
            {
                byte[] bufHeader = e.Peek(0, 12);
                ACIPPHeader header = ACIPPHeader.Parse(bufHeader);

                string strType = ((ACIPPHeaderType)header.Type).ToString();
                if (_container.IsRegistered<BaseAction>(strType))
                {
                    var action = _container.Resolve<BaseAction>(strType);

                    if (!action.IsValidHeader(header))
                    {
                        e.Remove(1);
                        continue;
                    }

                    int totalDataSize = 12 + header.Length;
                    if (totalDataSize > e.Length) break;

                    byte[] bufData = e.Peek(12, header.Length);

                    _log.InfoFormat("RECEIVED \"{0}\" (Payload Length = {1}) (status = {2})",
                        header.Type, header.Length, header.Status);
                    _log.DebugFormat("Buffer: [{0} | {1}]", bufHeader.PrintBuffer(), bufData.PrintBuffer());

                    // Removed before Execute, so an exception from the action leaves the buffer
                    // already past this frame.
                    e.Remove(totalDataSize);

                    action.Execute(header, bufData, e.Session);
                }
                else
                {
                    _log.Error(string.Format("Unexpected Type {0}", ((ACIPPHeaderType)header.Type).ToString("X")));
                    e.Remove(1);
                }
            }
        }

        public void StopHB()
        {
            _log.Info("StopHB");
            // Closing the gate pauses both heartbeat tasks, and the phone is told with a Failed
            // keepalive.
            HBInterruptEvent.Reset();
            SendHB(ACIPPHeaderStatus.Failed);
        }

        public void StartHB()
        {
            _log.Info("StartHB");
            // Opening the gate lets the timer task start counting HbIntervalSec before the first
            // interrupt.
            HBInterruptEvent.Set();
            SendHB(ACIPPHeaderStatus.Success);
        }

        /// <summary>
        /// Time of the last GRUU send; MinValue makes the next heartbeat tick send it.
        /// </summary>
        DateTime _hbForGruuCounter = DateTime.MinValue;

        internal void RefreshGruu()
        {
            _log.Info("RefreshGruu");
            _hbForGruuCounter = DateTime.MinValue;
        }

        private void HBWorkers()
        {
            var timerEvent = new AutoResetEvent(false);

            //How often to send GRUU
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        // Needs both a timer tick and an open gate. timerEvent is auto-reset, so
                        // each tick releases one send.
                        WaitHandle.WaitAll(new WaitHandle[] { timerEvent, HBInterruptEvent });
                        _log.Info(string.Format("Send HB Interrupt"));
                        
                        PublishEvent(DispatcherEventTypes.PostInterrupt, _HBInterruptMessage.Payload);
                        //Send GRUU over HB
                        if (IsGRUUReady)
                        {
                            DateTime now = DateTime.Now;
                            // Example: with HbIntervalSec 5 and GruuIntervalSec 30, the GRUU goes
                            // out on the first tick more than 30 s after the previous send,
                            // roughly every sixth or seventh heartbeat.
                            if ((now - _hbForGruuCounter).TotalSeconds > Settings.Default.GruuIntervalSec)
                            {
                                _hbForGruuCounter = now;
                                _log.Info(string.Format("Send GRUU: {0}", GruuStr));

                                // Iterates a copy, so chunks that InterruptAction adds meanwhile
                                // don't break the loop.
                                foreach (byte[] sub in GruuPackets.ToList())
                                {
                                    PublishEvent(DispatcherEventTypes.PostInterrupt, sub);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("HBWorkers failed", ex);
                    }
                }
            });

            //continously triggers a timer
            Task.Factory.StartNew(() =>
            {

                var hbInterval = TimeSpan.FromSeconds(Settings.Default.HbIntervalSec);
                while (true)
                {
                    // Blocks while the gate is closed; once it is open, produces one tick per
                    // HbIntervalSec.
                    HBInterruptEvent.WaitOne();
                    Thread.Sleep(hbInterval);
                    timerEvent.Set();
                }
            });
        }


        public void Dispose()
        {
            // Disposing only disables the TCP link and clears the pair code.
            Disable();
        }
    }

    public class PairingChangeEventArgs : EventArgs
    {
        /// <summary>
        /// PairingState follows the network state: Disabled maps to Disabled, Connecting or
        /// Reconnecting to Pairing, and Connected to Paired. Any other value throws.
        /// </summary>
        public PairingChangeEventArgs(NetworkStates state, IPEndPoint endPoint, bool manualPairing, DeviceInfo deviceInfo)
        {
            NetworkState = state;
            switch (state)
            {
                case NetworkStates.Disabled:
                    PairingState = PairingStates.Disabled;
                    break;
                case NetworkStates.Connecting:
                case NetworkStates.Reconnecting:
                    PairingState = PairingStates.Pairing;
                    break;
                case NetworkStates.Connected:
                    PairingState = PairingStates.Paired;
                    break;
                default:
                    throw new Exception("Unknown network state !" + state);
            }

            this.PairingInfo = new PairingInfo(endPoint, manualPairing, deviceInfo);
        }

        public PairingStates PairingState { get; set; }
        public NetworkStates NetworkState { get; private set; }
        public bool IsPairedChanged { get; set; }
        public PairingInfo PairingInfo { get; set; }

        public override string ToString()
        {
            return "Pairing Change: state: " + PairingState + " " + PairingInfo;
        }
    }
}
