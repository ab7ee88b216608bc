using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BToE.Stubs.Phone;
using QualeRel.BToE.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceTests
{
    /// <summary>
    /// One service per test run (the bus library holds one set of callbacks), hosted as the host
    /// does on net.tcp, one subscribed WCF client, and the phone stand-in on 127.0.0.1.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            // Shorter times than app.config's, set before the service's workers read them.
            SetSetting("FirstHbTimeout", 2500);
            SetSetting("SecondHbTimeout", 5000);
            SetSetting("HbIntervalSec", 1);
            SetSetting("GruuIntervalSec", 2);
            SetSetting("TcpReconnectTimeout", 4000);
            // The bus stand-in plays these USB host requests once on each connect: a HID request
            // (answered by the HID emulator) and a 41-byte request that is not a heartbeat (sent to the phone).
            var requests = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllLines(requests, new[] { HidRequest, ForwardedRequest });
            Environment.SetEnvironmentVariable("BTOE_USB_HOST_REQUESTS", requests);
            log4net.Config.BasicConfigurator.Configure(Log);
            Service = new BToEService();
            var address = "net.tcp://localhost:" + FreePort() + "/BToEService";
            Host = new ServiceHost(Service);
            Host.AddServiceEndpoint(typeof(IBToEService), new NetTcpBinding(SecurityMode.None), address);
            Host.Open();
            Client = new RecordingCallback();
            Proxy = new DuplexChannelFactory<IBToEService>(new InstanceContext(Client), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
            Proxy.Subscribe();
            Client.Next(s => true);
            Phone = new PhoneStandIn(FreePort(), "Test Phone", keepaliveSeconds: 2);
            Phone.Output = line => PhoneLines.Add(line);
            Phone.Listen();
            Proxy.ConnectToNewPort(Phone.Port);
        }

        public const string HidRequest = "A1 01 01 03 00 00 02 00";
        public const string ForwardedRequest = "21 09 03 02 01 00 21 00 03 C3 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

        public TestLog Log { get; } = new TestLog();
        public BToEService Service { get; private set; }
        public ServiceHost Host { get; private set; }
        public IBToEService Proxy { get; private set; }
        public RecordingCallback Client { get; private set; }
        public PhoneStandIn Phone { get; private set; }
        public BlockingCollection<string> PhoneLines { get; } = new BlockingCollection<string>();

        /// <summary>Waits for the phone to print a line containing the text; earlier lines are consumed.</summary>
        public string PhoneSaw(string text, int seconds = 10)
        {
            return Waiting.Take(PhoneLines, line => line.Contains(text), seconds, "the phone did not print: " + text);
        }

        public void ClearPhoneLines()
        {
            Waiting.Clear(PhoneLines);
        }

        /// <summary>Each test starts from a disabled service and a listening phone.</summary>
        public void Reset()
        {
            Proxy.Disable();
            Client.Next(s => s.State == ServiceState.Disabled);
            Phone.Listen();
            Thread.Sleep(200);
            Client.Clear();
            ClearPhoneLines();
            Log.Clear();
        }

        public void Pair()
        {
            Client.Clear();
            Proxy.ConnectToNewPhone(Phone.PairCode);
            Client.Next(s => s.State == ServiceState.Enabled, 15);
        }

        private static void SetSetting(string name, object value)
        {
            var settings = typeof(BToEService).Assembly.GetType("QualeRel.BToE.Service.Properties.Settings");
            var instance = (System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null);
            instance[name] = value;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Phone.Dispose();
            Host.Abort();
            Service.Dispatcher.Dispose();
        }
    }

    /// <summary>
    /// The service's log (and what the bus stand-in logs through it), to wait on.
    /// </summary>
    public class TestLog : log4net.Appender.AppenderSkeleton
    {
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            _lines.Add(loggingEvent.RenderedMessage);
        }

        public void Clear()
        {
            Waiting.Clear(_lines);
        }

        public string Saw(string text, int seconds = 10)
        {
            return Waiting.Take(_lines, line => line.Contains(text), seconds, "the service did not log: " + text);
        }
    }

    public static class Waiting
    {
        /// <summary>The next item that matches within the time; items before it are consumed.</summary>
        public static T Take<T>(BlockingCollection<T> items, Func<T, bool> match, int seconds, string failure)
        {
            T item;
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (items.TryTake(out item, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (match(item)) return item;
            }
            throw new TimeoutException(failure);
        }

        public static void Clear<T>(BlockingCollection<T> items)
        {
            T ignored;
            while (items.TryTake(out ignored)) { }
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The tray's side of the duplex contract, recording what the service calls.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class RecordingCallback : IBToEServiceCallback
    {
        private readonly BlockingCollection<StateDC> _states = new BlockingCollection<StateDC>();
        public BlockingCollection<byte[]> PcAudio { get; } = new BlockingCollection<byte[]>();
        public int SignedInQuestions;

        public void SetState(StateDC state)
        {
            _states.Add(state);
        }

        public bool IsLyncSignedIn()
        {
            Interlocked.Increment(ref SignedInQuestions);
            return true;
        }

        public void PcAudioControlMessageRecived(byte[] data)
        {
            PcAudio.Add(data);
        }

        public void Clear()
        {
            Waiting.Clear(_states);
        }

        /// <summary>The next state that matches; states before it are consumed.</summary>
        public StateDC Next(Func<StateDC, bool> match, int seconds = 10)
        {
            return Waiting.Take(_states, match, seconds, "no matching state");
        }
    }
}
