/*
 * Watches the per-user IM provider registry key of the Lync or Communicator client and raises
 * LyncClientRunning when its UpAndRunning value reports the running state. Start picks the first
 * of the two keys that exists, then hooks a RegistryMonitor to it. Every change notification
 * rereads UpAndRunning and acts only on the running value. Read and monitor errors are logged
 * rather than thrown. Start must succeed first, because the change handler reads the key chosen
 * there.
 */
using RegistryUtils;
using System;
using System.IO;
using System.Reflection;
using log4net;
using LyncPcAudio.LyncApi;
using Microsoft.Win32;

namespace LyncPcAudio.Util
{
    internal class LyncRegistryMonitor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string ImProviderPrefix = @"HKEY_CURRENT_USER\Software\IM Providers";
        private const string LyncRegistryKey = @"HKEY_CURRENT_USER\Software\IM Providers\Lync";
        private const string CommunicatorRegistryKey = @"HKEY_CURRENT_USER\Software\IM Providers\Communicator";
        private const string UpAndRunningKeyName = "UpAndRunning";

        private readonly LyncClientMonitor _lyncClientMonitor;
        private RegistryMonitor _registryMonitor;
        private string _regKeyToMonitor;

        // REG_DWORD "UpAndRunning" values:
        // 0 means Lync client is stopped
        // 1 means Lync is starting
        // 2 means Lync client is running
        private const int LyncRunStateStopped = 0;
        private const int LyncRunStateStarting = 1;
        private const int LyncRunStateRunning = 2;

        public LyncClientMonitor LyncClientMonitor
        {
            get { return _lyncClientMonitor; }
        }

        public LyncRegistryMonitor(LyncClientMonitor lyncClientMonitor)
        {
            _lyncClientMonitor = lyncClientMonitor;
        }

        public event EventHandler LyncClientRunning;

        public void Start()
        {
            // Lync is checked before Communicator, so when both keys exist the Lync key wins.
            foreach (var regKey in new[] {LyncRegistryKey, CommunicatorRegistryKey})
            {
                try
                {
                    var currentUserPrefix = @"HKEY_CURRENT_USER\";
                    // OpenSubKey takes a path relative to the hive, so the HKEY_CURRENT_USER
                    // prefix must be present and is cut off below. For the Lync key this leaves
                    // Software\IM Providers\Lync.
                    if (!regKey.StartsWith(currentUserPrefix))
                    {
                        throw new ArgumentException(string.Format("Unexpected key: '{0}'", regKey));
                    }

                    var subKeyName = regKey.Substring(currentUserPrefix.Length);
                    using (var rk = Registry.CurrentUser.OpenSubKey(subKeyName))
                    {
                        // A missing key yields null rather than an exception, so the loop moves on
                        // to the next candidate.
                        if (rk != null)
                        {
                            _regKeyToMonitor = regKey;
                            break;
                        }
                    }
                }
                catch(Exception e)
                {
                    // An error on one key is only logged, so the other candidate is still tried.
                    log.Warn(string.Format("Error opening registry subkey '{0}'", regKey), e);
                }
            }

            if (_regKeyToMonitor == null)
            {
                // Reached when neither key exists or neither could be opened. With nothing to
                // watch, Start fails.
                throw new ApplicationException("Cannot open any Lync registry subkey");
            }

            log.InfoFormat("Will monitor '{0}'", _regKeyToMonitor);
            
            try
            {
                _registryMonitor = new RegistryMonitor(_regKeyToMonitor);
                // Handlers are attached before Start, so no notification or error raised once
                // monitoring begins is missed.
                _registryMonitor.Error += RegistryMonitorError;
                _registryMonitor.RegChanged += RegistryMonitorRegChanged;

                _registryMonitor.Start();
            }
            catch(Exception e)
            {
                log.Warn("Error initializing RegistryMonitor", e);
                // Rethrown after logging, so the caller learns that monitoring did not start.
                throw;
            }
        }

        private void RegistryMonitorRegChanged(object sender, EventArgs e)
        {
            log.Info("Registry changed!!");
            try
            {
                var lyncStateValue = GetLyncUpAndRunningValue();
                log.InfoFormat("Got UpAndRunningValue value: '{0}'", lyncStateValue);

                switch (lyncStateValue)
                {
                    case LyncRunStateStopped:
                        log.InfoFormat("Ignoring stopped");
                        break;
                    case LyncRunStateStarting:
                        log.Info("Ignoring starting");
                        break;
                    case LyncRunStateRunning:
                        log.Info("Lync is running. Raising event");

                        // Can still take several seconds before the Lync client 
                        // is actually fully operational. That's why we still poll
                        var hnd = LyncClientRunning;
                        if (hnd != null)
                        {
                            hnd(this, EventArgs.Empty);
                        }

                        break;
                    default:
                        log.WarnFormat("Unexpected UpAndRunning value: '{0}'. Ignoring", lyncStateValue);
                        break;
                }
            }
            catch(Exception ex)
            {
                // Catching here keeps read errors and cast errors inside the handler instead of
                // passing them to the monitor that raised the event.
                log.Warn("Failed to get LyncRunState", ex);
            }
        }

        private void RegistryMonitorError(object sender, ErrorEventArgs e)
        {
            var ex = e.GetException();
            log.Warn("Registry monitor error", ex);
        }

        public void Stop()
        {
            if (_registryMonitor != null)
            {
                try
                {
                    _registryMonitor.Stop();
                }
                catch(Exception e)
                {
                    log.Warn("Error stopping registry monitor", e);
                }
            }
        }

        private int GetLyncUpAndRunningValue()
        {
            // Registry.GetValue takes the full key path, including the hive name. With null as the
            // default, it returns null when the value name is absent.
            var result = Registry.GetValue(_regKeyToMonitor, UpAndRunningKeyName, null);

            if (result == null)
            {
                throw new ApplicationException(string.Format("Registry key: '{0}', name '{1}' not found", _regKeyToMonitor, UpAndRunningKeyName));
            }

            // UpAndRunning is a REG_DWORD, which arrives as a boxed int. A value of any other
            // registry type makes this cast throw, and the change handler logs that exception.
            return (int)result;
        }
    }
}
