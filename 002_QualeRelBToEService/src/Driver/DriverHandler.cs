/*
 * Wraps the native bus-control library. It starts the library with callbacks, connects or
 * disconnects a phone, and passes packets between the library and the dispatcher. The library
 * reports device state through StateChangeCb, which IsEnabled reads, and asks for control data
 * through ControlCb. ControlCb publishes each request as a SendControl event and blocks until
 * PostControlResponse delivers the answer, Disconnect releases it, or 30 seconds pass.
 * _allowCbEvent and _controlEvent are the state shared by these paths: ConnectPhone resets the
 * first, and Disconnect sets both. Interrupt packets go straight to the library through
 * PostInterrupt.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using QualeRel.BToE.Service.Dispatcher;
using QualeRel.BToE.Service.Util;
using log4net;

namespace QualeRel.BToE.Service.Driver
{
    public class DriverHandler : BaseHandler, IDisposable
    {
        #region dll functions

        //BOOLEAN ConnectPhone(USHORT vid, USHORT pid, PUCHAR pDeviceName, PUCHAR pPhoneIp);
        [DllImport("BusControlLibrary.dll")]
        public static extern bool ConnectPhone(ushort vid, ushort pid, byte[] pDeviceName, byte[] pPhoneIpStr);

        //BOOLEAN DisconnectPhone();
        [DllImport("BusControlLibrary.dll")]
        public static extern bool DisconnectPhone();

        //BOOLEAN InitDevice(MyStateChangeCallback  cb,MyUsbCallback ControlCb,MyUsbCallback IsoCb,MyLogCallback DefaultLogCb,MyLogCallback IsologCb,PVOID context);
        [DllImport("BusControlLibrary.dll")]
        public static extern bool InitDevice(IntPtr cb, IntPtr ControlCb, IntPtr IsoCb, IntPtr DefaultLogCb, IntPtr IsologCb, IntPtr context);

        //VOID DeInitDevice();
        [DllImport("BusControlLibrary.dll")]
        public static extern void DeInitDevice();

        //BOOLEAN PostHidinterruptData(UCHAR* HidInData, ULONG bufferLen);
        [DllImport("BusControlLibrary.dll")]
        public static extern bool PostHidinterruptData(byte[] buffer, int len);

        //BOOLEAN PostAudioIsoData(UCHAR* IsoData, ULONG bufferLen);
        [DllImport("BusControlLibrary.dll")]
        public static extern bool PostAudioIsoData(byte[] IsoData, uint bufferLen);

        #endregion dll functions

        #region delegates

        /// <summary>
        /// Native state-change callback; context is the value given to InitDevice, which is zero
        /// here.
        /// </summary>
        public delegate void StateChangeCallbackCB(IntPtr context, eDeviceState state);

        /// <summary>
        /// Native control callback: data points at dataLen request bytes, and the handler
        /// overwrites that buffer and dataLen with the reply.
        /// </summary>
        public delegate bool UsbCallbackCB(IntPtr context, IntPtr data, ref uint dataLen);

        /// <summary>
        /// Native log callback: log points at logLen bytes of ANSI text.
        /// </summary>
        public delegate void LogCallbackCB(eLogLevel level, IntPtr log, int logLen);

        #endregion delegates

        /// <summary>
        /// The delegates live in fields and are also held by GCHandles. The garbage collector must
        /// not reclaim them while the library keeps their function pointers.
        /// </summary>
        private StateChangeCallbackCB _stateChangeCallbackCB;
        private UsbCallbackCB _usbCallbackCB;
        private LogCallbackCB _defaultLogCallbackCB;
        private LogCallbackCB _isoLogCallbackCB;

        private GCHandle _gch_myStateChangeCb;
        private GCHandle _gch_myControlC;
        private GCHandle _gch_myDefaultLogC;
        private GCHandle _gch_myIsoLogC;

        /// <summary>
        /// Time of the last control callback, used only to log gaps longer than three seconds.
        /// </summary>
        private DateTime _lastControl;

        /// <summary>
        /// Reply handed from PostControlResponse to the ControlCb waiting on _controlEvent.
        /// </summary>
        private byte[] _controlResponse;
        private ManualResetEvent _controlEvent = new ManualResetEvent(false);
        /// <summary>
        /// While set, ControlCb refuses requests at once, and a waiting ControlCb is woken. It
        /// starts unset, Disconnect sets it, and ConnectPhone resets it.
        /// </summary>
        private ManualResetEvent _allowCbEvent = new ManualResetEvent(false);
        private object _controlLock = new object();
        /// <summary>
        /// Interrupt packets must be exactly this many bytes; any other length is dropped.
        /// </summary>
        private const int _INTERRUPT_SIZE = 33;
        /// <summary>
        /// Milliseconds ControlCb waits for a reply, that is 30 seconds.
        /// </summary>
        private const int _CONTROL_CB_TIMEOUT = 30000;
        public DriverHandler()
        {
            _stateChangeCallbackCB = new StateChangeCallbackCB(StateChangeCb);
            _usbCallbackCB = new UsbCallbackCB(ControlCb);
            _defaultLogCallbackCB = new LogCallbackCB(DriverDefaultLogCB);
            _isoLogCallbackCB = new LogCallbackCB(DriverIsoLogCB);
            _gch_myStateChangeCb = GCHandle.Alloc(_stateChangeCallbackCB);
            _gch_myControlC = GCHandle.Alloc(_usbCallbackCB);
            _gch_myDefaultLogC = GCHandle.Alloc(_defaultLogCallbackCB);
            _gch_myIsoLogC = GCHandle.Alloc(_isoLogCallbackCB);

            try
            {
                // The iso callback and the context are passed as zero. A false return is turned
                // into an exception, so the catch below handles both failure kinds.
                if (!InitDevice(Marshal.GetFunctionPointerForDelegate(_stateChangeCallbackCB), Marshal.GetFunctionPointerForDelegate(_usbCallbackCB),
                                 IntPtr.Zero,
                                 Marshal.GetFunctionPointerForDelegate(_defaultLogCallbackCB),
                                 Marshal.GetFunctionPointerForDelegate(_isoLogCallbackCB), IntPtr.Zero))
                {
                    _log.Error(string.Format("failed InitDevice"));
                    throw new Exception("InitDevice failed");
                }
                _log.Info("After InitDevice");
            }
            catch (Exception e)
            {
                _log.Error("InitUsbDevice failed", e);
                // On failure the state is forced to not-ready and listeners are told. The
                // exception is then rethrown, so construction fails.
                DeviceState = eDeviceState.DEVICE_STATE_PDO_NOT_READY;
                if (IsDeviceStateChanged != null)
                {
                    IsDeviceStateChanged(this, EventArgs.Empty);
                }

                throw e;
            }

            // Starts the gap clock, so the first control callback is measured from initialization.
            _lastControl = DateTime.Now;
        }

        #region public functions

        public event EventHandler IsDeviceStateChanged;

        /// <summary>
        /// Passes the phone's ids, widened name and IP text to the library. A failed call is only
        /// logged; the caller gets no exception or result.
        /// </summary>
        public void ConnectPhone(DeviceInfo info)
        {
            _log.Info(string.Format("ConnectPhone pid= 0x{0:X4}, vid= 0x{1:X4}, devicename={2}", info.Pid, info.Vid, info.GetDeviceNameString()));
                
            // Widens each name byte to two bytes with a zero high byte, so an 80-byte name becomes
            // 160 bytes. For example, "AB" becomes 41 00 42 00.
            byte[] deviceName = new byte[info.DeviceName.Length * 2];
            for (int i = 0; i < info.DeviceName.Length; i++)
            {
                deviceName[2*i] = info.DeviceName[i];
                deviceName[2*i + 1] = 0;
            }
            // Reset before connecting, so that control callbacks arriving during or after the
            // connect are served instead of refused.
            _allowCbEvent.Reset();
            _log.Info("Before ConnectPhone");
            if (!ConnectPhone(info.Vid, info.Pid, deviceName, info.PhoneIp))
            {
                _log.Error(string.Format("failed ConnectPhone pid= 0x{0:X4}, vid= 0x{1:X4}, devicename={2}", info.Pid, info.Vid, info.DeviceName.PrintBuffer()));
                return;
            }
            _log.Info("After ConnectPhone");            
        }

        /// <summary>
        /// Both events are set first, so a ControlCb blocked in WaitAny returns at once and later
        /// callbacks are refused. Only then is the library asked to disconnect. A failure is only
        /// logged.
        /// </summary>
        public void Disconnect()
        {
            _log.Info("DisconnectPhone");
            _allowCbEvent.Set();
            _controlEvent.Set();
            _log.Info("Before DisconnectPhone");
            if (!DisconnectPhone())
            {
                _log.Error("failed DisconnectPhone");
                return;
            }
            _log.Info("After DisconnectPhone");
        }
        
        /// <summary>
        /// The dispatcher calls this for PostInterrupt events. A null packet throws at the length
        /// check. A wrong length or a failed native post is logged and the packet is dropped.
        /// </summary>
        [DispatcherSubscribe(DispatcherEventTypes.PostInterrupt)]
        public void PostInterrupt(byte[] packet)
        {
            if (packet.Length != _INTERRUPT_SIZE)
            {
                _log.Error("PostInterrupt length - " + packet.Length);
                return;
            }

            _log.Debug(string.Format("PostHidinterruptData. Length = {0}, Data = {1}", packet.Length, packet.PrintBuffer()));

            if (!PostHidinterruptData(packet, packet.Length))
            {
                _log.Error(string.Format("failed PostHidinterruptData. Length = {0}, Data = {1}", packet.Length, packet.PrintBuffer()));
                return;
            }
            _log.Debug("After PostHidinterruptData");
        }

        /// <summary>
        /// The dispatcher calls this for PostControl events. The packet is stored before the event
        /// is set, so the woken ControlCb reads this packet. A reply that arrives while no
        /// ControlCb waits stays stored until the next one replaces it.
        /// </summary>
        [DispatcherSubscribe(DispatcherEventTypes.PostControl)]
        public void PostControlResponse(byte[] packet)
        {
            _controlResponse = packet;
            _controlEvent.Set();
        }

        /// <summary>
        /// These values cross the native boundary as integers, so renumbering them would break the
        /// mapping with the library.
        /// </summary>
        public enum eDeviceState
        {
            DEVICE_STATE_PDO_READY = 1,
            DEVICE_STATE_PDO_NOT_READY,
            DEVICE_STATE_SLEEP = 5,
            DEVICE_STATE_WAKEUP
        }

        public enum eLogLevel
        {
            LOG_LEVEL_NONE,
            LOG_LEVEL_FATAL,
            LOG_LEVEL_ERROR,
            LOG_LEVEL_WARNING,
            LOG_LEVEL_INFORMATION,
            LOG_LEVEL_VERBOSE
        }

        /// <summary>
        /// True only in READY or WAKEUP. Before the first state callback, DeviceState is 0, which
        /// names no member, so the result is false.
        /// </summary>
        public bool IsEnabled
        {
            get { return DeviceState == eDeviceState.DEVICE_STATE_PDO_READY || DeviceState == eDeviceState.DEVICE_STATE_WAKEUP; }
        }

        public eDeviceState DeviceState { get; private set; }

        #endregion

        #region privates

        /// <summary>
        /// Raises IsDeviceStateChanged only on a real change; a repeated state is only logged.
        /// </summary>
        void StateChangeCb(IntPtr context, eDeviceState state)
        {
            if (DeviceState != state)
            {
                _log.Info(string.Format("Changing from [{0}] => [{1}]", DeviceState, state));
                DeviceState = state;

                if (IsDeviceStateChanged != null)
                {
                    IsDeviceStateChanged(this, EventArgs.Empty);
                }
            }
            else
            {
                _log.Info(string.Format("Driver StateChangeCb called with same state DeviceState = \"{0}\"", state));
            }
        }

        /// <summary>
        /// Serves one control request from the library. It logs long gaps, refuses if _allowCbEvent
        /// is set, copies the request, and publishes it as SendControl. It then waits for a reply,
        /// checks it, and copies it back over the request buffer. Every refusal, timeout, invalid
        /// or missing reply and caught exception ends with dataLen 0 and a false return.
        /// </summary>
        bool ControlCb(IntPtr context, IntPtr dataPtr, ref uint dataLen)
        {
            DateTime now = DateTime.Now;
            if (now - _lastControl > TimeSpan.FromSeconds(3))
            {
                _log.Warn(string.Format("Control recieved from driver. This is the first control after no controls for {0} seconds", (now - _lastControl).TotalSeconds));
            }
            _lastControl = now;
            try
            {
                // WaitOne(0) only tests the event and never blocks.
                if (_allowCbEvent.WaitOne(0))
                {
                    _log.Error(string.Format("Callback called after disconnect called"));
                    dataLen = 0;
                    return false;
                }

                byte[] buffer = new byte[dataLen];
                Marshal.Copy(dataPtr, buffer, 0, (int)dataLen);
                _log.Debug(string.Format("ControlCb called. Length = {0}, Data = {1}", buffer.Length, buffer.PrintBuffer()));
                
                byte[] response = null;

                // Reset before publishing, so a signal left by an earlier reply cannot end this
                // wait early. Resetting after publishing could lose a reply that arrives quickly.
                _controlEvent.Reset();
                if (PublishEvent(DispatcherEventTypes.SendControl, buffer))
                {
                    _log.Debug(string.Format("ControlCb start waiting"));
                    // Reached only when the dispatcher accepted the event. WaitAny returns 0 for a
                    // reply, 1 when Disconnect sets _allowCbEvent, and WaitTimeout after 30000 ms.
                    // Only index 0 takes a response.
                    int index = WaitHandle.WaitAny(new WaitHandle[] { _controlEvent, _allowCbEvent }, _CONTROL_CB_TIMEOUT);
                    if (index == 0)
                    {
                        _log.Debug(string.Format("ControlCb end waiting"));
                        response = _controlResponse;
                    }
                    else if (index == WaitHandle.WaitTimeout)
                    {
                        _log.Error(string.Format("Callback timed out after = {0} ms", _CONTROL_CB_TIMEOUT));
                    }
                    else
                    {
                        _log.Error(string.Format("Callback released because the phone is disconnected"));
                    }

                    if (response != null)
                    {
                        bool isValidUsbHeader = false;
                        // An empty reply is accepted as it is. Otherwise the reply must hold the
                        // 8-byte UsbHeader, and its Length must equal the bytes after the header.
                        // For example, a 20-byte reply needs Length 12.
                        if (response.Length == 0)
                        {
                            isValidUsbHeader = true;
                        }
                        else if (response.Length >= Marshal.SizeOf(typeof(UsbHeader)))
                        {
                            isValidUsbHeader = response.ToStructure<UsbHeader>().Length == response.Length - Marshal.SizeOf(typeof(UsbHeader));
                        }
                        if (isValidUsbHeader)
                        {
                            _log.Debug(string.Format("ControlCb Response. Length = {0}, Data = {1}", response.Length, response.PrintBuffer()));
                            dataLen = (uint)response.Length;
                            // The reply is written over the native request buffer, and dataLen
                            // reports its size.
                            Marshal.Copy(response, 0, dataPtr, response.Length);
                            return true;
                        }
                        else
                        {
                            _log.Warn(string.Format("Invalid Response Length = {0}, Data = {1}", response.Length, response.PrintBuffer()));
                        }
                    }
                    else
                    {
                        _log.Error(string.Format("Received NULL"));
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Control Cb field", e);
            }
            // Common exit for every path that has no valid reply.
            dataLen = 0;
            return false;
        }

        private static ILog _log = LogUtil.GetLogger("driverlog");
        private static ILog _dllDefLog = LogUtil.GetLogger("driverDLLlog");
        private static ILog _dllIsoLog = LogUtil.GetLogger("driverDLLIsolog");

        /// <summary>
        /// Writes library log text to the driverDLLlog logger at the matching level. LOG_LEVEL_NONE
        /// throws ArgumentException inside the native callback. Values outside the enum are
        /// ignored.
        /// </summary>
        void DriverDefaultLogCB(eLogLevel level, IntPtr log, int logLen)
        {
            switch (level)
            {
                case eLogLevel.LOG_LEVEL_NONE:
                    throw new ArgumentException();
                case eLogLevel.LOG_LEVEL_FATAL:
                    _dllDefLog.Fatal(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_ERROR:
                    _dllDefLog.Error(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_WARNING:
                    _dllDefLog.Warn(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_INFORMATION:
                    _dllDefLog.Info(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_VERBOSE:
                    _dllDefLog.Debug(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same level mapping as DriverDefaultLogCB, but for the driverDLLIsolog logger.
        /// </summary>
        void DriverIsoLogCB(eLogLevel level, IntPtr log, int logLen)
        {
            switch (level)
            {
                case eLogLevel.LOG_LEVEL_NONE:
                    throw new ArgumentException();
                case eLogLevel.LOG_LEVEL_FATAL:
                    _dllIsoLog.Fatal(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_ERROR:
                    _dllIsoLog.Error(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_WARNING:
                    _dllIsoLog.Warn(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_INFORMATION:
                    _dllIsoLog.Info(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                case eLogLevel.LOG_LEVEL_VERBOSE:
                    _dllIsoLog.Debug(Marshal.PtrToStringAnsi(log, logLen));
                    break;
                default:
                    break;
            }
        }

        #endregion


        /// <summary>
        /// Shuts the native library down with DeInitDevice.
        /// </summary>
        public void Dispose()
        {
            _log.Info("Before DeInitDevice");
            DeInitDevice();
            _log.Info("After DeInitDevice");
        }
    }
}
