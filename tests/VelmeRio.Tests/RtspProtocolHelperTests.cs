/*
 * Tests RtspProtocolHelper on its own, with no sockets: requests are built as strings, and replies
 * are fed in as ASCII bytes through Parse. The tests check CSeq numbering, Basic and Digest
 * answers to a 401 challenge, the session, transport and state taken from SETUP replies and the
 * PLAY request, SDP parsing of a DESCRIBE body into tracks, the transport string for each mode,
 * and that malformed replies are refused without any change. Each test that parses a reply first
 * builds the request that the reply answers.
 */
using System.Text;
using Ion.Framework.Helpers;
using Xunit;

namespace VelmeRio.Tests
{
    public class RtspProtocolHelperTests
    {
        /// <summary>
        /// Has no trailing slash. In the SDP test, relative controls resolve against Content-Base,
        /// not against this URI.
        /// </summary>
        private const string Uri = "rtsp://cam/h264";

        private static bool Parse(RtspProtocolHelper helper, string reply)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply);
            // Parses the whole array from offset 0.
            return helper.ParseRtspResponse(bytes, 0, bytes.Length);
        }

        [Fact]
        public void RequestsCountCSeqAndCarryNoAuthorizationBeforeAChallenge()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper { Username = "admin", Password = "secret" };

            // CSeq starts at 1 and rises with each request built. No Authorization header is sent
            // before a challenge, even with credentials set.
            Assert.Equal("OPTIONS rtsp://cam/h264 RTSP/1.0\r\nCSeq: 1\r\n\r\n", helper.BuildOptionsRequest(Uri));
            Assert.Equal("DESCRIBE rtsp://cam/h264 RTSP/1.0\r\nCSeq: 2\r\nAccept: application/sdp\r\n\r\n", helper.BuildDescribeRequest(Uri));
            // LastRequest follows the method of the most recently built request.
            Assert.Equal(RtspMethod.DESCRIBE, helper.LastRequest);
        }

        [Fact]
        public void BasicChallengeIsAnsweredWithTheEncodedCredentials()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper { Username = "admin", Password = "secret" };
            helper.BuildDescribeRequest(Uri);

            // A 401 is a well-formed reply, so Parse returns true. The challenge is kept for the
            // next request.
            Assert.True(Parse(helper, "RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\nWWW-Authenticate: Basic realm=\"cams\"\r\n\r\n"));

            Assert.Equal(401, helper.StatusCode);
            Assert.Equal("Unauthorized", helper.StatusCodeDescription);
            // The next DESCRIBE carries Basic credentials built from Username and Password.
            Assert.Contains("\r\nAuthorization: Basic YWRtaW46c2VjcmV0\r\n", helper.BuildDescribeRequest(Uri));
        }

        [Fact]
        public void DigestChallengeIsAnsweredWithTheResponseForMethodAndUri()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper { Username = "admin", Password = "secret" };
            helper.BuildDescribeRequest(Uri);
            // The Parse result is not checked here. The opaque value from the challenge is echoed
            // in the Authorization header below.
            Parse(helper, "RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\nWWW-Authenticate: Digest realm=\"cams\", nonce=\"abc123\", opaque=\"op\"\r\n\r\n");

            string request = helper.BuildDescribeRequest(Uri);

            // MD5(MD5("admin:cams:secret") ":abc123:" MD5("DESCRIBE:rtsp://cam/h264")), worked out apart.
            Assert.Contains("Authorization: Digest username=\"admin\", realm=\"cams\", nonce=\"abc123\", uri=\"rtsp://cam/h264\", "
                + "response=\"c93cc31f8eb187e3287fd86f4ed1663a\", opaque=\"op\"\r\n", request);
        }

        [Fact]
        public void SetupReplyGivesSessionTransportAndStateUntilReset()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper();
            // A null destination gives the unicast client_port form.
            helper.BuildSetupRequest(Uri + "/track1", helper.BuildTransportString(null, 5000, 5001, 1));

            // The timeout follows the ';' in the Session header.
            Assert.True(Parse(helper, "RTSP/1.0 200 OK\r\nCSeq: 1\r\nSession: 12345678;timeout=30\r\n"
                + "Transport: RTP/AVP;unicast;client_port=5000-5001;server_port=6970-6971\r\n\r\n"));

            // A 200 reply to SETUP moves the state to InitializedClient.
            Assert.Equal(RtspState.InitializedClient, helper.State);
            Assert.Equal("12345678", helper.SessionId);
            Assert.Equal(30, helper.SessionTimeout);
            Assert.Equal("unicast", helper.Transport.Cast);
            Assert.Equal(new[] { 5000, 5001, 6970, 6971 }, new[] { helper.Transport.ClientRtpPort, helper.Transport.ClientRtcpPort, helper.Transport.ServerRtpPort, helper.Transport.ServerRtcpPort });
            // Only the id goes into the Session header, without the timeout. The state becomes
            // Playing as soon as the PLAY request is built, before any reply.
            Assert.Contains("\r\nSession: 12345678\r\n", helper.BuildPlayRequest(Uri));
            Assert.Equal(RtspState.Playing, helper.State);

            // A multicast answer, a session without timeout, then Reset.
            helper.BuildSetupRequest(Uri + "/track1", "RTP/AVP;multicast");
            // A single port of 5000 gives RTP 5000 and RTCP 5001. A Session header without a
            // timeout leaves SessionTimeout at 60.
            Parse(helper, "RTSP/1.0 200 OK\r\nSession: 99\r\nTransport: RTP/AVP;multicast;destination=224.3.0.1;ttl=1;port=5000\r\n\r\n");
            Assert.Equal(IPAddressEx.Parse("224.3.0.1"), helper.Transport.Destination);
            Assert.Equal(new[] { 5000, 5001 }, new[] { helper.Transport.RtpPort, helper.Transport.RtcpPort });
            Assert.Equal(60, helper.SessionTimeout);
            // Reset returns the state to Initializing and clears the session, so later requests
            // carry no Session header.
            helper.Reset();
            Assert.Equal(RtspState.Initializing, helper.State);
            Assert.Null(helper.SessionId);
            Assert.DoesNotContain("Session:", helper.BuildOptionsRequest(Uri));
        }

        [Fact]
        public void DescribeReplyBodyIsParsedIntoTracks()
        {
            string sdp = "v=0\r\ns=Camera\r\nc=IN IP4 224.2.1.1/16\r\n"
                + "m=video 5004 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n"
                + "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=Z0IAHg==,aM4G4g==\r\na=control:track1\r\n"
                + "m=video 0 RTP/AVP 97\r\nc=IN IP4 0.0.0.0\r\na=rtpmap:97 H265/90000\r\n"
                + "a=fmtp:97 sprop-vps=QAE=;sprop-sps=QgE=;sprop-pps=RAE=\r\na=control:rtsp://other/stream=1\r\n";
            RtspProtocolHelper helper = new RtspProtocolHelper();
            helper.BuildDescribeRequest(Uri);

            Assert.True(Parse(helper, "RTSP/1.0 200 OK\r\nCSeq: 2\r\nContent-Base: rtsp://cam/h264/\r\nContent-Type: application/sdp\r\n"
                + "Content-Length: " + sdp.Length + "\r\n\r\n" + sdp));

            // Lines before the first m= are kept as global lines.
            Assert.Equal(new[] { "v=0", "s=Camera", "c=IN IP4 224.2.1.1/16" }, helper.Sdp.GlobalSdpLines);
            RtspSdpTrack h264 = helper.Sdp.Tracks[0];
            Assert.Equal("video", h264.MediaType);
            Assert.Equal(96, h264.PayloadType);
            Assert.Equal("H264/90000", h264.PayloadInfo);
            // The relative control "track1" is appended to the Content-Base, which ends in a
            // slash.
            Assert.Equal("rtsp://cam/h264/track1", h264.ControlUri);
            // The m= port 5004 is the RTP port and the next port is RTCP.
            Assert.Equal(new[] { 5004, 5005 }, new[] { h264.RtpPort, h264.RtcpPort });
            // The global c= address applies to this track, without its /16 suffix.
            Assert.Equal(IPAddressEx.Parse("224.2.1.1"), h264.MulticastGroup);
            // sprop-parameter-sets are decoded into the SPS and PPS byte arrays asserted here.
            Assert.Equal(new byte[] { 0x67, 0x42, 0x00, 0x1E }, h264.Sps);
            Assert.Equal(new byte[] { 0x68, 0xCE, 0x06, 0xE2 }, h264.Pps);
            // Four lines: the track's m= line and its three a= lines.
            Assert.Equal(4, h264.SdpLines.Count);

            RtspSdpTrack h265 = helper.Sdp.Tracks[1];
            Assert.Equal("rtsp://other/stream=1", h265.ControlUri);
            Assert.Equal(IPAddressEx.Any, h265.MulticastGroup);
            Assert.Equal(new[] { 0, 0 }, new[] { h265.RtpPort, h265.RtcpPort });
            Assert.Equal(new byte[] { 0x40, 0x01 }, h265.Vps);
            Assert.Equal(new byte[] { 0x42, 0x01 }, h265.Sps);
            Assert.Equal(new byte[] { 0x44, 0x01 }, h265.Pps);
        }

        [Fact]
        public void TransportStringsForEachMode()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper();

            // A multicast group with ports puts destination, port range and ttl in that order.
            Assert.Equal("RTP/AVP;multicast;destination=232.1.1.1;port=5000-5001;ttl=4", helper.BuildTransportString(IPAddressEx.Parse("232.1.1.1"), 5000, 5001, 4));
            // With Any and ports of 0, destination and port are left out and only ttl remains.
            Assert.Equal("RTP/AVP;multicast;ttl=1", helper.BuildTransportString(IPAddressEx.Any, 0, 0, 1));
            // A null destination gives unicast client ports, and the ttl is not written.
            Assert.Equal("RTP/AVP;unicast;client_port=6000-6001", helper.BuildTransportString(null, 6000, 6001, 1));
            // The two-number overload gives TCP interleaved channels.
            Assert.Equal("RTP/AVP/TCP;unicast;interleaved=0-1", helper.BuildTransportString(0, 1));
        }

        [Fact]
        public void MalformedReplyIsRefusedAndChangesNothing()
        {
            RtspProtocolHelper helper = new RtspProtocolHelper();
            // A SETUP is pending, so a valid reply here would set the session and state.
            helper.BuildSetupRequest(Uri, "RTP/AVP/TCP;unicast;interleaved=0-1");

            // A status line that does not start with RTSP is refused, and its Session header is
            // not taken.
            Assert.False(Parse(helper, "HTTP/1.1 200 OK\r\nSession: 1\r\n\r\n"));
            // A non-numeric status code is refused.
            Assert.False(Parse(helper, "RTSP/1.0 abc\r\n\r\n"));
            // An empty buffer is refused.
            Assert.False(helper.ParseRtspResponse(new byte[0], 0, 0));

            // All three refusals leave the status code at 0, with no session and the state still
            // Initializing.
            Assert.Equal(0, helper.StatusCode);
            Assert.Null(helper.SessionId);
            Assert.Equal(RtspState.Initializing, helper.State);
        }
    }
}
