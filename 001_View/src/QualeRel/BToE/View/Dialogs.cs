/*
 * Builds the tray menu's small fixed-size dialogs. DialogBox lays out a top-down panel, and each
 * subclass adds labels and at most one text row. In that row, OK hands the trimmed text to the
 * client and closes the box. Each box reads its current values from Program.ClientInstace.Service
 * in its constructor, so those service calls finish before the window is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QualeRel.BToE.View
{
    /// <summary>
    /// The small dialogs of the tray menu, opened by BToENotifications.OpenBox.
    /// </summary>
    public class DialogBox : Form
    {
        /// <summary>
        /// Controls stack top to bottom in the order they are added, inside a 10-pixel padding
        /// within the 320 by 150 client area.
        /// </summary>
        protected readonly FlowLayoutPanel Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };

        public DialogBox(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 150);
            Controls.Add(Panel);
        }

        protected Label AddLabel(string text)
        {
            // With MaximumSize height 0 and AutoSize on, the label wraps at 300 pixels and grows
            // only in height, as the long pairing help text needs.
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(300, 0) };
            Panel.Controls.Add(label);
            return label;
        }

        protected TextBox AddOkRow(string value, Action<string> ok)
        {
            var box = new TextBox { Text = value, Width = 200 };
            var button = new Button { Text = "OK" };
            // The text is trimmed before the callback, so " 1234 " arrives as "1234"; the box
            // closes only after the callback returns.
            button.Click += (s, e) => { ok(box.Text.Trim()); Close(); };
            // Pressing Enter in the text box clicks this same button.
            AcceptButton = button;
            Panel.Controls.Add(box);
            Panel.Controls.Add(button);
            return box;
        }
    }

    public class AboutBox : DialogBox
    {
        public AboutBox()
            : base(Properties.Resources.About)
        {
            var service = Program.ClientInstace.Service;
            // The version shown is the three SemVer parts joined with dots, e.g. 1.4.2.
            AddLabel(Properties.Resources.AppName + " " + ThisAssembly.Git.SemVer.Major + "." + ThisAssembly.Git.SemVer.Minor + "." + ThisAssembly.Git.SemVer.Patch);
            AddLabel("Service build: " + service.GetVersion().Build);
            var device = service.GetDeviceName();
            // BToEService returns an empty name while no phone is paired, which shows here as
            // "none".
            AddLabel("Paired device: " + (string.IsNullOrEmpty(device) ? "none" : device));
        }
    }

    public class PairCodeBox : DialogBox
    {
        public PairCodeBox()
            : base(Properties.Resources.EnterPairCode)
        {
            AddLabel("The pair code shown on the phone:");
            // The row starts with the stored pair code, and whatever is typed, even an empty text,
            // goes to Connect on OK.
            AddOkRow(Program.ClientInstace.Service.GetPairCode(), code => Program.ClientInstace.Connect(code));
        }
    }

    public class PairingHelpBox : DialogBox
    {
        public PairingHelpBox()
            : base(Properties.Resources.PairingHelp)
        {
            AddLabel("To pair with your phone, open the phone's BToE settings to see its pair code, " +
                     "then choose " + Properties.Resources.EnterPairCode + " in this menu and type the code. " +
                     "The PC and the phone must be on the same network.");
        }
    }

    public class TcpPortBox : DialogBox
    {
        public TcpPortBox()
            : base("TCP Port")
        {
            AddLabel("The phone's BToE TCP port:");
            // The port is shown as text and parsed back with int.Parse on OK, so "24800" reaches
            // Connect as 24800.
            AddOkRow(Program.ClientInstace.Service.GetTcpPort().ToString(), port => Program.ClientInstace.Connect(int.Parse(port)));
        }
    }
}
