/*
 * Shows the client's state as a tray icon with a context menu and implements IView. The client
 * pushes a GuiStatus into SetState, which updates the icon, tooltip, balloon and which items are
 * enabled, and it records the last IP for the phone web link. Menu clicks go back to the client
 * through Program.ClientInstace or open dialog forms, with at most one open form per type. The
 * connect-on-startup item reads and edits a value under the current user's Run registry key.
 */
namespace QualeRel.BToE.View
{
    #region Uses

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using log4net;
    using Service.Util;
    using System.Diagnostics;
    using Microsoft.Win32;
    using Service;
    #endregion

    public class BToENotifications : IView, IDisposable
    {
        /// <summary>
        /// Name of the value under the Run key that holds the executable path.
        /// </summary>
        private const string _BTOE_KEY = "QualeRel.BToE";
        private static readonly ILog _log = LogUtil.GetLogger("notifications");
        private NotifyIcon _notify;
        private MenuItem _connectItem;
        private MenuItem _tcpItem;
        private MenuItem _enterPairCodeItem;
        private MenuItem _connectOnStartupItem;
        private MenuItem _phoneWebItem;
        /// <summary>
        /// Created if missing and opened once when the object is built. Both the constructor and
        /// the toggle handler use it.
        /// </summary>
        private RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        /// <summary>
        /// Open dialog forms. Each one is removed when its window closes.
        /// </summary>
        private List<Form> _bowxse = new List<Form>();
        
        private string _lastKnownIP = string.Empty;
        /// <summary>
        /// Main menu order: About, the enable/disable item, Enter Pair Code, Pairing Help,
        /// Configuration, Phone Web, Exit. The Configuration submenu holds Connect On Startup and
        /// TCP Port. The action, pair code and phone web items start disabled until the first
        /// SetState, and TCP Port until the first SetState that clears it.
        /// </summary>
        public BToENotifications()
        {
            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add(Properties.Resources.About, OpenBox<AboutBox>);
            _connectItem = menu.MenuItems.Add(Properties.Resources.DisableAction, ConnectClick);
            _enterPairCodeItem = menu.MenuItems.Add(Properties.Resources.EnterPairCode, OpenBox<PairCodeBox>);
            menu.MenuItems.Add(Properties.Resources.PairingHelp, OpenBox<PairingHelpBox>);
            var configuration = menu.MenuItems.Add(Properties.Resources.Configuration);            
            _connectOnStartupItem = configuration.MenuItems.Add(Properties.Resources.ConnectOnStartup, ConnectOnStartupClick);           
            _phoneWebItem = menu.MenuItems.Add(Properties.Resources.PhoneWeb, OpenWebpage);
            _tcpItem = configuration.MenuItems.Add("TCP Port", OpenBox<TcpPortBox>);
            menu.MenuItems.Add(Properties.Resources.Exit, ExitClick);

            // Checked only when the stored value equals this executable's path exactly. A missing
            // value returns null and leaves the item unchecked.
            _connectOnStartupItem.Checked = Application.ExecutablePath.Equals(rkApp.GetValue(_BTOE_KEY));

            _notify = new NotifyIcon();
            _notify.Icon = Properties.Resources.BetterT16x16_disable;
            _notify.Text = Properties.Resources.AppName;
            _notify.ContextMenu = menu;
            _connectItem.Enabled = false;
            _enterPairCodeItem.Enabled = false;
            _phoneWebItem.Enabled = false;
            _notify.Visible = true;
            _notify.MouseUp += new MouseEventHandler(_notify_MouseUp);
        }

        #region Callbacks

        /// <summary>
        /// Toggles the check first, then writes the path or deletes the value. Passing false to
        /// DeleteValue means no exception when the value is already absent.
        /// </summary>
        private void ConnectOnStartupClick(object sender, EventArgs e)
        {
            _connectOnStartupItem.Checked = !_connectOnStartupItem.Checked;
            _log.Info("User ConnectOnStartupClick Checked = " + _connectOnStartupItem.Checked.ToString());
            if (_connectOnStartupItem.Checked)
            {
                rkApp.SetValue(_BTOE_KEY,Application.ExecutablePath.ToString());
            }
            else
            {
                rkApp.DeleteValue(_BTOE_KEY,false);
            }
        }
    
        /// <summary>
        /// Reuses an open form of type T. Clicking About twice focuses the first box instead of
        /// opening a second one. Because a closed form is removed from the list, the next click
        /// builds a fresh one.
        /// </summary>
        public void OpenBox<T>(object sender, EventArgs e)where T:Form,new()
        {
            Form box = _bowxse.OfType<T>().FirstOrDefault();

            if (box == null)
            {
                box = new T();
                box.Show();
                box.FormClosed+=((s,e1)=>{_bowxse.Remove(box);});
                _bowxse.Add(box);
            }
            else
            {
                box.Focus();
            }
        }


        void ExitClick(object sender, EventArgs e)
        {
            _log.Info("User ExitClick");
            Application.Exit();
        }

        void ConnectClick(object sender, EventArgs e)
        {
            _log.Info("User ConnectClick");
            // No pair code is passed, so the client enables or disables based on this item's
            // current text.
            Program.ClientInstace.Connect();
        }

        private void OpenWebpage(object sender, EventArgs e)
        {
            _log.Info("User Open Webpage");
            Process.Start("http://" + _lastKnownIP.Split(':').First());
        }

        /// <summary>
        /// A left click opens the same context menu through NotifyIcon's non-public
        /// ShowContextMenu, found by reflection, since the menu normally opens only on a right
        /// click.
        /// </summary>
        void _notify_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                _log.Info("l_notify_MouseUp MouseButtons.Left");
                Type t = typeof(NotifyIcon);
                var m = t.GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                m.Invoke(_notify, null); 
                                 
            }
        }
      #endregion
        /// <summary>
        /// Logs the old values, then applies the new state. A balloon shows for 3000 ms only when
        /// its text is not blank. The TCP and pair-code items share one enable flag.
        /// </summary>
        public void SetState(GuiStatus state)
        {
            _log.Info("SetState : " + state);
            _log.Info(string.Format("previous values: _notify.Text={0} _connectItem.Text={1}, _connectItem.Enabled={2}, _tcpItem.Enabled={3}, _phoneWebItem.Enabled={4}, _lastKnownIp={5}",
                _notify.Text, _connectItem.Text, _connectItem.Enabled, _tcpItem.Enabled,_phoneWebItem.Enabled,_lastKnownIP));
            _notify.Text = state.Description;
            if (!string.IsNullOrWhiteSpace(state.BalloonText))
            {
                _notify.ShowBalloonTip(3000, "ValbeVex BToE", state.BalloonText, ToolTipIcon.None);
            }
            _lastKnownIP = state.LastknownIP;
            _notify.Icon = state.Icon;

            _connectItem.Text = state.AllowedAction;
            _connectItem.Enabled = state.IsConnectionEnable;
            _tcpItem.Enabled = _enterPairCodeItem.Enabled = state.IsEnterPairCodeEnable;
            _phoneWebItem.Enabled = state.IsPhoneWebEnable;
        }

        /// <summary>
        /// Disposes only the tray icon, which removes it from the tray.
        /// </summary>
        public void Dispose()
        {
            _log.Info("Dispose");
            _notify.Dispose();          
        }
    }
}
