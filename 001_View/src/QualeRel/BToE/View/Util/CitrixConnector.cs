/*
 * Detects a Citrix ICA session from the SESSIONNAME variable and, only there, polls the running
 * processes once a second for one named lync. It raises an event when that process appears or
 * disappears between two polls. Create returns null outside such a session, and callers must
 * switch polling on through Enabled.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace QualeRel.BToE.View.Util
{
    public enum LyncState
    {
        Running,
        Stopped
    }

    public class LyncRefreshingEventArgs : EventArgs
    {
        public LyncRefreshingEventArgs(LyncState status)
        {
            Status = status;
        }

        public LyncState Status { get; private set; }
    }

    /// <summary>
    /// Made only inside a Citrix ICA session (SESSIONNAME "ICA..."). While Enabled it checks once a
    /// second whether a process named lync runs, and raises OnLyncRefresh when that changes.
    /// </summary>
    public class CitrixConnector : IDisposable
    {
        private readonly Timer _timer = new Timer(1000);
        /// <summary>
        /// Null until the first poll, so the first poll only records a state and raises nothing.
        /// </summary>
        private LyncState? _lastState;

        private CitrixConnector()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Poll and the
            // OnLyncRefresh handlers run off the UI thread.
            _timer.Elapsed += (s, e) => Poll();
        }

        public event EventHandler<LyncRefreshingEventArgs> OnLyncRefresh;

        public bool Enabled
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        public static CitrixConnector Create()
        {
            var session = Environment.GetEnvironmentVariable("SESSIONNAME");
            return session != null && session.StartsWith("ICA", StringComparison.OrdinalIgnoreCase) ? new CitrixConnector() : null;
        }

        private void Poll()
        {
            var state = Process.GetProcessesByName("lync").Length > 0 ? LyncState.Running : LyncState.Stopped;
            // Example: Stopped then Running raises once with Running; Running then Running raises
            // nothing.
            var changed = _lastState.HasValue && _lastState.Value != state;
            _lastState = state;
            if (changed && OnLyncRefresh != null)
            {
                OnLyncRefresh(this, new LyncRefreshingEventArgs(state));
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
