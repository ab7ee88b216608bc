/*
 * Tests pairing, enabling, port changes, keepalives and connection loss against one shared service
 * fixture. Each test receives the fixture through the "service" collection and resets it in its
 * constructor. Tests drive the service through the WCF proxy, then wait for what the phone printed
 * (PhoneSaw) and for states the service pushed to the recording client (Client.Next); both consume
 * whatever they pass over.
 */
using System.Threading;
using QualeRel.BToE.Service;
using Xunit;

namespace ServiceTests
{
    [Collection("service")]
    public class PairingTests
    {
        private readonly ServiceFixture _f;

        public PairingTests(ServiceFixture fixture)
        {
            _f = fixture;
            // xunit builds a new instance per test, so this Reset runs before every test and no
            // test depends on an earlier one's end state.
            _f.Reset();
        }

        /// <summary>
        /// Pairing with the phone's own code: the code reaches the phone in its STARTUP message,
        /// and the Enabled state carries the loopback address and the phone's name, with forced
        /// auto mode off.
        /// </summary>
        [Fact]
        public void ARightCodePairsAndReportsThePhone()
        {
            // Both queues are cleared so the STARTUP line and Enabled state found belong to this
            // pairing.
            _f.ClearPhoneLines();
            _f.Client.Clear();
            _f.Proxy.ConnectToNewPhone(_f.Phone.PairCode);
            Assert.Contains("payload: " + _f.Phone.PairCode, _f.PhoneSaw("RECEIVED STARTUP"));
            var state = _f.Client.Next(s => s.State == ServiceState.Enabled, 15);
            Assert.Equal("127.0.0.1", state.Ip);
            Assert.Equal("Test Phone", state.DeviceName);
            Assert.False(state.ForcedAutoMode);
            Assert.Equal("Test Phone", _f.Proxy.GetDeviceName());
            Assert.Equal(_f.Phone.PairCode, _f.Proxy.GetPairCode());
            // The service also asked the client at least once whether Lync is signed in.
            Assert.True(_f.Client.SignedInQuestions > 0);
        }

        /// <summary>
        /// The lower-cased code is refused: the phone sends status 9, the service reaches Disabled
        /// and its device name becomes empty.
        /// </summary>
        [Fact]
        public void AWrongCodeIsRefusedAndDisablesTheLink()
        {
            _f.Client.Clear();
            _f.Proxy.ConnectToNewPhone(_f.Phone.PairCode.ToLowerInvariant());
            _f.PhoneSaw("SENT PAIR_STR status=9");
            _f.Client.Next(s => s.State == ServiceState.Disabled, 15);
            Assert.Equal(string.Empty, _f.Proxy.GetDeviceName());
        }

        /// <summary>
        /// Disable drops the link and the phone notices; Enable pairs again. The port is then
        /// switched to a second phone and back, each switch ending in Enabled with that phone's
        /// name.
        /// </summary>
        [Fact]
        public void DisableEnableAndANewPortDoWhatTheySay()
        {
            _f.Pair();
            _f.Proxy.Disable();
            _f.Client.Next(s => s.State == ServiceState.Disabled);
            _f.PhoneSaw("service disconnected");

            _f.Proxy.Enable();
            _f.Client.Next(s => s.State == ServiceState.Enabled, 15);
            Assert.Equal("2.0.10.0", _f.Proxy.GetVersion().Build);

            // The phone moves to another port: the old link is lost, the new port pairs again.
            int oldPort = _f.Proxy.GetTcpPort();
            using (var moved = new BToE.Stubs.Phone.PhoneStandIn(ServiceFixture.FreePort(), "Moved Phone"))
            {
                // The moved phone's output is discarded so its lines never mix into PhoneLines.
                moved.Output = line => { };
                moved.Listen();
                _f.Proxy.ConnectToNewPort(moved.Port);
                var state = _f.Client.Next(s => s.State == ServiceState.Enabled && s.DeviceName == "Moved Phone", 15);
                Assert.Equal(moved.Port, _f.Proxy.GetTcpPort());
                // Switching back leaves the shared phone paired for the tests that follow.
                _f.Proxy.ConnectToNewPort(oldPort);
                _f.Client.Next(s => s.State == ServiceState.Enabled && s.DeviceName == "Test Phone", 15);
            }
        }

        /// <summary>
        /// Keepalives with versions 0 and 1 are acknowledged with the same version; version 7 gets
        /// no acknowledgement within half a second.
        /// </summary>
        [Fact]
        public void KeepalivesAreAcknowledgedByVersion()
        {
            _f.Pair();
            _f.ClearPhoneLines();
            _f.Phone.SendKeepalive(0);
            Assert.Contains("version=0", _f.PhoneSaw("RECEIVED KEEPALIVE"));
            _f.Phone.SendKeepalive(1);
            // Version 1 carries the heartbeat state: Failed (1) while the USB host sends no heartbeat yet.
            Assert.Contains("version=1", _f.PhoneSaw("RECEIVED KEEPALIVE status=1"));
            _f.ClearPhoneLines();
            _f.Phone.SendKeepalive(7);
            // The sleep gives an answer time to arrive; the lines are then checked without
            // consuming them.
            Thread.Sleep(500);
            Assert.DoesNotContain(_f.PhoneLines.ToArray(), l => l.Contains("RECEIVED KEEPALIVE") && l.Contains("version=7"));
        }

        [Fact]
        public void ALostPhoneIsWaitedForThenUnpaired()
        {
            _f.Pair();
            _f.Client.Clear();
            _f.ClearPhoneLines();
            // Back within TcpReconnectTimeout (4 s here): paired again without a state change.
            _f.Phone.Drop(1);
            _f.PhoneSaw("RECEIVED STARTUP", 15);
            // Checked right after STARTUP is seen, so the phone is paired again by then.
            Assert.True(_f.Service.Dispatcher.Phone.IsPaired);
            // Away for longer: unpaired, shown as network lost, then paired when it comes back.
            _f.Phone.Drop(8);
            _f.Client.Next(s => s.State == ServiceState.Connected, 15);
            // The drop outlasted the reconnect timeout, so the service has unpaired and reports
            // Connected.
            Assert.False(_f.Service.Dispatcher.Phone.IsPaired);
            _f.Client.Next(s => s.State == ServiceState.Enabled, 20);
        }
    }
}
