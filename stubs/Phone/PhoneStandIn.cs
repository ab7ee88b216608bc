/*
 * Stand-in for the desk IP phone (a device that can't be had here). It listens on 127.0.0.1,
 * prints its pair code (its IPv4 address as 8 hex digits) and every frame the service sends, and
 * answers as a phone would: STARTUP with the right code -> STARTUP with VID, PID and a UTF-16LE
 * device name, a wrong code -> PAIR_STR InvalidPairCode; CONTROL -> CONTROL with an empty USB
 * reply. It sends KEEPALIVE (version 1) every few seconds and takes typed commands (see Help).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BToE.Stubs.Phone
{
    public class PhoneStandIn : IDisposable
    {
        public const string Help = "commands: keepalive <version> | gruu <text> | interrupt | answer | terminate | mute on|off | voicemail | sessionlock | pcaudio <xml> | badcontrol | drop [seconds] | listen | quit";

        private const byte DirPhoneToPc = 1;
        private const byte TypeControl = 1, TypeInterrupt = 2, TypeStartup = 4, TypePairStr = 5, TypeKeepalive = 6, TypePcAudio = 8;
        private const byte StatusInvalidPairCode = 0x09;
        private const int ReportSize = 33, ChunkContentSize = 29;
        private static readonly string[] TypeNames = { "?", "CONTROL", "INTERRUPT", "ISO", "STARTUP", "PAIR_STR", "KEEPALIVE", "USB_HB_STATE", "PC_AUDIO_CONTROL" };

        [DllImport("PairCodeGenerator.dll")]
        private static extern void EncodeDecodeBuffer(byte key, byte[] table, byte[] inBuff, int len, byte[] outBuff);

        private readonly object _sendLock = new object();
        private readonly IPAddress _address = IPAddress.Loopback;
        private TcpListener _listener;
        private TcpClient _client;
        private Timer _keepaliveTimer;
        private uint _packetIndex;
        private bool _badControlReply;

        public PhoneStandIn(int port, string deviceName = "BToE Phone", int keepaliveSeconds = 5)
        {
            Port = port;
            DeviceName = deviceName;
            KeepaliveSeconds = keepaliveSeconds;
            Output = Console.WriteLine;
        }

        public int Port { get; private set; }
        public string DeviceName { get; private set; }
        public int KeepaliveSeconds { get; private set; }
        public ushort Vid { get { return 0x095D; } }
        public ushort Pid { get { return 0x9201; } }

        /// <summary>Where the phone prints what it sees (the console by default).</summary>
        public Action<string> Output { get; set; }

        public string PairCode
        {
            get { return string.Concat(_address.GetAddressBytes().Select(b => b.ToString("X2"))); }
        }

        public bool IsConnected
        {
            get { return _client != null; }
        }

        public void Listen()
        {
            if (_listener != null) return;
            _listener = new TcpListener(_address, Port);
            _listener.Start();
            Print("listening on {0}:{1}, pair code {2}", _address, Port, PairCode);
            var listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "phone-accept" }.Start();
            if (_keepaliveTimer == null && KeepaliveSeconds > 0)
            {
                _keepaliveTimer = new Timer(_ => { if (IsConnected) SendKeepalive(1); }, null, KeepaliveSeconds * 1000, KeepaliveSeconds * 1000);
            }
        }

        /// <summary>Closes the connection and stops listening; listens again after the given seconds (0: on 'listen').</summary>
        public void Drop(int seconds)
        {
            var listener = _listener;
            _listener = null;
            if (listener != null) listener.Stop();
            CloseClient();
            Print("connection dropped");
            if (seconds > 0)
            {
                new Timer(_ => Listen(), null, seconds * 1000, Timeout.Infinite);
            }
        }

        public void Execute(string line)
        {
            var parts = (line ?? string.Empty).Trim().Split(new[] { ' ' }, 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            switch (parts[0].ToLowerInvariant())
            {
                case "keepalive": SendKeepalive(byte.Parse(arg == string.Empty ? "1" : arg)); break;
                case "gruu": SendGruu(arg); break;
                case "interrupt": SendFrame(TypeInterrupt, 0, 0, Report(0x03, 3, new byte[0])); break;
                case "answer": SendPcAudio("IppCmdAnswerCall", "<AnswerCall />"); break;
                case "terminate": SendPcAudio("IppCmdTerminateCall", "<TerminateCall />"); break;
                case "mute": SendPcAudio("IppCmdMute", string.Format("<AudioCaptureMute><Mute>{0}</Mute></AudioCaptureMute>", arg != "off" ? "true" : "false")); break;
                case "voicemail": SendPcAudio("IppCmdForwardToVoicemail", "<ForwardToVoicemail />"); break;
                case "sessionlock": SendPcAudio("IppCmdGetSessionLock", "<GetSessionLock />"); break;
                case "pcaudio": SendFrame(TypePcAudio, 0, 0, Encoding.UTF8.GetBytes(arg)); break;
                case "badcontrol": _badControlReply = true; Print("next CONTROL reply carries a wrong USB header length"); break;
                case "drop": Drop(arg == string.Empty ? 0 : int.Parse(arg)); break;
                case "listen": Listen(); break;
                case "": break;
                default: Print(Help); break;
            }
        }

        public void SendKeepalive(byte version)
        {
            SendFrame(TypeKeepalive, 0, version, new byte[0]);
        }

        /// <summary>The GRUU goes as 33-byte interrupt reports of up to 29 bytes each: first, middle..., last.</summary>
        public void SendGruu(string gruu)
        {
            var bytes = Encoding.ASCII.GetBytes(gruu);
            int count = Math.Max(1, (bytes.Length + ChunkContentSize - 1) / ChunkContentSize);
            for (int i = 0; i < count; i++)
            {
                byte position = count == 1 ? (byte)3 : i == 0 ? (byte)1 : i == count - 1 ? (byte)2 : (byte)0;
                var chunk = bytes.Skip(i * ChunkContentSize).Take(ChunkContentSize).ToArray();
                SendFrame(TypeInterrupt, 0, 0, Report(0x02, position, chunk));
            }
        }

        private static byte[] Report(byte messageType, byte position, byte[] content)
        {
            var report = new byte[ReportSize];
            report[0] = 0x04; // INPUT_REPORT
            report[1] = (byte)((messageType & 0x0F) | (position << 6));
            report[2] = (byte)(content.Length & 0xFF);
            report[3] = (byte)(content.Length >> 8);
            Array.Copy(content, 0, report, 4, content.Length);
            return report;
        }

        private void SendPcAudio(string messageType, string body)
        {
            var xml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><PcAudioMessage MessageType=\"{0}\" Version=\"1\">{1}</PcAudioMessage>", messageType, body);
            SendFrame(TypePcAudio, 0, 0, Encoding.UTF8.GetBytes(xml));
        }

        public void SendFrame(byte type, byte status, byte version, byte[] payload)
        {
            var frame = new List<byte> { DirPhoneToPc, type };
            frame.AddRange(BitConverter.GetBytes(_packetIndex++));
            frame.Add(status);
            frame.Add(version);
            frame.AddRange(BitConverter.GetBytes((ushort)0));
            frame.AddRange(BitConverter.GetBytes((ushort)payload.Length));
            frame.AddRange(payload);
            var client = _client;
            if (client == null)
            {
                Print("not connected, {0} not sent", TypeName(type));
                return;
            }
            try
            {
                lock (_sendLock)
                {
                    client.GetStream().Write(frame.ToArray(), 0, frame.Count);
                }
                Print("SENT {0} status={1} version={2} length={3}", TypeName(type), status, version, payload.Length);
            }
            catch (Exception ex)
            {
                Print("send failed: {0}", ex.Message);
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                CloseClient();
                _client = client;
                Print("service connected from {0}", client.Client.RemoteEndPoint);
                new Thread(() => ReceiveLoop(client)) { IsBackground = true, Name = "phone-receive" }.Start();
            }
        }

        private void ReceiveLoop(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var header = ReadExactly(stream, 12);
                    if (header == null) break;
                    byte type = header[1], status = header[6], version = header[7];
                    ushort code = BitConverter.ToUInt16(header, 8), length = BitConverter.ToUInt16(header, 10);
                    var payload = length > 0 ? ReadExactly(stream, length) : new byte[0];
                    if (payload == null) break;
                    var decoded = new byte[payload.Length];
                    EncodeDecodeBuffer((byte)code, new byte[256], payload, payload.Length, decoded);
                    Print("RECEIVED {0} status={1} version={2} length={3}{4}", TypeName(type), status, version, length, Describe(type, decoded));
                    Answer(type, decoded);
                }
            }
            catch (Exception ex)
            {
                Print("receive ended: {0}", ex.Message);
            }
            if (_client == client)
            {
                CloseClient();
                Print("service disconnected");
            }
        }

        private void Answer(byte type, byte[] payload)
        {
            if (type == TypeStartup)
            {
                var code = Encoding.ASCII.GetString(payload);
                if (code == PairCode)
                {
                    var reply = new List<byte>(BitConverter.GetBytes(Vid));
                    reply.AddRange(BitConverter.GetBytes(Pid));
                    reply.AddRange(Encoding.Unicode.GetBytes(DeviceName + "\0"));
                    SendFrame(TypeStartup, 0, 0, reply.ToArray());
                }
                else
                {
                    SendFrame(TypePairStr, StatusInvalidPairCode, 0, new byte[0]);
                }
            }
            else if (type == TypeControl && payload.Length >= 8)
            {
                // The reply is the first 8 bytes of the request, with bytes 6 and 7 (the USB setup
                // length) set to zero, or to 4 once after 'badcontrol', and nothing after them. So
                // no USB data ever comes back, whatever the request asks for, where a real device
                // answers requests with data.
                var reply = payload.Take(8).ToArray();
                reply[6] = (byte)(_badControlReply ? 4 : 0);
                reply[7] = 0;
                _badControlReply = false;
                SendFrame(TypeControl, 0, 0, reply);
            }
        }

        private static string Describe(byte type, byte[] payload)
        {
            if (payload.Length == 0) return string.Empty;
            if (type == TypeStartup || type == TypePcAudio) return " payload: " + Encoding.UTF8.GetString(payload);
            return " payload: " + BitConverter.ToString(payload).Replace("-", " ");
        }

        private static string TypeName(byte type)
        {
            return type < TypeNames.Length ? TypeNames[type] : "TYPE_" + type;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private void CloseClient()
        {
            var client = _client;
            _client = null;
            if (client != null) client.Close();
        }

        private void Print(string format, params object[] args)
        {
            Output(string.Format("[phone] " + format, args));
        }

        public void Dispose()
        {
            if (_keepaliveTimer != null) _keepaliveTimer.Dispose();
            Drop(0);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 24800;
            using (var phone = new PhoneStandIn(port, args.Length > 1 ? args[1] : "BToE Phone"))
            {
                phone.Listen();
                Console.WriteLine("Pair code: " + phone.PairCode);
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    phone.Execute(line);
                }
            }
        }
    }
}
