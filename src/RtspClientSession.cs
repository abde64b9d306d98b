/*
 * Receives one RTP stream set up by RtspClient and turns it into frames. CreateConnections opens
 * what the transport mode needs (a unicast UDP port pair, a multicast or source-specific group
 * join, or a tcp-interleaved channel pair); Start runs a thread that reads the UDP sockets and
 * watches RTP and RTCP activity, while in tcp mode RtspClient hands the blocks it reads to
 * ProcessDataFromChannel. RTP packets are checked for sequence gaps and depacketised per codec
 * (H.264 RFC 6184, H.265 RFC 7798, JPEG RFC 2435) into one frame per marker bit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ion.Framework;
using Ion.Framework.Logging;
using Ion.Framework.Helpers;

namespace VelmeRio
{
    public enum RtpMediaType
    {
        H264,
        H265,
        JPEG
    }

    /// <summary>
    /// One access unit: H.264 and H.265 as Annex B NAL units with start codes, JPEG as a whole
    /// JPEG file.
    /// </summary>
    public class RtpFrame
    {
        public RtpFrame(int length)
        {
            Data = new byte[length];
        } // End-of RtpFrame::RtpFrame().

        public RtpMediaType MediaType { get; set; }
        public byte[] Data { get; }
        public uint Timestamp { get; set; }                         // RTP timestamp of the frame.
        public int Length
        {
            get { return Data.Length; }
        }
    } // End-of RtpFrame class.

    public class RtspClientSession
    {
        public delegate void OnLivenessChangedHandler(RtspClientSession sender, bool live);
        public delegate void OnNewDataHandler(RtspClientSession sender, RtpFrame frame);
        public delegate void OnPacketLostHandler(RtspClientSession sender, uint packetsLost);
        public delegate void OnRtcpActiveHandler(RtspClientSession sender, bool active);
        public delegate void OnSetParametersChangeHandler(RtspClientSession sender);
        public delegate void OnParameterSetChangedHandler(byte[] parameterSet);

        public event OnLivenessChangedHandler LivenessChanged;      // RTP data started or stopped arriving.
        public event OnNewDataHandler NewData;                      // A whole frame, once per marker bit.
        public event OnPacketLostHandler PacketLost;                // The number of packets missing before the one just received.
        public event OnRtcpActiveHandler RtcpActive;                // RTCP packets started or stopped arriving.
        public event OnSetParametersChangeHandler NewSetParameters; // After a frame that changed a parameter set.
        public event OnParameterSetChangedHandler SpsChanged;
        public event OnParameterSetChangedHandler PpsChanged;
        public event OnParameterSetChangedHandler VpsChanged;

        private const int LivenessTimeout = 2000;                   // Milliseconds without RTP before the stream counts as stopped.
        private const int RtcpTimeout = 12000;                      // Milliseconds without RTCP before it counts as stopped (senders report about every 5 s).
        private const int PollInterval = 100;                       // Milliseconds between activity checks.
        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        private readonly ILogger m_Logger = ShellContext.GetInstance().Logger;
        private readonly ManualResetEvent m_StopRequested = new ManualResetEvent(false);
        private Thread m_Thread;
        private Socket m_RtpSocket;                                 // UDP modes only.
        private Socket m_RtcpSocket;
        private long m_LastRtpTicks = long.MinValue / 2;            // Environment.TickCount64 of the last RTP / RTCP packet.
        private long m_LastRtcpTicks = long.MinValue / 2;
        private bool m_Live;
        private bool m_RtcpIsActive;

        private byte[] m_Sps;                                       // The parameter sets held, from the SDP or the stream.
        private byte[] m_Pps;
        private byte[] m_Vps;
        private bool m_ParametersChanged;                           // A parameter set changed in the frame being assembled.

        private bool m_HaveSequence;
        private ushort m_LastSequence;
        private readonly MemoryStream m_Frame = new MemoryStream();  // The frame being assembled.
        private bool m_FrameStarted;
        private bool m_FrameValid;                                  // False once a packet of the frame is lost.
        private uint m_FrameTimestamp;
        private int m_NalStart;                                     // Offset in m_Frame of the NAL unit being written.
        private bool m_InFragment;                                  // Between the start and end fragments of a NAL unit.
        private int m_JpegHeaderLength = -1;                        // Length of the JPEG headers written for this frame, -1 before.
        private byte[] m_JpegTables;                                // The last quantisation tables sent in-band.

        public RtspClientSession(byte[] sps, byte[] pps, byte[] vps)
        {
            m_Sps = sps;
            m_Pps = pps;
            m_Vps = vps;
        } // End-of RtspClientSession::RtspClientSession().

        public string Name { get; set; } = string.Empty;
        public uint Ssrc { get; set; }
        public string CodecFormat { get; set; }                     // "H264", "H265" or "JPEG".
        public IPAddressEx ServerAddress { get; set; }
        public string TransportMode { get; set; }                   // "multicast", "ssm", "unicast" or "tcp".
        public int RtpPort { get; set; }                            // Multicast and SSM group ports.
        public int RtcpPort { get; set; }
        public IPAddressEx MulticastGroup { get; set; }
        public int ClientRtpPort { get; set; }                      // Unicast ports.
        public int ClientRtcpPort { get; set; }
        public int ServerRtpPort { get; set; }
        public int ServerRtcpPort { get; set; }
        public int RtpChannel { get; set; }                         // Interleaved channels in tcp mode.
        public int RtcpChannel { get; set; }
        public string SessionId { get; set; }

        /// <summary>
        /// Opens what the transport mode needs, closing what was open before: unicast binds a free
        /// even/odd client port pair, multicast and SSM bind RtpPort and RtcpPort and join the
        /// group (SSM with ServerAddress as the source) when it is a multicast address, and tcp
        /// takes the interleaved channels 0 and 1.
        /// </summary>
        public bool CreateConnections()
        {
            CloseConnections();
            try
            {
                switch (TransportMode)
                {
                    case "unicast":
                        return OpenUnicastPorts();
                    case "multicast":
                    case "ssm":
                        m_RtpSocket = OpenGroupSocket(RtpPort);
                        m_RtcpSocket = OpenGroupSocket(RtcpPort);
                        return true;
                    case "tcp":
                        RtpChannel = 0;
                        RtcpChannel = 1;
                        return true;
                }
            }
            catch (SocketException se)
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                    string.Format(" RtspClientSession({0}): Cannot open {1} connections ({2}).", this.Name, TransportMode, se.SocketErrorCode));
                CloseConnections();
            }
            return false;
        } // End-of CreateConnections().

        public void CloseConnections()
        {
            m_RtpSocket?.Close();
            m_RtcpSocket?.Close();
            m_RtpSocket = null;
            m_RtcpSocket = null;
        } // End-of CloseConnections().

        /// <summary>
        /// Starts the thread that reads the UDP sockets, if any, and reports liveness and RTCP
        /// activity. False when a UDP mode has no open connections.
        /// </summary>
        public bool Start()
        {
            if (m_Thread == null)
            {
                m_StopRequested.Reset();
                m_HaveSequence = false;
                m_Thread = new Thread(ReceiveThread);
                m_Thread.Name = "RtspClientSession.ReceiveThread";
                m_Thread.IsBackground = true;
                m_Thread.Start();
            }
            return TransportMode == "tcp" || m_RtpSocket != null;
        } // End-of Start().

        public void Stop()
        {
            if (m_Thread != null)
            {
                m_StopRequested.Set();
                m_Thread.Join();
                m_Thread = null;
            }
        } // End-of Stop().

        /// <summary>
        /// Takes one tcp-interleaved block: RTP on RtpChannel, RTCP on RtcpChannel.
        /// </summary>
        public void ProcessDataFromChannel(int channel, byte[] data)
        {
            if (channel == RtpChannel)
                ProcessRtpPacket(data, data.Length);
            else if (channel == RtcpChannel)
                ProcessRtcpPacket(data, data.Length);
        } // End-of ProcessDataFromChannel().

        private bool OpenUnicastPorts()
        {
            // RTP takes an even port and RTCP the next one; try a few free ports until one fits.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                Socket rtp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                rtp.Bind(new IPEndPoint(IPAddress.Any, 0));
                int port = ((IPEndPoint)rtp.LocalEndPoint).Port;
                if (port % 2 == 0)
                {
                    Socket rtcp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try
                    {
                        rtcp.Bind(new IPEndPoint(IPAddress.Any, port + 1));
                        m_RtpSocket = rtp;
                        m_RtcpSocket = rtcp;
                        ClientRtpPort = port;
                        ClientRtcpPort = port + 1;
                        return true;
                    }
                    catch (SocketException)
                    {
                        rtcp.Close();
                    }
                }
                rtp.Close();
            }
            return false;
        } // End-of OpenUnicastPorts().

        /// <summary>
        /// Binds the port (0 lets the system choose, for a SETUP that leaves the port to the
        /// server) and joins MulticastGroup on the interface that faces the server.
        /// </summary>
        private Socket OpenGroupSocket(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
                if (MulticastGroup != null && MulticastGroup.IsIPv4Multicast)
                {
                    IPAddress group = (IPAddress)MulticastGroup;
                    IPAddress local = LocalAddressFacingServer();
                    if (TransportMode == "ssm")
                    {
                        // struct ip_mreq_source: the group, then the source and the interface on
                        // Windows, the interface and the source elsewhere.
                        IPAddress source = (IPAddress)ServerAddress;
                        byte[] request = group.GetAddressBytes()
                            .Concat((OperatingSystem.IsWindows() ? source : local).GetAddressBytes())
                            .Concat((OperatingSystem.IsWindows() ? local : source).GetAddressBytes()).ToArray();
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddSourceMembership, request);
                    }
                    else
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, local));
                }
                return socket;
            }
            catch
            {
                socket.Close();
                throw;
            }
        } // End-of OpenGroupSocket().

        /// <summary>
        /// The local address the system would send from to reach the server.
        /// </summary>
        private IPAddress LocalAddressFacingServer()
        {
            if (ServerAddress == null || ServerAddress.Equals(IPAddressEx.Any))
                return IPAddress.Any;
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // A UDP connect sends nothing; it only picks the route.
                probe.Connect((IPAddress)ServerAddress, 9);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        } // End-of LocalAddressFacingServer().

        private void ReceiveThread()
        {
            byte[] buffer = new byte[65536];
            List<Socket> readable = new List<Socket>();
            while (!m_StopRequested.WaitOne(0))
            {
                try
                {
                    Socket rtpSocket = m_RtpSocket, rtcpSocket = m_RtcpSocket;
                    if (rtpSocket == null || rtcpSocket == null)
                        m_StopRequested.WaitOne(PollInterval);
                    else
                    {
                        readable.Clear();
                        readable.Add(rtpSocket);
                        readable.Add(rtcpSocket);
                        Socket.Select(readable, null, null, PollInterval * 1000);
                        foreach (Socket socket in readable)
                        {
                            int length = socket.Receive(buffer);
                            if (socket == rtpSocket)
                                ProcessRtpPacket(buffer, length);
                            else
                                ProcessRtcpPacket(buffer, length);
                        }
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // The connections were closed or a datagram was refused; wait for the next check.
                    m_StopRequested.WaitOne(PollInterval);
                }
                CheckActivity();
            }
        } // End-of ReceiveThread().

        /// <summary>
        /// Reports a change of liveness or RTCP activity since the last check.
        /// </summary>
        private void CheckActivity()
        {
            long now = Environment.TickCount64;
            bool live = now - Interlocked.Read(ref m_LastRtpTicks) < LivenessTimeout;
            if (live != m_Live)
            {
                m_Live = live;
                LivenessChanged?.Invoke(this, live);
            }
            bool rtcpActive = now - Interlocked.Read(ref m_LastRtcpTicks) < RtcpTimeout;
            if (rtcpActive != m_RtcpIsActive)
            {
                m_RtcpIsActive = rtcpActive;
                RtcpActive?.Invoke(this, rtcpActive);
            }
        } // End-of CheckActivity().

        private void ProcessRtcpPacket(byte[] packet, int length)
        {
            // Any RTCP packet (version 2, types 200 to 204) counts as activity.
            if (length >= 4 && (packet[0] >> 6) == 2 && packet[1] >= 200 && packet[1] <= 204)
                Interlocked.Exchange(ref m_LastRtcpTicks, Environment.TickCount64);
        } // End-of ProcessRtcpPacket().

        /// <summary>
        /// Reads the RTP header, drops late packets, counts lost ones (which spoil the frame they
        /// fall in), and hands the payload to the codec's depacketiser; the marker bit ends the
        /// frame.
        /// </summary>
        private void ProcessRtpPacket(byte[] packet, int length)
        {
            if (length < 12 || (packet[0] >> 6) != 2)
                return;
            bool marker = (packet[1] & 0x80) != 0;
            ushort sequence = (ushort)((packet[2] << 8) | packet[3]);
            uint timestamp = (uint)((packet[4] << 24) | (packet[5] << 16) | (packet[6] << 8) | packet[7]);
            int offset = 12 + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0 && offset + 4 <= length)
                offset += 4 + 4 * ((packet[offset + 2] << 8) | packet[offset + 3]);
            int end = (packet[0] & 0x20) != 0 ? length - packet[length - 1] : length;
            if (offset > end)
                return;
            Interlocked.Exchange(ref m_LastRtpTicks, Environment.TickCount64);

            ushort lost = (ushort)(sequence - m_LastSequence - 1);
            if (m_HaveSequence && lost >= 0x8000)
                return;                                             // Late or repeated.

            // A new timestamp, or the packet after a marker, opens a new frame; an unfinished one
            // is dropped.
            if (!m_FrameStarted || timestamp != m_FrameTimestamp)
            {
                m_Frame.SetLength(0);
                m_FrameStarted = true;
                m_FrameValid = true;
                m_FrameTimestamp = timestamp;
                m_InFragment = false;
                m_JpegHeaderLength = -1;
            }
            if (m_HaveSequence && lost > 0)
            {
                m_FrameValid = false;
                PacketLost?.Invoke(this, lost);
            }
            m_HaveSequence = true;
            m_LastSequence = sequence;

            if (m_FrameValid)
            {
                switch (CodecFormat)
                {
                    case "H264":
                        DepacketiseH264(packet, offset, end);
                        break;
                    case "H265":
                        DepacketiseH265(packet, offset, end);
                        break;
                    case "JPEG":
                        DepacketiseJpeg(packet, offset, end);
                        break;
                }
            }
            if (marker)
                EndFrame();
        } // End-of ProcessRtpPacket().

        private void DepacketiseH264(byte[] payload, int offset, int end)
        {
            if (end - offset < 1)
                return;
            int type = payload[offset] & 0x1F;
            if (type >= 1 && type <= 23)                            // Single NAL unit.
                AppendNal(payload, offset, end - offset);
            else if (type == 24)                                    // STAP-A: 16-bit sizes, each followed by a NAL unit.
                AppendAggregated(payload, offset + 1, end);
            else if (type == 28 && end - offset >= 2)               // FU-A: indicator, header (S, E, type), fragment.
            {
                byte header = payload[offset + 1];
                if (StartFragment(header))
                    m_Frame.WriteByte((byte)((payload[offset] & 0xE0) | (header & 0x1F)));
                ContinueFragment(header, payload, offset + 2, end);
            }
        } // End-of DepacketiseH264().

        private void DepacketiseH265(byte[] payload, int offset, int end)
        {
            if (end - offset < 2)
                return;
            int type = (payload[offset] >> 1) & 0x3F;
            if (type < 48)                                          // Single NAL unit.
                AppendNal(payload, offset, end - offset);
            else if (type == 48)                                    // Aggregation packet after its 2-byte header.
                AppendAggregated(payload, offset + 2, end);
            else if (type == 49 && end - offset >= 3)               // Fragmentation unit: 2-byte header, FU header (S, E, type), fragment.
            {
                byte header = payload[offset + 2];
                if (StartFragment(header))
                {
                    m_Frame.WriteByte((byte)((payload[offset] & 0x81) | ((header & 0x3F) << 1)));
                    m_Frame.WriteByte(payload[offset + 1]);
                }
                ContinueFragment(header, payload, offset + 3, end);
            }
        } // End-of DepacketiseH265().

        private void AppendAggregated(byte[] payload, int offset, int end)
        {
            while (offset + 2 <= end)
            {
                int size = (payload[offset] << 8) | payload[offset + 1];
                offset += 2;
                if (size == 0 || offset + size > end)
                    break;
                AppendNal(payload, offset, size);
                offset += size;
            }
        } // End-of AppendAggregated().

        private void AppendNal(byte[] payload, int offset, int count)
        {
            BeginNal();
            m_Frame.Write(payload, offset, count);
            EndNal();
        } // End-of AppendNal().

        /// <summary>
        /// On a start fragment (S bit) opens the NAL unit and returns true, so the caller writes its
        /// header; a middle or end fragment without a start spoils the frame.
        /// </summary>
        private bool StartFragment(byte header)
        {
            if ((header & 0x80) != 0)
            {
                BeginNal();
                m_InFragment = true;
                return true;
            }
            if (!m_InFragment)
                m_FrameValid = false;
            return false;
        } // End-of StartFragment().

        private void ContinueFragment(byte header, byte[] payload, int offset, int end)
        {
            if (!m_InFragment)
                return;
            m_Frame.Write(payload, offset, end - offset);
            if ((header & 0x40) != 0)                               // E bit.
            {
                m_InFragment = false;
                EndNal();
            }
        } // End-of ContinueFragment().

        private void BeginNal()
        {
            m_Frame.Write(StartCode, 0, StartCode.Length);
            m_NalStart = (int)m_Frame.Length;
        } // End-of BeginNal().

        /// <summary>
        /// Compares a finished SPS, PPS or VPS with the one held.
        /// </summary>
        private void EndNal()
        {
            byte[] buffer = m_Frame.GetBuffer();
            int length = (int)m_Frame.Length - m_NalStart;
            if (length <= 0)
                return;
            bool h265 = CodecFormat == "H265";
            int type = h265 ? (buffer[m_NalStart] >> 1) & 0x3F : buffer[m_NalStart] & 0x1F;
            if (h265 ? type < 32 || type > 34 : type < 7 || type > 8)
                return;
            byte[] nal = new byte[length];
            Array.Copy(buffer, m_NalStart, nal, 0, length);
            if (h265 && type == 32)
                UpdateParameterSet(ref m_Vps, nal, VpsChanged);
            else if (type == (h265 ? 33 : 7))
                UpdateParameterSet(ref m_Sps, nal, SpsChanged);
            else
                UpdateParameterSet(ref m_Pps, nal, PpsChanged);
        } // End-of EndNal().

        private void UpdateParameterSet(ref byte[] held, byte[] nal, OnParameterSetChangedHandler changed)
        {
            if (held == null || !held.SequenceEqual(nal))
            {
                held = nal;
                m_ParametersChanged = true;
                changed?.Invoke(nal);
            }
        } // End-of UpdateParameterSet().

        /// <summary>
        /// RFC 2435: the main JPEG header (fragment offset, type, Q, width and height in 8-pixel
        /// units), a restart marker header for types 64 to 127, and on the first fragment with Q
        /// of 128 or more the quantisation tables. The first fragment writes the JPEG headers the
        /// scan data needs; later fragments must continue at their offset.
        /// </summary>
        private void DepacketiseJpeg(byte[] payload, int offset, int end)
        {
            if (end - offset < 8)
                return;
            int fragmentOffset = (payload[offset + 1] << 16) | (payload[offset + 2] << 8) | payload[offset + 3];
            int type = payload[offset + 4];
            int q = payload[offset + 5];
            int width = payload[offset + 6] * 8;
            int height = payload[offset + 7] * 8;
            offset += 8;
            int restartInterval = 0;
            if (type >= 64 && type <= 127)
            {
                if (end - offset < 4)
                    return;
                restartInterval = (payload[offset] << 8) | payload[offset + 1];
                offset += 4;
            }

            if (fragmentOffset == 0)
            {
                byte[] tables = q < 128 ? JpegHeaders.MakeTables(q) : m_JpegTables;
                if (q >= 128 && end - offset >= 4)
                {
                    int tablesLength = (payload[offset + 2] << 8) | payload[offset + 3];
                    offset += 4;
                    if (tablesLength > 0 && offset + tablesLength <= end)
                        tables = m_JpegTables = payload.AsSpan(offset, tablesLength).ToArray();
                    offset += tablesLength;
                }
                // Only types 0 and 1 (4:2:2 and 4:2:0) have a defined layout.
                if (tables == null || tables.Length < 64 || (type & 0x3F) > 1 || offset > end)
                {
                    m_FrameValid = false;
                    return;
                }
                byte[] headers = JpegHeaders.Make(type & 0x3F, width, height, tables, restartInterval);
                m_Frame.SetLength(0);
                m_Frame.Write(headers, 0, headers.Length);
                m_JpegHeaderLength = headers.Length;
            }
            else if (m_JpegHeaderLength < 0 || fragmentOffset != m_Frame.Length - m_JpegHeaderLength)
            {
                m_FrameValid = false;
                return;
            }
            m_Frame.Write(payload, offset, end - offset);
        } // End-of DepacketiseJpeg().

        /// <summary>
        /// Raises NewSetParameters if the frame changed a parameter set, then NewData with the frame
        /// unless it was spoilt or empty.
        /// </summary>
        private void EndFrame()
        {
            if (m_ParametersChanged)
            {
                m_ParametersChanged = false;
                NewSetParameters?.Invoke(this);
            }
            bool jpeg = CodecFormat == "JPEG";
            if (m_FrameValid && m_Frame.Length > 0 && (!jpeg || m_JpegHeaderLength >= 0))
            {
                if (jpeg)
                {
                    m_Frame.WriteByte(0xFF);                        // EOI.
                    m_Frame.WriteByte(0xD9);
                }
                RtpFrame frame = new RtpFrame((int)m_Frame.Length);
                frame.MediaType = jpeg ? RtpMediaType.JPEG : (CodecFormat == "H265" ? RtpMediaType.H265 : RtpMediaType.H264);
                frame.Timestamp = m_FrameTimestamp;
                Array.Copy(m_Frame.GetBuffer(), frame.Data, frame.Length);
                NewData?.Invoke(this, frame);
            }
            m_Frame.SetLength(0);
            m_FrameStarted = false;
        } // End-of EndFrame().

    } // End-of RtspClientSession class.

} // End-of VelmeRio namespace.
