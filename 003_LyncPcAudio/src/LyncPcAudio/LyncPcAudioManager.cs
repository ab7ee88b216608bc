/*
 * Connects an external device link to a Lync client session. Start subscribes to the client
 * monitor's availability and invalid-client events and then starts the monitor. Each available
 * client replaces the current LyncClientManager under a lock, and an invalid client stops the
 * current one and clears it. Raw bytes from the device go to Ipp2Lync, and device connect and
 * disconnect calls are raised again as BtoeDeviceStateChanged. Stop removes the same handlers
 * before it stops the monitor.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;
using LyncPcAudio.LyncApi;

namespace LyncPcAudio
{
    public class LyncPcAudioManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Counts Start calls across all instances in the process. It is static and is never
        /// decremented, so a second Start throws even after Stop.
        /// </summary>
        private static int s_starteCount;
        /// <summary>
        /// Serializes the two client-monitor handlers, so replacing _lyncClientManager and clearing
        /// it cannot interleave.
        /// </summary>
        private object _syncRoot = new object();
        private readonly LyncClientMonitor _clientMonitor;
        private readonly ILyncPcAudioSettings _settings;
        private LyncClientManager _lyncClientManager;
        private string _btoeDeviceName;
        private readonly Ipp2Lync _ipp2Lync;

        public ILyncPcAudioSettings Settings
        {
            get { return _settings; }
        }

        // Can be used, for example, to get alerted when the client state changes - instead of polling GetLyncClientState()
        public LyncClientMonitor LyncClientMonitor
        {
            get { return _clientMonitor; }
        }

        public string BtoeDeviceName
        {
            get { return _btoeDeviceName; }
        }

        public event EventHandler<BToEDeviceStateChangedEventArgs> BtoeDeviceStateChanged;

        public LyncClientManager LyncClientManager
        {
            get { return _lyncClientManager; }
        }

        public LyncPcAudioManager(ILyncPcAudioSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;
            _ipp2Lync = new Ipp2Lync(this);
            _clientMonitor = new LyncClientMonitor(this);
        }

        /// <summary>
        /// Starts the interface. May only be called once per process
        /// </summary>
        public void Start()
        {
            // Interlocked makes the check atomic: if two threads call Start at once, exactly one
            // sees 1 and proceeds.
            if (Interlocked.Increment(ref s_starteCount) > 1)
            {
                throw new InvalidOperationException("Already started");
            }

            var assemblyName = Assembly.GetExecutingAssembly().Location;
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            log.InfoFormat("================= Starting '{0}' version '{1}' =================", assemblyName, assemblyVersion);

            // Handlers are attached before the monitor starts, so no event the monitor raises once
            // running is missed.
            RegisterClientMonitorEvents(true);
            _clientMonitor.Start();
        }

        public void Stop()
        {
            if (_clientMonitor != null)
            {
                RegisterClientMonitorEvents(false);
                _clientMonitor.Stop();
            }
        }

        public void DeviceConnected(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                throw new ArgumentNullException("deviceName");
            }

            // The name is stored before the event fires, so handlers that read BtoeDeviceName
            // already see the new device.
            _btoeDeviceName = deviceName;
            log.InfoFormat("Got DeviceConnected('{0}')", deviceName);
            // Copying the delegate to a local keeps the null check and the call on the same
            // handler list, even if a subscriber detaches in between.
            var hnd = BtoeDeviceStateChanged;

            if (hnd != null)
            {
                hnd(this, new BToEDeviceStateChangedEventArgs(true, deviceName));
            }
        }

        public void DeviceDisconnected()
        {
            log.Warn("Got DeviceDisconnected()");
            var hnd = BtoeDeviceStateChanged;

            if (hnd != null)
            {
                hnd(this, new BToEDeviceStateChangedEventArgs(false, null));
            }
        }

        /// <summary>
        /// Any failure, including a null buffer, is logged and swallowed, so the caller never gets
        /// an exception from a bad message.
        /// </summary>
        public void LyncPcAudioMessageReceived(byte[] data)
        {
            try
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data");
                }

                _ipp2Lync.IssueLyncCommand(data);
            }
            catch(Exception e)
            {
                log.Warn("Error processing incoming message", e);
            }
        }
        
        public string GetLyncClientState()
        {
            // Reads the field once into a local because ClientMonitorInvalidClient can set it to
            // null on another thread. Returns null when no client manager exists.
            var lyncClientManager = _lyncClientManager;
            if (lyncClientManager != null)
            {
                return lyncClientManager.GetLyncClientState();
            }

            return null;
        }
        
        private void RegisterClientMonitorEvents(bool on)
        {
            if (on)
            {
                _clientMonitor.LyncClientAvailable += LyncClientAvailable;
                _clientMonitor.InvalidClient += ClientMonitorInvalidClient;
            }
            else
            {
                _clientMonitor.LyncClientAvailable -= LyncClientAvailable;
                _clientMonitor.InvalidClient -= ClientMonitorInvalidClient;
            }
        }

        private void LyncClientAvailable(object sender, LyncClientMonitorEventArgs e)
        {
            log.Info("ClientAvailable");

            lock (_syncRoot)
            {
                if (_lyncClientManager != null)
                {
                    log.Info("Terminating previous LyncClientManager");
                    // The previous manager is stopped before its replacement is created and
                    // started.
                    _lyncClientManager.Stop();
                }

                _lyncClientManager = new LyncClientManager(this, e.Client);
                _lyncClientManager.Start();
            }
        }

        private void ClientMonitorInvalidClient(object sender, LyncClientMonitorEventArgs e)
        {
            log.Info("Invalid client");

            lock (_syncRoot)
            {
                if (_lyncClientManager != null)
                {
                    log.Info("Terminating previous LyncClientManager");
                    _lyncClientManager.Stop();
                    _lyncClientManager = null;
                }
                else
                {
                    log.Error("Got Invalid client event but LyncClientManager is null");
                }
            }
        }
    }
}
