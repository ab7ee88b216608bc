/*
 * Checks what the service relays between the USB bus side and the phone once paired. It covers
 * heartbeat requests answered locally and the loop they start, HID requests answered locally,
 * other control requests forwarded and answered, and malformed replies refused. It also covers
 * interrupts and GRUU packets posted to the bus and PC audio messages in both directions.
 * Assertions wait on the service log and the phone's lines from the shared fixture, whose bus side
 * replays the same two host requests on each connect; the last test checks BToEMessage packing
 * without the service.
 */
using System.Linq;
using System.Text;
using QualeRel.BToE.Service;
using QualeRel.BToE.Service.Phone;
using Xunit;

namespace ServiceTests
{
    [Collection("service")]
    public class RelayTests
    {
        private readonly ServiceFixture _f;

        public RelayTests(ServiceFixture fixture)
        {
            _f = fixture;
            _f.Reset();
        }

        [Fact]
        public void HeartbeatsStartTheHbLoopAndTheirLossStopsIt()
        {
            _f.Pair();
            // The host's heartbeat requests are answered locally with an empty USB reply.
            _f.Log.Saw("Host control response (8 bytes): 21 09 03 02 00 00 00 00");
            // After FirstHbTimeout of heartbeats: KEEPALIVE Success to the phone, HB interrupts to the bus.
            _f.PhoneSaw("RECEIVED KEEPALIVE status=0 version=0", 10);
            // These four bytes are the ones HBMessage builds in
            // BToEMessagesPackTypeAndChunkPosition.
            _f.Log.Saw("PostHidinterruptData (33 bytes): 04 C1 02 00");
            _f.ClearPhoneLines();
            // The bus stops sending heartbeats: Invalid, then NoHb, and the phone is told Failed.
            _f.Service.Dispatcher.Driver.Disconnect();
            _f.Log.Saw("StopHB", 15);
            _f.PhoneSaw("RECEIVED KEEPALIVE status=1 version=0");
            // The phone is connected back to the bus so the shared fixture is usable by later
            // tests.
            _f.Service.Dispatcher.Driver.ConnectPhone(_f.Service.Dispatcher.Phone.DeviceInfo);
        }

        /// <summary>
        /// The fixture's HID request is answered by the service, and no phone line carries it as a
        /// payload.
        /// </summary>
        [Fact]
        public void AHidRequestIsAnsweredLocally()
        {
            _f.Pair();
            _f.Log.Saw("Host control response (8 bytes): A1 01 01 03 00 00 00 00");
            Assert.DoesNotContain(_f.PhoneLines.ToArray(), l => l.Contains("payload: A1 01"));
        }

        /// <summary>
        /// The fixture's 41-byte request reaches the phone unchanged as a CONTROL payload, and the
        /// phone's reply goes back to the host.
        /// </summary>
        [Fact]
        public void AnotherControlRequestGoesToThePhoneAndItsReplyBack()
        {
            _f.Pair();
            _f.PhoneSaw("RECEIVED CONTROL status=0 version=0 length=41 payload: " + ServiceTests.ServiceFixture.ForwardedRequest);
            _f.Log.Saw("Host control response (8 bytes): 21 09 03 02 01 00 00 00");
        }

        [Fact]
        public void AControlReplyWithAWrongUsbLengthIsRefused()
        {
            // Set before Pair so the control request forwarded on connect meets the bad reply.
            _f.Phone.Execute("badcontrol");
            _f.Pair();
            _f.Log.Saw("Invalid Response Length = 8");
            _f.Log.Saw("Host control request failed");
        }

        /// <summary>
        /// An interrupt from the phone is posted to the bus. A GRUU from the phone is logged,
        /// stored as two packets and marked ready, then re-sent in chunks with the heartbeat
        /// interrupts.
        /// </summary>
        [Fact]
        public void InterruptsReachTheBusAndTheGruuIsKeptAndResent()
        {
            _f.Pair();
            _f.Phone.Execute("interrupt");
            _f.Log.Saw("PostHidinterruptData (33 bytes): 04 C3 00 00");
            var gruu = "sip:user@example.org;gruu;opaque=srvr:abcdefghij";
            _f.Phone.Execute("gruu " + gruu);
            var phone = _f.Service.Dispatcher.Phone;
            _f.Log.Saw("New GRUU");
            Assert.Equal(2, phone.GruuPackets.Count);
            Assert.True(phone.IsGRUUReady);
            // Re-sent with the HB interrupts once the heartbeat loop runs: first chunk, then last.
            _f.Log.Saw("PostHidinterruptData (33 bytes): 04 42 1D 00", 15);
            _f.Log.Saw("PostHidinterruptData (33 bytes): 04 82");
        }

        /// <summary>
        /// A PC audio command from the phone arrives at the subscribed client's callback within ten
        /// seconds.
        /// </summary>
        [Fact]
        public void PcAudioFromThePhoneReachesTheSubscriber()
        {
            _f.Pair();
            _f.Phone.Execute("answer");
            byte[] data;
            Assert.True(_f.Client.PcAudio.TryTake(out data, 10000));
            Assert.Contains("MessageType=\"IppCmdAnswerCall\"", Encoding.UTF8.GetString(data));
            // The client can still call the service after that callback.
            Assert.Equal(_f.Phone.PairCode, _f.Proxy.GetPairCode());
        }

        /// <summary>
        /// Before pairing the message is refused and logged; after pairing the same bytes reach the
        /// phone unchanged, ending its PC_AUDIO_CONTROL line.
        /// </summary>
        [Fact]
        public void PcAudioToThePhoneIsSentOnlyWhilePaired()
        {
            var xml = "<PcAudioMessage MessageType=\"ClientStatusSessionLock\" Version=\"1\" />";
            _f.Proxy.PcAudioControlSendMessage(Encoding.UTF8.GetBytes(xml));
            _f.Log.Saw("PcAudioControlSendMessage refused");
            _f.Pair();
            _f.Proxy.PcAudioControlSendMessage(Encoding.UTF8.GetBytes(xml));
            Assert.EndsWith("payload: " + xml, _f.PhoneSaw("RECEIVED PC_AUDIO_CONTROL"));
        }

        /// <summary>
        /// A heartbeat input report starts with the bytes seen on the bus in the heartbeat test and
        /// is 33 bytes long, and two bytes parse as a GRUU last chunk.
        /// </summary>
        [Fact]
        public void BToEMessagesPackTypeAndChunkPosition()
        {
            var hb = new HBMessage(BToEMessage.BToEMessageReportType.INPUT_REPORT);
            Assert.Equal(new byte[] { 0x04, 0xC1, 0x02, 0x00 }, hb.Payload.Take(4).ToArray());
            Assert.Equal(33, hb.Payload.Length);
            var parsed = BToEMessage.Parse(new byte[] { 0x04, 0x82 });
            Assert.Equal(BToEMessage.BToEMessageType.GRUU, parsed.MessageType);
            Assert.Equal(BToEMessage.BToEMessageChunkPositionType.LAST_CHUNK, parsed.ChunkPositionType);
        }
    }
}
