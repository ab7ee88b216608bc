/*
 * Two paths lead to Restart: the memory check on a timer thread, and Execute after two timeouts.
 * Restart raises BeforeReset, launches a new copy of this executable with the reason, description
 * and current PID as arguments, and exits the message loop. A lock plus the _restarting flag let
 * only one restart go ahead. Memory checks run only after Start is called, while Execute works
 * without it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using QualeRel.BToE.Service.Util;
using log4net;

namespace QualeRel.BToE.View
{
    /// <summary>
    /// Restarts the application when private memory grows past a multiple of its start-up size, and
    /// runs operations with one retry on timeout.
    /// </summary>
    public class Restarter : IDisposable
    {
        private long _initialMemory;
        private bool _restarting;
        private System.Timers.Timer _PollingTimer = new System.Timers.Timer(); // use System.Timers.
        private object _restartLock = new object();

        private static ILog _log = LogUtil.GetLogger("QualeRel.BToE.ReStarter");

        public event EventHandler<ResetEventArgs> BeforeReset;
        public event EventHandler<ExecutePassEventArg> ExecutePass;

        public int MemMeasurePollInterval { get; set; }
        public int MemoryLimitRatio { get; set; }
        public int OperationTimeout { get; set; }

        /// <summary>
        /// The baseline memory is captured here, so the limit scales with memory use at
        /// construction time. The poll interval and the timeout are in milliseconds, as
        /// Timer.Interval and Task.Wait take them.
        /// </summary>
        public Restarter(int memoryLimitRatio, int memoryMeasurePollInterval, int operationTimeout)
        {
            _initialMemory = Process.GetCurrentProcess().PrivateMemorySize64;
            MemMeasurePollInterval = memoryMeasurePollInterval;
            MemoryLimitRatio = memoryLimitRatio;
            OperationTimeout = operationTimeout;
            _PollingTimer.Elapsed += _PollingTimer_Elapsed;
            _log.Info(string.Format("Welcome ReStarter( MemoryLimitRatio = {0},  memMeasurePollInterval = {1}, operationTimeout = {2})",
                                    memoryLimitRatio, memoryMeasurePollInterval, operationTimeout));
        }

        /// <summary>
        /// Raised on a thread-pool thread at each timer tick.
        /// </summary>
        void _PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var currentMemory = Process.GetCurrentProcess().PrivateMemorySize64;
            // For example, a 40 MB start with a ratio of 3 gives a 120 MB limit. The first tick at
            // or above 120 MB stops the timer and restarts.
            var memoryLimit = MemoryLimitRatio * _initialMemory;
            if (currentMemory >= memoryLimit)
            {
                _log.Warn("MemoryLimit Reached : " +
                          "PrivateMemorySize64 = " + currentMemory/1024 + "KB, " +
                          "MemoryLimitKB = " + memoryLimit/1024 + "KB," +
                          "( MemoryLimitRatio = " + MemoryLimitRatio + ")");
                // The timer stops first so later ticks cannot trigger again. If a BeforeReset
                // handler cancels, memory is not checked any more.
                _PollingTimer.Stop();
                Restart(RestartReason.MemoryLimit,"");
            }
        }

        private void Restart(RestartReason reason, string description)
        {
            // The placeholder keeps a token between the reason and the PID. With an empty
            // description the PID would shift from the third argument, where Program reads it, to
            // the second.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = "emptyDescriptin";
            }

            _log.Debug(string.Format("Restart procedure starting reason = {0}, description = {1}", reason, description));

            var restartArgs = new ResetEventArgs(reason);

            // The lock serialises the timer thread and Execute callers. Once _restarting is set,
            // later calls return at once.
            lock (_restartLock)
            {
                if (_restarting)
                {
                    _log.Info("Already restarting");
                    return;
                }

                // Handlers run inside the lock and may set Cancel. A cancelled restart leaves
                // _restarting false, so a later trigger tries again.
                if (BeforeReset != null)
                    BeforeReset(this, restartArgs);

                _log.Info(string.Format("Restart: restartArgs.RestartReason ={0},  restartArgs.Cancel = {1} ", restartArgs.RestartReason, restartArgs.Cancel ));
                if (!restartArgs.Cancel)
                {
                    _restarting = true;
                    var ps = new Process();
                    var appDomain = AppDomain.CurrentDomain;
                    ps.StartInfo.FileName = appDomain.BaseDirectory + appDomain.FriendlyName;
                    int pid = Process.GetCurrentProcess().Id;
                    // The arguments are space-separated, which is why Execute rejects descriptions
                    // that contain spaces; for example "OperationTimeout Connect 4321".
                    ps.StartInfo.Arguments = string.Format("{0} {1} {2}", reason.ToString(), description,pid);
                    _log.Info(string.Format("Start Application: {0} {1} {2}" , ps.StartInfo.FileName, ps.StartInfo.Arguments,pid));
                    // The new process waits for this one's mutex and kills this PID if it has not
                    // ended within 5 seconds.
                    ps.Start();

                    _log.Info("Terminate current Application");
                    // Ends Application.Run in Program; Main's finally block then releases the
                    // mutex for the new process.
                    System.Windows.Forms.Application.Exit();
                    _log.Info("After Exit");
                }
            }
        }

        public void Start()
        {
            _log.Info("Start() - " +
                      "PrivateMemorySize64 = " + _initialMemory / 1024 + "KB, " +
                      "MemoryLimitKB = " + MemoryLimitRatio * _initialMemory / 1024 + "KB," +
                      "( MemoryLimitRatio = " + MemoryLimitRatio + ")");
            _PollingTimer.Interval = MemMeasurePollInterval;
            _PollingTimer.Start();
        }

        /// <summary>
        /// Runs action on a pool task and waits OperationTimeout milliseconds. On a timeout it
        /// starts a second task and waits again; the first task is not stopped and keeps running.
        /// An exception thrown by action comes out of Wait as an AggregateException. On success
        /// ExecutePass is raised and the task's result is returned.
        /// </summary>
        public T Execute<T>(Func<T> action, string description)
        {
            // The description becomes a command-line argument on restart, so it must be a single
            // token.
            if (description.Contains(' '))
            {
                throw new ArgumentException(string.Format("description ({0}) can't have space", description));
            }

            bool pass = true;
            var task = new TaskFactory().StartNew(action);
            if (!task.Wait(OperationTimeout))
            {
                /* Lets give 1 more try */
                pass = false;
                _log.Warn(
                    string.Format("Operation timeout (First try - Lets try again): action={0}, description={1}",
                                  action.ToString(), description ?? ""));
                task = new TaskFactory().StartNew(action);
                if (!task.Wait(OperationTimeout))
                {
                    _log.Error(
                        string.Format("Operation timeout (Second try - Do restart): action={0}, description={1}",
                                      action.ToString(), description ?? ""));
                    // Restarts (unless a BeforeReset handler cancels), then throws after two
                    // timeouts, so the total wait is up to twice OperationTimeout.
                    Restart(RestartReason.OperationTimeout, description);
                    throw new TimeoutException();
                }
                pass = true;
                _log.Info(string.Format("Pass Second try: action={0}, description={1}", action.ToString(), description ?? ""));
            }

            if (pass && ExecutePass != null)
            {
                ExecutePass(this, new ExecutePassEventArg(description));
            }

            return task.Result;
        }

        /// <summary>
        /// Wraps an Action in a function that returns null, so it takes the same retry, restart and
        /// event path.
        /// </summary>
        public void Execute(Action action, string description)
        {
            Execute<Object>((() => { action(); return null; }), description);
        }
        
        /// <summary>
        /// Only the polling timer is released.
        /// </summary>
        public void Dispose()
        {
            if (_PollingTimer != null) _PollingTimer.Dispose();
        }

    }
}
