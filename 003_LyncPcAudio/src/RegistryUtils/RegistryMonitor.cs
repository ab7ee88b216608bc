/*
 * Polls one registry key every 250 ms on a background thread and raises RegChanged when the key's
 * values, read as one sorted text, differ from the last read. Start takes the first snapshot on
 * the caller's thread, so a missing key fails there. A read failure on the polling thread raises
 * Error once and ends that thread. Stop signals the thread through a ManualResetEvent and waits
 * for it, unless Stop is called from that thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    /// <summary>
    /// Watches one registry key (full name, e.g. "HKEY_CURRENT_USER\Software\IM Providers\Lync")
    /// and raises RegChanged when its values change. The Win32 change notification does not exist
    /// under Mono, so the key's values are read on a short interval and compared.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private const int PollIntervalMs = 250;
        private readonly RegistryKey _hive;
        private readonly string _subKey;
        private Thread _thread;
        private ManualResetEvent _stop;

        public event EventHandler RegChanged;
        public event ErrorEventHandler Error;

        public RegistryMonitor(string keyName)
        {
            var separator = keyName.IndexOf('\\');
            var hiveName = separator < 0 ? keyName : keyName.Substring(0, separator);
            // "HKCU\Software\X" gives hive "HKCU" and sub key "Software\X"; a name without a
            // backslash gets an empty sub key.
            _subKey = separator < 0 ? string.Empty : keyName.Substring(separator + 1);
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": case "HKCU": _hive = Registry.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": case "HKLM": _hive = Registry.LocalMachine; break;
                default: throw new ArgumentException(string.Format("Unsupported registry hive: '{0}'", hiveName), "keyName");
            }
        }

        public bool IsMonitoring
        {
            get { return _thread != null; }
        }

        public void Start()
        {
            if (_thread != null) return;
            _stop = new ManualResetEvent(false);
            // The first read happens here on the caller's thread, so a missing key throws from
            // Start and no thread starts.
            var previous = ReadValues();
            _thread = new Thread(() => Monitor(previous, _stop)) { IsBackground = true, Name = "RegistryMonitor " + _subKey };
            _thread.Start();
        }

        public void Stop()
        {
            if (_thread == null) return;
            _stop.Set();
            // Joining from the polling thread itself, e.g. inside a RegChanged handler, would wait
            // forever, so that case only signals.
            if (_thread != Thread.CurrentThread) _thread.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Monitor(string previous, ManualResetEvent stop)
        {
            // WaitOne returns true once Stop sets the event, ending the loop; a 250 ms timeout
            // returns false and runs one poll.
            while (!stop.WaitOne(PollIntervalMs))
            {
                try
                {
                    var current = ReadValues();
                    if (current != previous)
                    {
                        previous = current;
                        // Raised on the polling thread, so the next poll waits until every handler
                        // returns.
                        RegChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    Error?.Invoke(this, new ErrorEventArgs(ex));
                    return;
                }
            }
        }

        /// <summary>The key's values as one text, to compare; a missing key is an error.</summary>
        private string ReadValues()
        {
            using (var key = _hive.OpenSubKey(_subKey))
            {
                if (key == null) throw new InvalidOperationException(string.Format("Registry key '{0}' not found", _subKey));
                // Names are sorted so the text does not depend on enumeration order, e.g. values
                // b=2 and a=1 give "a=1\nb=2"; values compare by their text.
                return string.Join("\n", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
            }
        }
    }
}
