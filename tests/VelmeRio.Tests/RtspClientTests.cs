/*
 * Runs RtspClient end to end against a scripted RTSP server on a loopback TCP port that the system
 * picks. The server thread accepts m_Connections connections one after another, records each
 * request's text in m_Requests and each accept time in m_Accepted, and answers by method. After
 * PLAY it sends the frame by the transport agreed in SETUP. The tests read those lists once the
 * server thread has ended or the join has timed out, then check request order, headers, reconnect
 * timing and port release. Dispose stops the listener, which ends a server still waiting to
 * accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VelmeRio.Tests
{
    /// <summary>
    /// RtspClient against a small RTSP server on loopback that asks for Basic authentication on
    /// DESCRIBE, answers SETUP in the client's transport and, after PLAY, sends one H.264 frame
    /// in two FU-A packets, interleaved or by UDP to the client ports.
    /// </summary>
    public class RtspClientTests : IDisposable
    {
        /// <summary>
        /// One H.264 track. Its control "track1" is resolved against the Content-Base the server
        /// sends.
        /// </summary>
        private const string Sdp = "v=0\r\ns=Test\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n"
            + "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=Z0IAHg==,aM4G4g==\r\na=control:track1\r\n";
        /// <summary>
        /// The server answers SETUP of the first track, whose control is "refused", with 461. The
        /// second track would be accepted.
        /// </summary>
        private const string TwoTrackSdp = "v=0\r\ns=Test\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:refused\r\n"
            + "m=video 0 RTP/AVP 97\r\na=rtpmap:97 H264/90000\r\na=control:track2\r\n";

        /// <summary>
        /// Port 0 lets the system choose a free port, which the tests read from LocalEndpoint.
        /// </summary>
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> m_Requests = new List<string>();
        private readonly Thread m_ServerThread;
        /// <summary>
        /// Written by the server thread and read by the test only after joining it.
        /// </summary>
        private readonly List<DateTime> m_Accepted = new List<DateTime>();
        /// <summary>
        /// A test sets these before Start to change the DESCRIBE body and how many connections
        /// Serve accepts.
        /// </summary>
        private string m_Sdp = Sdp;
        private int m_Connections = 1;

        public RtspClientTests()
        {
            m_Listener.Start();
            // A background thread, so a server still blocked in accept or receive does not keep
            // the test process alive.
            m_ServerThread = new Thread(Serve) { IsBackground = true };
            m_ServerThread.Start();
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("unicast")]
        [InlineData("multicast")]
        public void PlaysAStreamAfterAnAuthenticationRetryAndTearsItDown(string mode)
        {
            // StreamMode picks interleaved TCP, unicast UDP or multicast. The server echoes the
            // requested transport, except for multicast, where it chooses the group and ports
            // itself.
            RtspClient client = new RtspClient
            {
                Name = "test",
                Uri = "rtsp://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/cam",
                StreamMode = mode,
                Username = "admin",
                Password = "secret"
            };
            List<RtpFrame> frames = new List<RtpFrame>();
            ManualResetEventSlim received = new ManualResetEventSlim();
            // Frames of length 0 are recorded but do not release the wait.
            client.NewData += (sender, frame) => { lock (frames) frames.Add(frame); if (frame.Length > 0) received.Set(); };

            client.Start();
            // Waits up to 10 s for the first non-empty frame. gotFrame is asserted only after Stop
            // and the join, so the cleanup runs even when the test fails.
            bool gotFrame = received.Wait(10000);
            client.Stop();
            // Joining first means the requests list is complete, TEARDOWN included, before it is
            // checked.
            m_ServerThread.Join(5000);                                      // Until the client has closed the connection.

            Assert.True(gotFrame);
            lock (frames)
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 0xAA, 0xBB }, frames.Last().Data);
            string[] methods;
            lock (m_Requests)
                methods = m_Requests.Select(r => r.Split(' ')[0]).ToArray();
            // The first DESCRIBE carries no credentials and gets the 401 challenge. The client
            // repeats it with credentials before SETUP.
            Assert.Equal(new[] { "OPTIONS", "DESCRIBE", "DESCRIBE", "SETUP", "PLAY" }, methods.Take(5));
            Assert.Contains("TEARDOWN", methods);
            lock (m_Requests)
            {
                Assert.DoesNotContain("Authorization:", m_Requests[1]);
                // Basic credentials built from Username and Password, in answer to the 401.
                Assert.Contains("Authorization: Basic YWRtaW46c2VjcmV0", m_Requests[2]);
                Assert.StartsWith("SETUP rtsp://127.0.0.1/cam/track1 RTSP/1.0", m_Requests[3]);
                // The session id from the SETUP reply is carried into PLAY.
                Assert.Contains("Session: 4711", m_Requests[4]);
            }
        }

        /// <summary>
        /// SETUP of the first of two video tracks is refused: the client closes that session's
        /// ports and the connection, waits out one backoff of 1 s and connects again, sending no
        /// SETUP for the second track on the closed connection and adding no second backoff.
        /// </summary>
        [Fact]
        public void ARefusedSetupEndsTheConnectionAndReconnectsAfterOneBackoff()
        {
            m_Sdp = TwoTrackSdp;
            // Serve accepts two connections, so the join below waits through the reconnect.
            m_Connections = 2;
            RtspClient client = new RtspClient
            {
                Name = "test",
                Uri = "rtsp://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/cam",
                StreamMode = "unicast",
                Username = "admin",
                Password = "secret"
            };

            client.Start();
            m_ServerThread.Join(10000);                                     // Until the second connection has closed.
            client.Stop();

            lock (m_Requests)
                Assert.Equal(new[] { "OPTIONS", "DESCRIBE", "DESCRIBE", "SETUP", "OPTIONS" }, m_Requests.Take(5).Select(r => r.Split(' ')[0]));
            Assert.Equal(2, m_Accepted.Count);
            // The time between the two accepts has to match one backoff of 1 s, with slack for
            // thread scheduling on both sides.
            Assert.InRange((m_Accepted[1] - m_Accepted[0]).TotalMilliseconds, 900, 2500);
            int clientPort;
            lock (m_Requests)
                clientPort = int.Parse(Regex.Match(m_Requests[3], "client_port=(\\d+)").Groups[1].Value);
            using UdpClient rebound = new UdpClient(clientPort);            // Throws while the refused session still holds it.
        }

        private void Serve()
        {
            try
            {
                for (int connection = 0; connection < m_Connections; connection++)
                {
                    using Socket socket = m_Listener.AcceptSocket();
                    // The time is taken on accept, so the gap measures when each connection was
                    // made.
                    m_Accepted.Add(DateTime.UtcNow);
                    // Converse returns when the client closes the connection. The using then
                    // closes the socket before the next accept.
                    Converse(socket);
                }
            }
            catch (SocketException)
            {
                // The listener stopped.
            }
        }

        private void Converse(Socket socket)
        {
            try
            {
                // Holds the transport agreed in SETUP for a later PLAY on the same connection. If
                // it stays empty, SendFrame finds no port and sends interleaved.
                string transport = "";
                while (true)
                {
                    // null when the client closed the connection before sending a complete header
                    // block.
                    string request = ReadRequest(socket);
                    if (request == null)
                        return;
                    lock (m_Requests)
                        m_Requests.Add(request);
                    string method = request.Split(' ')[0];
                    // The CSeq is copied into each reply so that it matches the request it
                    // answers.
                    string cseq = Regex.Match(request, "CSeq: (\\d+)").Groups[1].Value;
                    string reply = "RTSP/1.0 200 OK\r\nCSeq: " + cseq + "\r\n";
                    // Only a DESCRIBE without an Authorization header is challenged. Any
                    // credentials are accepted.
                    if (method == "DESCRIBE" && !request.Contains("Authorization:"))
                        reply = "RTSP/1.0 401 Unauthorized\r\nCSeq: " + cseq + "\r\nWWW-Authenticate: Basic realm=\"test\"\r\n\r\n";
                    else if (method == "DESCRIBE")
                        reply += "Content-Base: rtsp://127.0.0.1/cam/\r\nContent-Length: " + m_Sdp.Length + "\r\n\r\n" + m_Sdp;
                    else if (method == "SETUP" && request.Contains("/refused "))
                        reply = "RTSP/1.0 461 Unsupported Transport\r\nCSeq: " + cseq + "\r\n\r\n";
                    else if (method == "SETUP")
                    {
                        // The client's Transport value up to the end of its line.
                        transport = Regex.Match(request, "Transport: (.*)\r\n").Groups[1].Value;
                        if (transport.Contains("multicast"))                // The server picks the group and ports.
                        {
                            // Next gives 20000 to 29999; doubled, that is an even RTP port from
                            // 40000 to 59998, with RTCP on the odd port after it.
                            int port = new Random().Next(20000, 30000) * 2;
                            transport = "RTP/AVP;multicast;destination=224.3.9.1;ttl=1;port=" + port + "-" + (port + 1);
                        }
                        // server_port is added only for UDP transports. Interleaved TCP needs
                        // none.
                        reply += "Session: 4711;timeout=60\r\nTransport: " + transport + (transport.Contains("TCP") ? "" : ";server_port=7000-7001") + "\r\n\r\n";
                    }
                    else
                        reply += "Session: 4711\r\n\r\n";
                    socket.Send(Encoding.ASCII.GetBytes(reply));
                    // The frame follows the PLAY reply on the same thread and connection.
                    if (method == "PLAY")
                        SendFrame(socket, transport);
                }
            }
            catch (SocketException)
            {
                // The client closed the connection.
            }
        }

        private static void SendFrame(Socket socket, string transport)
        {
            // Two FU-A packets of one frame, with sequence numbers 1 and 2, timestamp 9 and SSRC
            // 0,0,0,1. The first has the start bit (0x85); the second has the end bit (0x45) and
            // the marker.
            byte[][] packets =
            {
                new byte[] { 0x80, 96, 0, 1, 0, 0, 0, 9, 0, 0, 0, 1, 0x7C, 0x85, 0xAA },
                new byte[] { 0x80, 0x80 | 96, 0, 2, 0, 0, 0, 9, 0, 0, 0, 1, 0x7C, 0x45, 0xBB }
            };
            // A unicast transport echoes client_port and the multicast reply has ";port". An
            // interleaved transport has neither, so its packets go on the RTSP socket.
            Match udpPort = Regex.Match(transport, "(?:client_port|;port)=(\\d+)");
            string destination = transport.Contains("multicast") ? "224.3.9.1" : "127.0.0.1";
            using UdpClient udp = new UdpClient();
            // Multicast is sent out on loopback so a client on this machine can receive it.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            foreach (byte[] packet in packets)
            {
                if (udpPort.Success)
                    udp.Send(packet, packet.Length, destination, int.Parse(udpPort.Groups[1].Value));
                else
                    socket.Send(new byte[] { (byte)'$', 0, 0, (byte)packet.Length }.Concat(packet).ToArray());
            }
        }

        private static string ReadRequest(Socket socket)
        {
            StringBuilder request = new StringBuilder();
            byte[] one = new byte[1];
            // Reads one byte at a time up to the blank line, so it never takes bytes of the next
            // request. Request bodies are not read.
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (socket.Receive(one) == 0)
                    return null;
                request.Append((char)one[0]);
            }
            return request.ToString();
        }
    }
}
