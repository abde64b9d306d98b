/*
 * Drives RtspClientSession directly with hand-built RTP packets on its interleaved channels, with
 * no network, and checks the frames and events it raises. CreateSession records every NewData
 * frame in m_Frames and every other event as a short string in m_Events, so each test can compare
 * exact counts and order. Send wraps a payload in a 12-byte RTP header and advances m_Sequence, so
 * consecutive calls look like an unbroken stream unless a test moves the counter. The tests cover
 * H.264 and H.265 depacketization, parameter-set change reports, loss handling, JPEG reassembly
 * with the headers it builds, and the liveness and RTCP events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace VelmeRio.Tests
{
    public class RtspClientSessionTests
    {
        private readonly List<RtpFrame> m_Frames = new List<RtpFrame>();
        private readonly List<string> m_Events = new List<string>();
        /// <summary>
        /// Used by every Send in one test. It starts at 100 in each test because xUnit makes a new
        /// instance of the class for each test.
        /// </summary>
        private ushort m_Sequence = 100;

        private RtspClientSession CreateSession(string codec, byte[] sps = null, byte[] pps = null, byte[] vps = null)
        {
            // The sps, pps and vps arrays are the sets the session starts with, so packets that
            // carry the same bytes raise no change event.
            RtspClientSession session = new RtspClientSession(sps, pps, vps) { CodecFormat = codec, TransportMode = "tcp" };
            // The test stops here if CreateConnections fails. The handlers are attached only after
            // it succeeds.
            Assert.True(session.CreateConnections());
            session.NewData += (sender, frame) => m_Frames.Add(frame);
            session.PacketLost += (sender, lost) => m_Events.Add("lost " + lost);
            session.SpsChanged += (set) => m_Events.Add("sps " + set.Length);
            session.PpsChanged += (set) => m_Events.Add("pps " + set.Length);
            session.VpsChanged += (set) => m_Events.Add("vps " + set.Length);
            session.NewSetParameters += (sender) => m_Events.Add("new sets");
            return session;
        }

        // One RTP packet on the interleaved RTP channel, with the next sequence number.
        private void Send(RtspClientSession session, uint timestamp, bool marker, params byte[] payload)
        {
            // RTP fixed header: 0x80 is version 2 with no padding, extension or CSRCs, and the
            // second byte puts the marker bit above payload type 96. Then come the 16-bit sequence
            // number and the 32-bit timestamp, both big-endian, and SSRC 1,2,3,4. For timestamp
            // 3000 the timestamp bytes are 0, 0, 0x0B, 0xB8.
            byte[] header = { 0x80, (byte)((marker ? 0x80 : 0) | 96), (byte)(m_Sequence >> 8), (byte)m_Sequence,
                (byte)(timestamp >> 24), (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp, 1, 2, 3, 4 };
            m_Sequence++;
            // Header and payload go in as one packet on RtpChannel.
            session.ProcessDataFromChannel(session.RtpChannel, header.Concat(payload).ToArray());
        }

        [Fact]
        public void H264SingleAggregatedAndFragmentedNalUnitsMakeOneFrame()
        {
            // The starting SPS 0x67,1 and PPS 0x68,2 equal the STAP-A contents below, so no change
            // event is expected.
            RtspClientSession session = CreateSession("H264", new byte[] { 0x67, 1 }, new byte[] { 0x68, 2 });

            // 0x18 is NAL type 24 (STAP-A). Each unit follows a two-byte big-endian size, here 2
            // for both units.
            Send(session, 3000, false, 0x18, 0, 2, 0x67, 1, 0, 2, 0x68, 2);  // STAP-A with the SPS and PPS held.
            Send(session, 3000, false, 0x06, 9);                             // SEI.
            // FU indicator 0x7C is NRI 3 with type 28 (FU-A). FU header 0x85 is the start bit with
            // type 5. The rebuilt NAL header is (0x7C & 0xE0) | 5 = 0x65, which appears in the
            // expected frame.
            Send(session, 3000, false, 0x7C, 0x85, 0xAA);                    // FU-A start of an IDR slice.
            Send(session, 3000, false, 0x7C, 0x05, 0xBB);
            // FU header 0x45 is the end bit with type 5. The marker closes the access unit.
            Send(session, 3000, true, 0x7C, 0x45, 0xCC);                     // End, with the marker.

            RtpFrame frame = Assert.Single(m_Frames);
            Assert.Equal(RtpMediaType.H264, frame.MediaType);
            Assert.Equal(3000u, frame.Timestamp);
            // Each NAL unit gets a four-byte start code 0,0,0,1, in arrival order. The fragment
            // payloads 0xAA, 0xBB and 0xCC are joined behind a single 0x65 header.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 1, 0, 0, 0, 1, 0x68, 2, 0, 0, 0, 1, 0x06, 9, 0, 0, 0, 1, 0x65, 0xAA, 0xBB, 0xCC }, frame.Data);
            Assert.Empty(m_Events);
        }

        [Fact]
        public void ChangedParameterSetsAreReportedOnceAtTheFrameEnd()
        {
            RtspClientSession session = CreateSession("H264", new byte[] { 0x67, 1 }, new byte[] { 0x68, 2 });

            // This SPS is three bytes long and differs from the one held, so one "sps 3" is
            // raised. The PPS equals the held one and raises nothing.
            Send(session, 1, false, 0x67, 1, 7);                             // New SPS, same PPS.
            Send(session, 1, false, 0x68, 2);
            Send(session, 1, true, 0x65, 0xAA);
            Send(session, 2, false, 0x67, 1, 7);                             // As held now: no event.
            Send(session, 2, true, 0x65, 0xAA);

            // "new sets" comes once, at the first frame's end, not once per changed set. By the
            // second frame the repeated SPS matches the held one.
            Assert.Equal(new[] { "sps 3", "new sets" }, m_Events);
            Assert.Equal(2, m_Frames.Count);
        }

        [Fact]
        public void H265AggregationAndFragmentationUnits()
        {
            RtspClientSession session = CreateSession("H265");

            // 0x60,0x01 is an H.265 header of type (0x60 >> 1) & 0x3F = 48, an aggregation packet.
            // Each unit has a two-byte size of 3 and is of type 32, 33 or 34 (VPS, SPS, PPS).
            Send(session, 9, false, 0x60, 0x01, 0, 3, 0x40, 0x01, 5, 0, 3, 0x42, 0x01, 6, 0, 3, 0x44, 0x01, 7);  // AP: VPS, SPS, PPS.
            // 0x62 is type 49, a fragmentation unit, and FU header 0x93 is the start bit plus type
            // 19. The rebuilt header keeps the other bits of 0x62,0x01 and puts 19 << 1 = 0x26 in
            // the type field, giving 0x26,0x01.
            Send(session, 9, false, 0x62, 0x01, 0x93, 0xAA);                 // FU start of an IDR_W_RADL (type 19).
            Send(session, 9, true, 0x62, 0x01, 0x53, 0xBB);

            RtpFrame frame = Assert.Single(m_Frames);
            Assert.Equal(RtpMediaType.H265, frame.MediaType);
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x40, 0x01, 5, 0, 0, 0, 1, 0x42, 0x01, 6, 0, 0, 0, 1, 0x44, 0x01, 7, 0, 0, 0, 1, 0x26, 0x01, 0xAA, 0xBB }, frame.Data);
            // The session started with no sets, so all three are reported in VPS, SPS, PPS order,
            // followed by one "new sets".
            Assert.Equal(new[] { "vps 3", "sps 3", "pps 3", "new sets" }, m_Events);
        }

        [Fact]
        public void LostPacketIsCountedAndSpoilsOnlyItsFrame()
        {
            RtspClientSession session = CreateSession("H264");

            Send(session, 1, false, 0x7C, 0x85, 0xAA);
            // The next packet's sequence number is then three above the last one instead of one.
            m_Sequence += 2;                                                 // Two packets go missing.
            // The gap is reported once as "lost 2". The frame begun before it is not delivered,
            // even though its end fragment and marker arrive.
            Send(session, 1, true, 0x7C, 0x45, 0xCC);
            Send(session, 2, true, 0x41, 0xDD);
            // This middle fragment has no start to join, so its frame is dropped as well. Because
            // the sequence is unbroken here, no second loss event is raised.
            Send(session, 3, false, 0x7C, 0x05, 0xEE);                       // A middle fragment without its start.
            Send(session, 3, true, 0x7C, 0x45, 0xFF);

            Assert.Equal(new[] { "lost 2" }, m_Events);
            // Only the single-NAL frame at timestamp 2 survives.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x41, 0xDD }, Assert.Single(m_Frames).Data);
        }

        [Fact]
        public void JpegFragmentsGetTheHeadersOfADecodableFile()
        {
            RtspClientSession session = CreateSession("JPEG");

            // Type 1 (4:2:0), Q 50, 320x240, in two fragments.
            Send(session, 5, false, 0, 0, 0, 0, 1, 50, 40, 30, 0x11, 0x22);
            // RTP/JPEG main header: type-specific byte, 3-byte fragment offset, type, Q, then
            // width/8 and height/8, so 40 and 30 give 320x240. This fragment's offset of 2 equals
            // the two scan bytes already received.
            Send(session, 5, true, 0, 0, 0, 2, 1, 50, 40, 30, 0x33);

            byte[] data = Assert.Single(m_Frames).Data;
            Assert.Equal(RtpMediaType.JPEG, m_Frames[0].MediaType);
            // The frame opens with SOI FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, data.Take(2));
            // The scan bytes follow in offset order, then EOI FF D9.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0xFF, 0xD9 }, data.Skip(data.Length - 5));
            int sof = IndexOf(data, 0xFF, 0xC0);
            // The SOF0 length field occupies sof+2 and sof+3, so sof+4 is the precision of 8. Then
            // come height 0x00F0 = 240, width 0x0140 = 320, 3 components, the first component's id
            // 0, and sampling 0x22 for type 1.
            Assert.Equal(new byte[] { 8, 0, 240, 1, 64, 3, 0, 0x22 }, data.Skip(sof + 4).Take(8));   // Precision, height, width, 3 components, Y 2x2.
            // Q 50 keeps the standard tables: the first luminance entry is 16.
            int dqt = IndexOf(data, 0xFF, 0xDB);
            // dqt+2 and dqt+3 hold the segment length and dqt+4 the precision and table-id byte,
            // so dqt+5 is the first table entry.
            Assert.Equal(16, data[dqt + 5]);
            // A DHT segment (FF C4) is built too, and the scan header SOS (FF DA) comes after the
            // frame header.
            Assert.True(IndexOf(data, 0xFF, 0xC4) > 0 && IndexOf(data, 0xFF, 0xDA) > sof);
        }

        [Fact]
        public void JpegInBandTablesAreUsedAndAGapInOffsetsDropsTheFrame()
        {
            RtspClientSession session = CreateSession("JPEG");
            // 128 bytes, read as two 64-entry tables. The values 1 to 128 make each copied byte
            // recognisable.
            byte[] tables = Enumerable.Range(1, 128).Select(i => (byte)i).ToArray();

            // Q 255 carries a quantization table header after the main header: a zero byte,
            // precision 0 and length 0x0080 = 128, then the tables and one scan byte. The whole
            // frame sits in one marked packet, so it is complete.
            Send(session, 5, true, new byte[] { 0, 0, 0, 0, 0, 255, 40, 30, 0, 0, 0, 128 }.Concat(tables).Concat(new byte[] { 0x11 }).ToArray());
            Send(session, 6, false, 0, 0, 0, 0, 0, 255, 40, 30, 0, 0, 0, 0, 0x11); // Q 255 again: the tables held.
            // Only one byte arrived at offset 0, so offset 5 leaves a gap. The frame at timestamp
            // 6 is discarded and only the first frame comes out.
            Send(session, 6, true, 0, 0, 0, 5, 0, 255, 40, 30, 0x22);              // Offset 5 where 1 is due.

            byte[] data = Assert.Single(m_Frames).Data;
            int dqt = IndexOf(data, 0xFF, 0xDB);
            // The first 64 in-band bytes become the first DQT table instead of computed values.
            Assert.Equal(tables.Take(64), data.Skip(dqt + 5).Take(64));
        }

        [Fact]
        public void LivenessAndRtcpActivityFollowTheArrivingPackets()
        {
            RtspClientSession session = CreateSession("H264");
            List<string> changes = new List<string>();
            // The handlers and every read lock the list, so an add from whichever thread raises an
            // event never overlaps a read.
            session.LivenessChanged += (sender, live) => { lock (changes) changes.Add("live " + live); };
            session.RtcpActive += (sender, active) => { lock (changes) changes.Add("rtcp " + active); };
            Assert.True(session.Start());

            Send(session, 1, true, 0x41, 1);
            // RTCP packet: version 2, packet type 200 (sender report), and a length field of 6.
            session.ProcessDataFromChannel(session.RtcpChannel, new byte[] { 0x80, 200, 0, 6, 1, 2, 3, 4 });
            Thread.Sleep(500);
            // Sorted because this test does not depend on the order of the two events.
            lock (changes)
                Assert.Equal(new[] { "live True", "rtcp True" }, changes.OrderBy(c => c));
            Thread.Sleep(2500);                                              // Past the liveness timeout.
            // The assertion comes after Stop, so any liveness change raised up to Stop counts.
            session.Stop();

            lock (changes)
                Assert.Contains("live False", changes);
        }

        private static int IndexOf(byte[] data, byte first, byte second)
        {
            // Linear search for a two-byte marker. It returns the index of the first match's first
            // byte, or -1; the JPEG tests use it to find segments.
            for (int i = 0; i + 1 < data.Length; i++)
                if (data[i] == first && data[i + 1] == second)
                    return i;
            return -1;
        }
    }
}
