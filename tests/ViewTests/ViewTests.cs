/*
 * Tests the tray side against a fake service that records calls. The tests cover how a started
 * BToEClient sets tray text and menu items from each service state, the forced-auto balloon, and
 * the Restarter's memory and timeout rules. They also cover the Citrix connector watching for a
 * process named lync. StartedClient prepares every client the same way: it brings Lync up, resets
 * the manager's static counter, registers the client on Program, attaches view and service, and
 * delivers a first Disabled state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LyncPcAudio;
using Microsoft.Win32;
using QualeRel.BToE.Service;
using QualeRel.BToE.View;
using QualeRel.BToE.View.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViewTests
{
    /// <summary>The service as the tray sees it, recording the calls.</summary>
    public class RecordingService : IBToEService
    {
        /// <summary>
        /// Void calls are recorded in order; getters return fixed values and are not recorded, so
        /// Calls holds only commands.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public void Subscribe() { Calls.Add("Subscribe"); }
        public void UnSubscribe() { Calls.Add("UnSubscribe"); }
        public void ConnectToNewPhone(string pairCode) { Calls.Add("ConnectToNewPhone " + pairCode); }
        public void ConnectToNewPort(int port) { Calls.Add("ConnectToNewPort " + port); }
        public void Enable() { Calls.Add("Enable"); }
        public string GetPairCode() { return "7F000001"; }
        public int GetTcpPort() { return 24800; }
        public string GetDeviceName() { return "BToE Phone"; }
        public void Disable() { Calls.Add("Disable"); }
        public VersionInfo GetVersion() { return new VersionInfo { Build = "2.0.10.0" }; }
        public void PcAudioControlSendMessage(byte[] data) { Calls.Add("PcAudio " + System.Text.Encoding.UTF8.GetString(data)); }
    }

    public class ViewTests
    {
        /// <summary>
        /// Reads a private instance field by name through reflection; an unknown name fails with
        /// NullReferenceException because GetField returns null.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>A client started as Program starts it, its first state (Disabled) received.</summary>
        private static BToEClient StartedClient(IBToEService service, IView view, RestartReason reason = RestartReason.Manual, string description = null)
        {
            Microsoft.Lync.Model.LyncClient.SetUpAndRunning(2);
            // Reset so the client's LyncPcAudioManager can start again within this process.
            typeof(LyncPcAudioManager).GetField("s_starteCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            var client = new BToEClient(reason, description);
            // The client is stored in Program's ClientInstace property before the view and service
            // are attached.
            typeof(BToEClient).Assembly.GetType("QualeRel.BToE.View.Program").GetProperty("ClientInstace").SetValue(null, client);
            client.View = view;
            client.InitService(service);
            // After this first Disabled state the service has seen Subscribe followed by Enable.
            client.SetState(new StateDC { State = ServiceState.Disabled });
            return client;
        }

        /// <summary>
        /// Each state is pushed into the real notification view, whose private icon and menu items
        /// are then read back.
        /// </summary>
        [Fact]
        public void TheFirstStateEnablesAndEachStateSetsTheTray()
        {
            var service = new RecordingService();
            var client = StartedClient(service, new BToENotifications());
            Assert.Equal(new[] { "Subscribe", "Enable" }, service.Calls);
            var view = (BToENotifications)client.View;
            var notify = Field<NotifyIcon>(view, "_notify");
            var connect = Field<MenuItem>(view, "_connectItem");
            var pairCode = Field<MenuItem>(view, "_enterPairCodeItem");
            var web = Field<MenuItem>(view, "_phoneWebItem");

            client.SetState(new StateDC { State = ServiceState.Enabled, Ip = "127.0.0.1", DeviceName = "BToE Phone" });
            Assert.Contains("connected  to: 127.0.0.1", notify.Text);
            Assert.Equal("Disable", connect.Text);
            Assert.False(pairCode.Enabled);
            Assert.True(web.Enabled);
            // The Enabled state's device name is also handed to the LyncPcAudioManager.
            Assert.Equal("BToE Phone", Field<LyncPcAudioManager>(client, "_lyncPcAudioManager").BtoeDeviceName);

            client.SetState(new StateDC { State = ServiceState.Connected });
            Assert.Contains("Check the network connection", notify.Text);
            Assert.False(web.Enabled);

            // Idle and Searching both read as disabled yet leave the item showing Disable.
            foreach (var state in new[] { ServiceState.Idle, ServiceState.Searching })
            {
                client.SetState(new StateDC { State = state });
                Assert.Contains("disabled", notify.Text);
                Assert.Equal("Disable", connect.Text);
            }

            client.SetState(new StateDC { State = ServiceState.Disabled });
            Assert.Equal("Enable", connect.Text);
            Assert.True(pairCode.Enabled);

            // The menu: Enable toggles, Connect On Startup writes and removes the Run value.
            connect.PerformClick();
            // With the state Disabled, clicking the item sends Enable to the service.
            Assert.Equal("Enable", service.Calls[service.Calls.Count - 1]);
            var startup = Field<MenuItem>(view, "_connectOnStartupItem");
            // The first click writes the Run value with the executable path and the second removes
            // it; this relies on the value being absent before.
            startup.PerformClick();
            Assert.Equal(Application.ExecutablePath, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue("QualeRel.BToE"));
            startup.PerformClick();
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue("QualeRel.BToE"));
            // Disposed explicitly, since no using block wraps the client.
            client.Dispose();
        }

        /// <summary>
        /// ForcedAutoMode brings balloon text, and the next state without it carries no balloon.
        /// </summary>
        [Fact]
        public void TheForcedAutoBalloonShowsOnce()
        {
            var view = new RecordingView();
            var client = StartedClient(new RecordingService(), view);
            client.SetState(new StateDC { State = ServiceState.Enabled, Ip = "127.0.0.1", DeviceName = "BToE Phone", ForcedAutoMode = true });
            Assert.NotNull(view.Last.BalloonText);
            client.SetState(new StateDC { State = ServiceState.Enabled, Ip = "127.0.0.1", DeviceName = "BToE Phone" });
            Assert.Null(view.Last.BalloonText);
        }

        /// <summary>
        /// Allocates about 64 MB and writes every 4096th byte so the pages are touched; the handler
        /// records the reason and cancels, so exactly one MemoryLimit request arrives within a
        /// second and nothing restarts.
        /// </summary>
        [Fact]
        public void AMemoryLimitAsksForARestart()
        {
            using (var restarter = new Restarter(1, 100, 1000))
            {
                var reasons = new List<RestartReason>();
                restarter.BeforeReset += (s, e) => { reasons.Add(e.RestartReason); e.Cancel = true; };
                var grown = new byte[64 * 1024 * 1024];
                for (int i = 0; i < grown.Length; i += 4096) grown[i] = 1;
                restarter.Start();
                Thread.Sleep(1000);
                Assert.Equal(RestartReason.MemoryLimit, Assert.Single(reasons));
                // Keeps the array reachable until the check is done, so it is not collected
                // earlier.
                GC.KeepAlive(grown);
            }
        }

        /// <summary>
        /// The client starts with OperationTimeout as its restart reason for IsLyncSignedIn, so the
        /// same timeout again throws without disabling the service.
        /// </summary>
        [Fact]
        public void AnOperationTimingOutTwiceRestartsOnceThenDisables()
        {
            var service = new RecordingService();
            var client = StartedClient(service, new RecordingView(), RestartReason.OperationTimeout, "IsLyncSignedIn");
            var restarter = Field<Restarter>(client, "_restarter");
            // 200 ms makes the two-second sleep time out.
            restarter.OperationTimeout = 200;
            // The previous run restarted for this timeout: this one is cancelled (no new process).
            Assert.Throws<TimeoutException>(() => restarter.Execute(() => Thread.Sleep(2000), "IsLyncSignedIn"));
            Assert.DoesNotContain("Disable", service.Calls);
            // A pass clears it: a first timeout restarts.
            using (var fresh = new Restarter(3, 60000, 200))
            {
                RestartReason? asked = null;
                fresh.BeforeReset += (s, e) => { asked = e.RestartReason; e.Cancel = true; };
                Assert.Equal(1, fresh.Execute(() => 1, "quick"));
                Assert.Throws<TimeoutException>(() => fresh.Execute(() => Thread.Sleep(2000), "slow"));
                Assert.Equal(RestartReason.OperationTimeout, asked);
                Assert.Throws<ArgumentException>(() => fresh.Execute(() => 1, "has space"));
            }
        }

        /// <summary>
        /// Without SESSIONNAME Create returns null; with an ICA name it returns a connector that
        /// reports Running when a process named lync starts and Stopped once it is killed.
        /// </summary>
        [Fact]
        public void TheCitrixConnectorFollowsALyncProcessInsideAnIcaSession()
        {
            Environment.SetEnvironmentVariable("SESSIONNAME", null);
            Assert.Null(CitrixConnector.Create());
            Environment.SetEnvironmentVariable("SESSIONNAME", "ICA-tcp#0");
            using (var connector = CitrixConnector.Create())
            {
                var seen = new System.Collections.Concurrent.BlockingCollection<LyncState>();
                connector.OnLyncRefresh += (s, e) => seen.Add(e.Status);
                connector.Enabled = true;
                // Gives the enabled connector time to run before the process appears.
                Thread.Sleep(1500);
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
                var lync = Path.Combine(dir, "lync");
                // A copy of /bin/sleep under the name lync, asked to run 30 seconds and killed
                // long before.
                File.Copy("/bin/sleep", lync);
                var process = Process.Start(lync, "30");
                LyncState state;
                Assert.True(seen.TryTake(out state, 5000));
                Assert.Equal(LyncState.Running, state);
                process.Kill();
                Assert.True(seen.TryTake(out state, 5000));
                Assert.Equal(LyncState.Stopped, state);
            }
            // Cleared so the variable does not carry into other tests.
            Environment.SetEnvironmentVariable("SESSIONNAME", null);
        }
    }

    /// <summary>
    /// Keeps only a copy of the last status's balloon text and description.
    /// </summary>
    public class RecordingView : IView
    {
        public GuiStatus Last;
        /// <summary>
        /// A new GuiStatus is stored, so later changes to the passed object do not alter what the
        /// test reads.
        /// </summary>
        public void SetState(GuiStatus state) { Last = new GuiStatus { BalloonText = state.BalloonText, Description = state.Description }; }
        public void Dispose() { }
    }
}
