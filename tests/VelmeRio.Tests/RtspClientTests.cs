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
        private const string Sdp = "v=0\r\ns=Test\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n"
            + "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=Z0IAHg==,aM4G4g==\r\na=control:track1\r\n";

        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> m_Requests = new List<string>();
        private readonly Thread m_ServerThread;

        public RtspClientTests()
        {
            m_Listener.Start();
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
            client.NewData += (sender, frame) => { lock (frames) frames.Add(frame); if (frame.Length > 0) received.Set(); };

            client.Start();
            bool gotFrame = received.Wait(10000);
            client.Stop();
            m_ServerThread.Join(5000);                                      // Until the client has closed the connection.

            Assert.True(gotFrame);
            lock (frames)
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 0xAA, 0xBB }, frames.Last().Data);
            string[] methods;
            lock (m_Requests)
                methods = m_Requests.Select(r => r.Split(' ')[0]).ToArray();
            Assert.Equal(new[] { "OPTIONS", "DESCRIBE", "DESCRIBE", "SETUP", "PLAY" }, methods.Take(5));
            Assert.Contains("TEARDOWN", methods);
            lock (m_Requests)
            {
                Assert.DoesNotContain("Authorization:", m_Requests[1]);
                Assert.Contains("Authorization: Basic YWRtaW46c2VjcmV0", m_Requests[2]);
                Assert.StartsWith("SETUP rtsp://127.0.0.1/cam/track1 RTSP/1.0", m_Requests[3]);
                Assert.Contains("Session: 4711", m_Requests[4]);
            }
        }

        private void Serve()
        {
            try
            {
                using Socket socket = m_Listener.AcceptSocket();
                string transport = "";
                while (true)
                {
                    string request = ReadRequest(socket);
                    if (request == null)
                        return;
                    lock (m_Requests)
                        m_Requests.Add(request);
                    string method = request.Split(' ')[0];
                    string cseq = Regex.Match(request, "CSeq: (\\d+)").Groups[1].Value;
                    string reply = "RTSP/1.0 200 OK\r\nCSeq: " + cseq + "\r\n";
                    if (method == "DESCRIBE" && !request.Contains("Authorization:"))
                        reply = "RTSP/1.0 401 Unauthorized\r\nCSeq: " + cseq + "\r\nWWW-Authenticate: Basic realm=\"test\"\r\n\r\n";
                    else if (method == "DESCRIBE")
                        reply += "Content-Base: rtsp://127.0.0.1/cam/\r\nContent-Length: " + Sdp.Length + "\r\n\r\n" + Sdp;
                    else if (method == "SETUP")
                    {
                        transport = Regex.Match(request, "Transport: (.*)\r\n").Groups[1].Value;
                        if (transport.Contains("multicast"))                // The server picks the group and ports.
                        {
                            int port = new Random().Next(20000, 30000) * 2;
                            transport = "RTP/AVP;multicast;destination=224.3.9.1;ttl=1;port=" + port + "-" + (port + 1);
                        }
                        reply += "Session: 4711;timeout=60\r\nTransport: " + transport + (transport.Contains("TCP") ? "" : ";server_port=7000-7001") + "\r\n\r\n";
                    }
                    else
                        reply += "Session: 4711\r\n\r\n";
                    socket.Send(Encoding.ASCII.GetBytes(reply));
                    if (method == "PLAY")
                        SendFrame(socket, transport);
                }
            }
            catch (SocketException)
            {
                // The client closed the connection or the listener stopped.
            }
        }

        private static void SendFrame(Socket socket, string transport)
        {
            byte[][] packets =
            {
                new byte[] { 0x80, 96, 0, 1, 0, 0, 0, 9, 0, 0, 0, 1, 0x7C, 0x85, 0xAA },
                new byte[] { 0x80, 0x80 | 96, 0, 2, 0, 0, 0, 9, 0, 0, 0, 1, 0x7C, 0x45, 0xBB }
            };
            Match udpPort = Regex.Match(transport, "(?:client_port|;port)=(\\d+)");
            string destination = transport.Contains("multicast") ? "224.3.9.1" : "127.0.0.1";
            using UdpClient udp = new UdpClient();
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
