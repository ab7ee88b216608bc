/*
 * Entry point of the client. It allows one instance per user through a named mutex, or on a
 * restart takes over from the previous process. It then builds the client, connects it to the
 * service in the background and runs the Windows Forms message loop until exit. A pool task takes
 * the mutex, sets _MutexReflection once it holds it, and keeps it until _MutexRelease is set, so
 * the mutex is held for the life of Main. When arguments are present they are the ones Restarter
 * passes: the reason, the description and the old process id.
 */
using QualeRel.BToE.Service.Util;
using log4net;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QualeRel.BToE.View
{
    internal static class Program
    {
        /// <summary>
        /// Set by the mutex task once the named mutex is held. Main waits on it to decide whether
        /// another instance owns the mutex.
        /// </summary>
        private static readonly ManualResetEvent _MutexReflection = new ManualResetEvent(false);
        /// <summary>
        /// Set by ReleaseMutex. Until then the mutex task keeps the named mutex, because a Mutex
        /// must be released on the thread that acquired it.
        /// </summary>
        private static readonly ManualResetEvent _MutexRelease = new ManualResetEvent(false);
        private static ILog _log;

        public static BToEClient ClientInstace { get; private set; }

        [STAThread]
        private static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            // Makes the process id available to log patterns as the "pid" property, which tells an
            // old and a restarted instance apart.
            log4net.GlobalContext.Properties["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id;
            _log = LogUtil.GetLogger("QualeRel.BToE.View.Program");
            var appDomain = AppDomain.CurrentDomain;
            var strExeFilePath = appDomain.BaseDirectory + appDomain.FriendlyName;
            _log.Info(string.Format("Hello [PID={0}]: {1} {2}", System.Diagnostics.Process.GetCurrentProcess().Id, strExeFilePath, string.Join(" ", args)));
            // Unhandled exceptions on the UI thread are logged and shown, then the application
            // exits.
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            try
            {
                var thSingleInstance = Task.Factory.StartNew(() =>
                {
                    // The name includes the user name, so the limit is one instance per user.
                    Mutex mutex = new Mutex(false, "QualeRel.BToE.View " + System.Environment.UserName);
                    if (mutex != null)
                    {
                        mutex.WaitOne();
                        _MutexReflection.Set();
                        _MutexRelease.WaitOne();
                        mutex.ReleaseMutex();
                        mutex.Dispose();
                        mutex = null;
                    }
                });
                // A manual start (no arguments) waits only 1 second. If it does not get the mutex,
                // another instance of this user holds it, and this one shows an error and quits.
                if (args.Length == 0 && !_MutexReflection.WaitOne(TimeSpan.FromSeconds(1), false))
                {
                    _log.Fatal("AnotherInstanceIsRunning");
                    ErrorBox.Show(Properties.Resources.AnotherInstanceIsRunning, Properties.Resources.BToEError);
                    return;
                }
                else if (args.Length != 0 && !_MutexReflection.WaitOne(TimeSpan.FromSeconds(5), false))
                {
                    // On a restart the old process may still be shutting down, so up to 5 seconds
                    // are allowed. After that it is killed by the id in the third argument, and
                    // startup carries on whether or not the kill worked.
                    var prevPID = int.Parse(args[2]);
                    _log.Error(string.Format("Kill previous application (PID={0})", prevPID));
                    try
                    {
                        System.Diagnostics.Process.GetProcessById(prevPID).Kill();
                        // Sweeps the tray so the icon of the killed process does not linger.
                        SystemTryRefrasher.RefreshTray();
                    }
                    catch(Exception ex)
                    {
                        _log.Error(string.Format("Failed to kill old process PID={0}", prevPID), ex);
                    }
                }
                System.Windows.Forms.Application.EnableVisualStyles();

                // For example, the arguments "MemoryLimit emptyDescriptin 4321" give the reason
                // MemoryLimit and postArg "emptyDescriptin"; the old PID 4321 was read above.
                RestartReason restartReason = (args.Length == 0 ? RestartReason.Manual : (RestartReason)Enum.Parse(typeof(RestartReason), args[0]));
                var postArg = args.Skip(1).FirstOrDefault();
                var bToEClient = new BToEClient(restartReason, postArg);
                ClientInstace = bToEClient;
                // The client is disposed when the message loop ends, before the finally block
                // releases the mutex.
                using (bToEClient)
                {
                    ClientInstace.View = new BToENotifications();
                    var thConnectToService = new Task(() =>
                    {
                        // Up to 60 attempts, each after a 1-second pause, so the service gets
                        // about a minute to respond. The first successful InitService breaks out
                        // of the loop.
                        for (int retry = 0; retry < 60; retry++)
                        {
                            Thread.Sleep(1 * 1000);
                            try
                            {
                                _log.InfoFormat("attemting to contact service");
                                // The client itself receives the service's callbacks, and
                                // "b2gClient" names the endpoint in the application configuration.
                                var callback = new DuplexChannelFactory<Service.IBToEService>(ClientInstace, "b2gClient");
                                Service.IBToEService _proxy = callback.CreateChannel();
                                ClientInstace.InitService(_proxy);
                            }
                            catch (Exception)
                            {
                                _log.WarnFormat("failed to contact service try {0}", retry);
                                continue;
                            }
                            break;
                        }
                    });
                    // Runs only if the task faults with an exception the loop did not catch. It
                    // shows the error and ends the message loop.
                    thConnectToService.ContinueWith((t) =>
                    {
                        _log.Fatal("Crash : ", t.Exception);
                        ErrorBox.Show(Properties.Resources.ServiceNotResponding, Properties.Resources.BToEError);
                        System.Windows.Forms.Application.Exit();
                    }, TaskContinuationOptions.OnlyOnFaulted);
                    thConnectToService.Start();
                    // Runs with no main form and blocks until Application.Exit is called, for
                    // example by Restarter or by the exception handlers.
                    System.Windows.Forms.Application.Run();

                }
            }
            catch (CommunicationObjectFaultedException cofEx)
            {
                // A faulted service channel that reaches this point gets its own "not responding"
                // message.
                _log.Fatal("Crash : ", cofEx);
                ErrorBox.Show(Properties.Resources.ServiceNotResponding, Properties.Resources.BToEError);
            }
            catch (Exception ex)
            {
                _log.Fatal("Crash : ", ex);
                ErrorBox.Show(Properties.Resources.UnexpectedError, Properties.Resources.BToEError);
            }
            finally
            {
                // Runs on every exit path, including the early return, so the mutex task can
                // release the named mutex for a successor.
                ReleaseMutex();
                _log.Info("Exit");
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            _log.Fatal("Crash : ", e.Exception);
            ErrorBox.Show(Properties.Resources.UnexpectedError, Properties.Resources.BToEError);
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// This method only signals; the actual release happens on the mutex task's thread.
        /// </summary>
        public static void ReleaseMutex()
        {
            _log.Debug("mutex.ReleaseMutex");
            _MutexRelease.Set();
        }
    }
}
