/*
 * Answers heartbeat control packets locally and runs a background state machine that decides, from
 * their timing, whether to start or stop PhoneHandler's heartbeat stream. Execute replies through
 * BaseEmulator and signals _hbEvent, and Abort signals _abortEvent. The worker started in the
 * constructor waits on both events, with a timeout chosen by the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualeRel.BToE.Service.Properties;
using Unity;

namespace QualeRel.BToE.Service.Phone.Emulators
{
    /// <summary>
    /// Tracks Heartbeat messages from Lync
    /// Tracks Client health state
    /// </summary>
    class HBEmulator : BaseEmulator
    {
        private DateTime _FirstHBFromLync = DateTime.MinValue;
        
        public enum HbStates
        {
            NoHb,
            Valid,  //serial port good, hb good 
            Invalid,       //serial port good, hb bad
        }

        public HbStates State { get; private set; }
        /// <summary>
        /// Auto-reset, so several heartbeats arriving before the worker wakes count as one.
        /// </summary>
        private AutoResetEvent _hbEvent = new AutoResetEvent(false);
        private AutoResetEvent _abortEvent = new AutoResetEvent(false);
        private object _firstHBLock = new object();

        public HBEmulator(IUnityContainer container) 
        {
            Task.Factory.StartNew(HbValidatorWorker);
        }

        private void HbValidatorWorker()
        {
            // The -1 ms value means WaitAny never times out while in NoHb.
            var states = new Dictionary<HbStates, TimeSpan>()
            {
                { HbStates.NoHb, TimeSpan.FromMilliseconds(-1)},
                //While in GoodSerialPort state, hbGood timeout indicates to go to hbBad
                {HbStates.Valid, TimeSpan.FromMilliseconds(Settings.Default.FirstHbTimeout)},
                //While in HbBad state, we want to observe behaviour after every 'HbBadTimeout' seconds
                {HbStates.Invalid, TimeSpan.FromMilliseconds(Settings.Default.SecondHbTimeout)}
            };

            var firstHb = DateTime.MinValue;
            State = HbStates.NoHb;
            while (true)
            {
                int index = WaitHandle.WaitAny(new WaitHandle[] { _hbEvent, _abortEvent }, states[State]);
                switch (index)
                {
                    case 0: //_hbEvent.Set == new HB received
                        switch (State)
                        {
                            // Heartbeats must keep arriving for at least FirstHbTimeout, but less
                            // than SecondHbTimeout, after firstHb before the stream starts, so the
                            // Valid branch is only reachable when FirstHbTimeout is the smaller of
                            // the two. Example with 5 s and 20 s: the first heartbeat sees a huge
                            // period from MinValue and sets firstHb. One 3 s later is ignored. One
                            // 6 s after firstHb switches to Valid and calls StartHB. A heartbeat
                            // 25 s after firstHb would instead restart the warm-up.
                            case HbStates.NoHb:
                                TimeSpan period = DateTime.Now - firstHb;
                                if (period < states[HbStates.Valid])
                                {
                                    _log.Info(string.Format("HB_SM HBs recived for {0} will start sending after {1}  ",
                                        period, states[HbStates.Valid]));
                                    continue;
                                }
                                else if (period < states[HbStates.Invalid])
                                {
                                    _log.Info(string.Format("HB_SM recived HBs for {0}, entering active mode", period));
                                    State = HbStates.Valid;
                                    Phone.StartHB();
                                    continue;
                                }
                                else
                                {
                                    firstHb = DateTime.Now;
                                    _log.Info(string.Format("HB_SM firstHb = {0} - waiting for more...", firstHb));
                                }
                                break;
                            // A heartbeat during Invalid returns to Valid and resets the GRUU
                            // timer, so a ready GRUU is resent on the next heartbeat tick.
                            // Heartbeats in Valid need no action, because re-entering WaitAny
                            // restarts the timeout.
                            case HbStates.Invalid:
                                _log.Info(string.Format("HB_SM back to active state, refresh the GRUU"));
                                State = HbStates.Valid;
                                //Send GRUU Right away
                                Phone.RefreshGruu();
                                break;
                            default:
                                break;
                        }

                        break;
                    // Silence for the state's timeout degrades Valid to Invalid, then Invalid to
                    // NoHb with StopHB. The stream therefore stops only after FirstHbTimeout plus
                    // SecondHbTimeout without heartbeats.
                    case WaitHandle.WaitTimeout:
                        _log.Error(string.Format("HB_SM {0} passed without USB HB from Lync, previous HB state {1}", 
                            states[State], State));
                        switch (State)
                        {
                            case HbStates.Valid:
                                State = HbStates.Invalid;
                                break;
                            case HbStates.Invalid:
                                Phone.StopHB();
                                State = HbStates.NoHb;
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        // Abort returns to NoHb without calling StopHB and forgets firstHb, so the
                        // warm-up restarts from scratch.
                        _log.Info(string.Format("HB_SM _abortEvent, set no hb state"));
                        State = HbStates.NoHb;
                        firstHb = DateTime.MinValue;
                        break;
                }
            }
        }

        public override bool CanExecute(byte[] payload)
        {
            // A 33-byte message plus the 8-byte header makes 41 bytes; the message is parsed after
            // skipping the header.
            const int _LYNC_HB_PACKET_SIZE = 33 + PhoneHandler._USB_HEADER_SIZE;

            if (payload.Length != _LYNC_HB_PACKET_SIZE) return false;

            BToEMessage message = BToEMessage.Parse(payload.Skip(8).ToArray());
            return message.MessageType == BToEMessage.BToEMessageType.HB;
        }

        public override void Execute(byte[] payload)
        {
            base.Execute(payload);
            _hbEvent.Set();
        }

        public override void Abort()
        {
            _abortEvent.Set();
            base.Abort();
        }
    }
}
