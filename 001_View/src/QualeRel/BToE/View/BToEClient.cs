/*
 * Sits between a service proxy and a tray view. The service reports its state through SetState,
 * which turns it into one shared GuiStatus and pushes that to View, while the user's menu actions
 * come back through Connect and go on to Service. A Restarter, built from settings and started in
 * the constructor, raises BeforeReset and ExecutePass. Its handlers compare each reset reason with
 * the reason the previous run exited for, and cancel a repeated operation timeout instead of
 * resetting again. InitService must run before Connect or SetState, since both use Service. It
 * also starts the optional Citrix connector and the Lync PC audio manager, and Dispose takes these
 * down again.
 */
namespace QualeRel.BToE.View
{
    #region Uses

    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using log4net;
    using Service;
    using System.Threading.Tasks;
    using System.Threading;
    using Util;
    using Service.Util;

    using View.Util;
    using LyncPcAudio;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    #endregion

    public class BToEClient : IBToEServiceCallback , ILyncPcAudioSettings, IDisposable
    {
        #region Private fields

        private static ILog _log = LogUtil.GetLogger("client");
        private Restarter _restarter;

        /// <summary>
        /// Signalled only while the last handled state was Enabled. BeforeReset tests it with
        /// WaitOne(0), so a cancelled reset disables the service only if it is still enabled.
        /// </summary>
        private readonly ManualResetEvent _enabled = new ManualResetEvent(false);

        /// <summary>
        /// Placeholder {0} is the state text and {1} an optional second line. For example,
        /// ConnectedState with "" gives the resource text, a space, the state, a space and a
        /// newline.
        /// </summary>
        private string descriptionFormat = Properties.Resources.ACBToE + " {0} " + Environment.NewLine + "{1}";
        private readonly ManualResetEvent _isConnectedEvent = new ManualResetEvent(false);

        /// <summary>
        /// The reason from the latest BeforeReset, defaulting to Manual. ReleaseService reads it
        /// and skips Disable when the reason is OperationTimeout.
        /// </summary>
        private RestartReason _RestartResson = RestartReason.Manual;
        /// <summary>
        /// One instance is reused and changed on every SetState, so View gets the same object each
        /// time. Fields a state does not set keep their earlier values.
        /// </summary>
        private GuiStatus _guiStatus = new GuiStatus();
        private List<IObserver<GuiStatus>> _observers = new List<IObserver<GuiStatus>>();
        /// <summary>
        /// Cleared by InitService. The next SetState only sets it and enables the service.
        /// </summary>
        private  bool _initialized = false;

        private LyncPcAudioManager _lyncPcAudioManager;
        private CitrixConnector _citrixConnector;

        #endregion

        public IBToEService Service { get; private set; }

        public IView View { get; set; }
        /// <summary>
        /// Passed in from the previous run. The pair is cleared when the restarter reports a pass
        /// with the same description, and the reason alone is cleared when the first Enabled state
        /// follows a timeout.
        /// </summary>
        public RestartReason PreviousExitReason { get; private set; }
        public string PreviousDescription { get; private set; }

        #region Ctor
        /// <summary>
        /// Both handlers are attached before Start, so events from the first measurement are not
        /// missed.
        /// </summary>
        public BToEClient(RestartReason previousExitReason, string previousDescription)
        {
            PreviousExitReason = previousExitReason;
            PreviousDescription = previousDescription;

            _restarter = new Restarter(Properties.Settings.Default.MemoryLimitRatio, Properties.Settings.Default.MemMeasurePollInterval, Properties.Settings.Default.OperationTimeout);

            _restarter.BeforeReset += new EventHandler<ResetEventArgs>(_restarter_BeforeReset);
            _restarter.ExecutePass += new EventHandler<ExecutePassEventArg>(_restarter_ExecutePass);
            _restarter.Start();
        }
        #endregion

        #region Exe Pass / Before reset handlers

        /// <summary>
        /// A pass whose description matches the recorded previous failure counts as recovery. The
        /// reason goes back to Manual, so a later timeout no longer matches in BeforeReset and is
        /// allowed to reset.
        /// </summary>
        void _restarter_ExecutePass(object sender, ExecutePassEventArg e)
        {
            if (PreviousDescription == e.Description)
            {
                _log.Info(string.Format("_reStarter_ExecutePass Description = {0}", e.Description));
                _log.Info("Set PreviousExitReason to RestartReason.Manual");
                PreviousExitReason = RestartReason.Manual;
                PreviousDescription = null;
            }
        }

        /// <summary>
        /// Cancels a reset only when the new reason equals PreviousExitReason and is
        /// OperationTimeout. For example, if the last run ended on OperationTimeout and another
        /// timeout arrives, the reset is cancelled and the service is disabled if _enabled is set.
        /// Any other reason, or one that differs from the previous reason, lets the reset go ahead.
        /// </summary>
        void _restarter_BeforeReset(object sender, ResetEventArgs e)
        {
            _log.Info("_reStarter_BeforeReset reason =  " + e.RestartReason.ToString());
            _RestartResson = e.RestartReason;
            if (_RestartResson == PreviousExitReason)
            {
                if (_RestartResson == RestartReason.OperationTimeout)
                {
                    _log.Info("Cancel restart");
                    e.Cancel = true;
                    if (_enabled.WaitOne(0))
                    {
                        Disable();
                    }
                    else
                    {
                        _log.Info("Already disable - no need to disable");
                    }
                }
            }
        } 
        #endregion

        private void Disable()
        {
            _log.Info("Service.Disable()");
            Service.Disable();
        }

        #region View manipulate

        /// <summary>
        /// Setting _initialized to false first makes the next state callback enable the service
        /// rather than render. Subscribe registers this object for callbacks. Then the Citrix
        /// connector, which may end up null, and the audio manager are started, and the manager
        /// gets this object as its settings.
        /// </summary>
        public void InitService(IBToEService service)
        {
            _initialized = false;
            Service = service;

            _log.Info(string.Format("Build Version: {0}",Service.GetVersion().Build));
            _log.Info("Service.Subscribe");
            Service.Subscribe();

            RunCitrixSdk();

            _lyncPcAudioManager = new LyncPcAudioManager(this);
            if (_lyncPcAudioManager != null)
                _lyncPcAudioManager.Start();
           
        }

        /// <summary>
        /// With a pair code it pairs with a new phone. Otherwise it toggles by the menu text last
        /// sent to the view: EnableAction enables, and any other text, including the initial empty
        /// value, disables.
        /// </summary>
        public void Connect(string pairCode = null)
        {         
            if (pairCode != null)
            {
                _log.Info("ConnectToNewPhone: pairCode = " + pairCode);
                Service.ConnectToNewPhone(pairCode);
            }
            else if (_guiStatus.AllowedAction == Properties.Resources.EnableAction)
            {
                _log.Info("Connect: Service.Enable");
                Service.Enable();
            }
            else
            {
                Disable();
            }
        }

        public void Connect(int port)
        {
            _log.Info("ConnectToNewPort: port = " + port);
            Service.ConnectToNewPort(port);
        }

        /// <summary>
        /// After the first call, each call rebuilds _guiStatus from the state and sends it to View.
        /// A null state after the first call throws inside the try, which logs it, and the view is
        /// not updated.
        /// </summary>
        public void SetState(StateDC state)
        {
            try
            {
                _log.Info("SetState " + (state == null ? "unknown" : state.State.ToString()));

                if (!_initialized)
                {
                    _initialized = true;
                    Service.Enable();
                    return;
                }

                // Both are reset before the switch so they describe only this state. A state with
                // no case leaves the other fields unchanged but still clears these two.
                _enabled.Reset();
                _guiStatus.BalloonText = null;
                switch (state.State)
                {
                    case ServiceState.Enabled:
                        _enabled.Set();

                        _guiStatus.IsConnectionEnable = true;
                        _guiStatus.IsEnterPairCodeEnable = false;
                        _guiStatus.IsPhoneWebEnable = true;
                        _guiStatus.AllowedAction = Properties.Resources.DisableAction;
                        _guiStatus.Icon = Properties.Resources.BetterT16x16;

                        // The first Enabled after a timeout-caused exit clears that reason and
                        // shows an empty description instead of the connected text.
                        if (PreviousExitReason == RestartReason.OperationTimeout)
                        {
                            PreviousExitReason = RestartReason.Manual;
                            _guiStatus.Description = "";
                        }
                        else if (String.IsNullOrWhiteSpace(state.Ip))
                        {
                            _guiStatus.Description = String.Format(descriptionFormat, Properties.Resources.ConnectedState, "");
                        }
                        else
                        {
                            _guiStatus.Description = String.Format(descriptionFormat, (Properties.Resources.ConnectedState + "  to: " + state.Ip), "");
                            // The forced-auto-mode balloon can only appear when an IP was
                            // reported.
                            if (state.ForcedAutoMode)
                            {
                                _guiStatus.BalloonText = "PC and phone were already automatically paired so the manual pairing code is rejected";
                            }
                        }

                        if (_lyncPcAudioManager != null)
                            _lyncPcAudioManager.DeviceConnected(state.DeviceName);

                        _isConnectedEvent.Set();
                        break;
                    // The description uses the disconnected text and a check-network line with the
                    // inactive icon, while the action stays Disable.
                    case ServiceState.Connected:
                        _guiStatus.IsConnectionEnable = true;
                        _guiStatus.IsEnterPairCodeEnable = true;
                        _guiStatus.IsPhoneWebEnable = false;
                        _guiStatus.AllowedAction = Properties.Resources.DisableAction;
                        _guiStatus.Description = String.Format(descriptionFormat, Properties.Resources.DisconnectedState, Properties.Resources.CheckNetworkConnection);
                        _guiStatus.Icon = Properties.Resources.BetterT16x16_inactive_1;
                        if (_lyncPcAudioManager != null)
                            _lyncPcAudioManager.DeviceDisconnected();
                        break;
                    case ServiceState.Disabled:
                        _guiStatus.IsConnectionEnable = true;
                        _guiStatus.IsEnterPairCodeEnable = true;
                        _guiStatus.IsPhoneWebEnable = false;
                        _guiStatus.AllowedAction = Properties.Resources.EnableAction;
                        _guiStatus.Description = String.Format(descriptionFormat, Properties.Resources.DisableState, "");
                        _guiStatus.Icon = Properties.Resources.BetterT16x16_disable;
                        if (_lyncPcAudioManager != null)
                            _lyncPcAudioManager.DeviceDisconnected();
                        break;
                    // Idle and Searching show the disabled text and icon but keep the Disable
                    // action, so Connect disables from here.
                    case ServiceState.Idle:
                    case ServiceState.Searching:
                        _guiStatus.IsConnectionEnable = true;
                        _guiStatus.IsEnterPairCodeEnable = true;
                        _guiStatus.IsPhoneWebEnable = false;
                        _guiStatus.AllowedAction = Properties.Resources.DisableAction;
                        _guiStatus.Description = String.Format(descriptionFormat, Properties.Resources.DisableState, "");
                        _guiStatus.Icon = Properties.Resources.BetterT16x16_disable;
                        if (_lyncPcAudioManager != null)
                            _lyncPcAudioManager.DeviceDisconnected();
                        break;

                }

                // The connector's Enabled flag follows whether this state is Enabled.
                if (_citrixConnector != null)
                {
                    if (state.State == ServiceState.Enabled)
                        _citrixConnector.Enabled = true;
                    else
                        _citrixConnector.Enabled = false;
                    
                }
                
                // Copied even when null or empty. The view builds its phone web address from it.
                _guiStatus.LastknownIP = state.Ip;
                View.SetState(_guiStatus);
            }
            catch (Exception e)
            {
                _log.Error("Failed to set state", e);
            }
        }

        /// <summary>
        /// Runs GetLyncClientState through the restarter under the label "IsLyncSignedIn" and
        /// throws away the string it returns. The result is true unless Execute throws, and also
        /// true when there is no audio manager. A call longer than one second is only logged.
        /// </summary>
        public bool IsLyncSignedIn()
        {

            try
            {

                var start = DateTime.Now;
                if (_lyncPcAudioManager != null)
                {
                    _restarter.Execute<string>(() =>
                    {
                        return _lyncPcAudioManager.GetLyncClientState();
                    }, "IsLyncSignedIn");

                    if ((DateTime.Now - start).TotalSeconds > 1)
                    {
                        _log.Error("get State operation too long!");

                    }
                }

                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed ConnectToLyncClient", e);
                return false;
            }
        }

        /// <summary>
        /// Incoming audio control bytes are dropped when there is no audio manager.
        /// </summary>
        public void PcAudioControlMessageRecived(byte[] data)
        {
            if (_lyncPcAudioManager != null)
                _lyncPcAudioManager.LyncPcAudioMessageReceived(data);
        }

        /// <summary>
        /// Sends on a thread-pool task. A failure is logged as a warning and swallowed, so the
        /// returned task still completes without a fault.
        /// </summary>
        public Task PcAudioSendMessageAsync(byte[] data)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Service.PcAudioControlSendMessage(data);
                }
                catch (Exception e)
                {
                    _log.Warn("Service failed to send PcAudioMessage", e);
                }
            });     
        }

        /// <summary>
        /// Acts only when Service is an IChannel in the Opened state. It unsubscribes, then
        /// disables unless the last reset reason was OperationTimeout, which leaves the service
        /// enabled across a timeout reset.
        /// </summary>
        private void ReleaseService()
        {
            try
            {
                _log.Info("ReleaseService()");
                var c = Service as IChannel;
                if (c == null || c.State != CommunicationState.Opened)
                {
                    return;
                }

                _log.Info("Service.UnSubscribe");
                Service.UnSubscribe();

                if (_RestartResson != RestartReason.OperationTimeout)
                {
                    _log.Info("Service.Disable");
                    Service.Disable();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed on ReleaseService", e);
            }
        }

        /// <summary>
        /// Stops the Citrix connector and audio manager first. It unhooks the restarter before
        /// disposing it and releases the service last. View.Dispose sits outside the try, so it
        /// runs even if an earlier step throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_citrixConnector != null)
                    _citrixConnector.Dispose();

                if (_lyncPcAudioManager != null)
                    _lyncPcAudioManager.Stop();

                _log.Info("Dispose: ReStarter UnSubscribe events");
                // Removing with a new delegate works because delegates compare equal on target and
                // method.
                _restarter.BeforeReset -= new EventHandler<ResetEventArgs>(_restarter_BeforeReset);
                _restarter.ExecutePass -= new EventHandler<ExecutePassEventArg>(_restarter_ExecutePass);
                _restarter.Dispose();
                ReleaseService();
            }
            catch (Exception e)
            {
                _log.Error("Failed on dispose",e);
            }
                View.Dispose();
        }
        #endregion

        #region Callback

        #region Lync Handler

        /// <summary>
        /// Only logs the refresh status and changes no state.
        /// </summary>
        private void OnLyncRefreshed(object sender, LyncRefreshingEventArgs e)
        {
            _log.InfoFormat("LyncRefreshingEvent is refreshing, status = {0}", e.Status);

            if (e.Status == LyncState.Stopped)
            {
                _log.Info("_lyncGotRefresh set to true");
            }
        } 
        #endregion

        #endregion

        /// <summary>
        /// Create may return null. SetState and Dispose then skip the connector, and no refresh
        /// handler is attached.
        /// </summary>
        void RunCitrixSdk()
        {
            _log.Info("RunCitrixSdk enter");
            _citrixConnector = CitrixConnector.Create();
            if (_citrixConnector != null)
            {
                _log.Info("Sucessfuly created Citrix connector");
                _citrixConnector.OnLyncRefresh += OnLyncRefreshed;
            }
            else
                _log.Info("Citrix Connector not started");
        }

        #region ILyncPcAudioSettings

        /// <summary>
        /// Both settings callbacks do nothing here. Device changes reach the audio manager through
        /// SetState instead.
        /// </summary>
        public void DeviceConected(string deviceNAme)
        {
        }

        public void DeviceDisconnected()
        {
        }  
        #endregion
    }
}
