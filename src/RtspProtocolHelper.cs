/*
 * The RTSP side of one connection, for RtspClient: it builds each request as a string ready to
 * send and parses each reply, holding what the negotiation has learnt so far (status, session id
 * and timeout, content base, the DESCRIBE reply's SDP, the SETUP reply's Transport and the server's
 * last authentication challenge) and the State the client's worker loop switches on. Reset puts it
 * back to a fresh connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ion.Framework.Helpers;

namespace VelmeRio
{
    /// <summary>
    /// Where the negotiation stands: Initializing until a SETUP is answered with 200,
    /// InitializedClient until PLAY is sent, then Playing.
    /// </summary>
    public enum RtspState
    {
        Initializing,
        InitializedClient,
        Playing
    }

    public enum RtspMethod
    {
        OPTIONS,
        DESCRIBE,
        SETUP,
        PLAY,
        TEARDOWN
    }

    /// <summary>
    /// One media section (m= line and the lines under it) of an SDP.
    /// </summary>
    public class RtspSdpTrack
    {
        public string MediaType { get; set; }                       // "video", "audio", ...
        public int PayloadType { get; set; }
        public string PayloadInfo { get; set; } = "";               // The rtpmap encoding, e.g. "H264/90000".
        public string ControlUri { get; set; }                      // Absolute URI for this track's SETUP.
        public int RtpPort { get; set; }
        public int RtcpPort { get; set; }
        public IPAddressEx MulticastGroup { get; set; }             // From the c= line, null where there is none.
        public byte[] Sps { get; set; }
        public byte[] Pps { get; set; }
        public byte[] Vps { get; set; }
        public List<string> SdpLines { get; } = new List<string>();
    } // End-of RtspSdpTrack class.

    public class RtspSdp
    {
        public List<string> GlobalSdpLines { get; } = new List<string>();   // Lines before the first m= line.
        public Dictionary<int, RtspSdpTrack> Tracks { get; } = new Dictionary<int, RtspSdpTrack>(); // By media index.
    } // End-of RtspSdp class.

    /// <summary>
    /// A reply's Transport header; ports the header does not give are 0.
    /// </summary>
    public class RtspTransport
    {
        public string Cast { get; set; } = "";                      // "unicast", "multicast" or "" when not given.
        public IPAddressEx Destination { get; set; }
        public int RtpPort { get; set; }
        public int RtcpPort { get; set; }
        public int ClientRtpPort { get; set; }
        public int ClientRtcpPort { get; set; }
        public int ServerRtpPort { get; set; }
        public int ServerRtcpPort { get; set; }
    } // End-of RtspTransport class.

    public class RtspProtocolHelper
    {
        private const int DefaultSessionTimeout = 60;               // Seconds, when a reply's Session header gives none (RFC 2326).

        private int m_CSeq;                                         // CSeq of the last request built.
        private string m_AuthChallenge;                             // The last WWW-Authenticate value seen, null before any.
        private string m_LastRequestUri;                            // The URI of the last request built.

        public RtspProtocolHelper()
        {
            Reset();
        } // End-of RtspProtocolHelper::RtspProtocolHelper().

        public string Server { get; set; }
        public uint Port { get; set; }
        public string UriPath { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public RtspState State { get; private set; }
        public RtspMethod LastRequest { get; private set; }
        public int StatusCode { get; private set; }
        public string StatusCodeDescription { get; private set; }
        public string SessionId { get; private set; }
        public int SessionTimeout { get; private set; }
        public string ContentBase { get; private set; }
        public RtspSdp Sdp { get; private set; }
        public RtspTransport Transport { get; private set; }

        /// <summary>
        /// Forgets everything learnt from the server; the destination and credentials stay.
        /// </summary>
        public void Reset()
        {
            State = RtspState.Initializing;
            LastRequest = RtspMethod.OPTIONS;
            StatusCode = 0;
            StatusCodeDescription = "";
            SessionId = null;
            SessionTimeout = DefaultSessionTimeout;
            ContentBase = null;
            Sdp = new RtspSdp();
            Transport = new RtspTransport();
            m_CSeq = 0;
            m_AuthChallenge = null;
            m_LastRequestUri = null;
        } // End-of Reset().

        public string BuildOptionsRequest(string uri)
        {
            return BuildRequest(RtspMethod.OPTIONS, uri, SessionId, null);
        } // End-of BuildOptionsRequest().

        public string BuildDescribeRequest(string uri)
        {
            return BuildRequest(RtspMethod.DESCRIBE, uri, null, "Accept: application/sdp\r\n");
        } // End-of BuildDescribeRequest().

        public string BuildSetupRequest(string controlUri, string transport)
        {
            return BuildRequest(RtspMethod.SETUP, controlUri, SessionId, "Transport: " + transport + "\r\n");
        } // End-of BuildSetupRequest().

        /// <summary>
        /// Moves the state to Playing: in tcp mode the reply only comes back inside the interleaved
        /// stream, which the client reads while Playing.
        /// </summary>
        public string BuildPlayRequest(string uri)
        {
            State = RtspState.Playing;
            return BuildRequest(RtspMethod.PLAY, uri, SessionId, "Range: npt=0.000-\r\n");
        } // End-of BuildPlayRequest().

        public string BuildTeardownRequest(string uri, string sessionId)
        {
            return BuildRequest(RtspMethod.TEARDOWN, uri, sessionId, null);
        } // End-of BuildTeardownRequest().

        /// <summary>
        /// Multicast or SSM: the group (left out when it is Any, so the server picks one), the
        /// RTP/RTCP port pair (left out when 0) and the ttl. A null group gives unicast, with the
        /// two ports as the client ports.
        /// </summary>
        public string BuildTransportString(IPAddressEx group, int rtpPort, int rtcpPort, int ttl)
        {
            if (group == null)
                return string.Format("RTP/AVP;unicast;client_port={0}-{1}", rtpPort, rtcpPort);

            StringBuilder transport = new StringBuilder("RTP/AVP;multicast");
            if (!group.Equals(IPAddressEx.Any))
                transport.Append(";destination=").Append(group);
            if (rtpPort > 0)
                transport.AppendFormat(";port={0}-{1}", rtpPort, rtcpPort);
            transport.Append(";ttl=").Append(ttl);
            return transport.ToString();
        } // End-of BuildTransportString().

        /// <summary>
        /// RTP and RTCP interleaved on the RTSP connection, on the two channels given.
        /// </summary>
        public string BuildTransportString(int rtpChannel, int rtcpChannel)
        {
            return string.Format("RTP/AVP/TCP;unicast;interleaved={0}-{1}", rtpChannel, rtcpChannel);
        } // End-of BuildTransportString().

        /// <summary>
        /// Reads one reply: the status line, the headers this client uses, and after a DESCRIBE
        /// answered with 200 the SDP body. A 200 to SETUP moves the state to InitializedClient.
        /// Returns false, changing nothing, when there is no RTSP status line.
        /// </summary>
        public bool ParseRtspResponse(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0)
                return false;

            string text = Encoding.UTF8.GetString(buffer, offset, count);
            int headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string[] lines = (headerEnd >= 0 ? text.Substring(0, headerEnd) : text).Split(new[] { "\r\n" }, StringSplitOptions.None);

            // e.g. "RTSP/1.0 401 Unauthorized".
            string[] status = lines[0].Split(new[] { ' ' }, 3);
            int statusCode;
            if (status.Length < 2 || !status[0].StartsWith("RTSP/", StringComparison.Ordinal) || !int.TryParse(status[1], out statusCode))
                return false;
            StatusCode = statusCode;
            StatusCodeDescription = status.Length > 2 ? status[2].Trim() : "";

            int contentLength = -1;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                string value = lines[i].Substring(colon + 1).Trim();
                switch (lines[i].Substring(0, colon).Trim().ToLowerInvariant())
                {
                    case "session":
                        // e.g. "Session: 47112344;timeout=60".
                        string[] sessionParts = value.Split(';');
                        SessionId = sessionParts[0].Trim();
                        SessionTimeout = DefaultSessionTimeout;
                        foreach (string part in sessionParts)
                        {
                            int timeout;
                            if (part.Trim().StartsWith("timeout=", StringComparison.OrdinalIgnoreCase)
                                && int.TryParse(part.Trim().Substring(8), out timeout))
                                SessionTimeout = timeout;
                        }
                        break;
                    case "transport":
                        Transport = ParseTransport(value);
                        break;
                    case "content-base":
                        ContentBase = value;
                        break;
                    case "www-authenticate":
                        m_AuthChallenge = value;
                        break;
                    case "content-length":
                        int.TryParse(value, out contentLength);
                        break;
                }
            }

            if (StatusCode == (int)HttpStatusCode.OK)
            {
                if (LastRequest == RtspMethod.DESCRIBE && headerEnd >= 0)
                {
                    string body = text.Substring(headerEnd + 4);
                    if (contentLength >= 0 && contentLength < body.Length)
                        body = body.Substring(0, contentLength);
                    Sdp = ParseSdp(body, ContentBase ?? m_LastRequestUri);
                }
                else if (LastRequest == RtspMethod.SETUP)
                    State = RtspState.InitializedClient;
            }
            return true;
        } // End-of ParseRtspResponse().

        /// <summary>
        /// Request line, CSeq, Session where known, and Authorization once the server has asked for
        /// it, then the extra headers and the blank line.
        /// </summary>
        private string BuildRequest(RtspMethod method, string uri, string sessionId, string extraHeaders)
        {
            LastRequest = method;
            m_LastRequestUri = uri;
            StringBuilder request = new StringBuilder();
            request.AppendFormat("{0} {1} RTSP/1.0\r\n", method, uri);
            request.AppendFormat("CSeq: {0}\r\n", ++m_CSeq);
            if (!string.IsNullOrEmpty(sessionId))
                request.AppendFormat("Session: {0}\r\n", sessionId);
            string authorization = BuildAuthorization(method, uri);
            if (authorization != null)
                request.AppendFormat("Authorization: {0}\r\n", authorization);
            request.Append(extraHeaders);
            request.Append("\r\n");
            return request.ToString();
        } // End-of BuildRequest().

        /// <summary>
        /// Answers the last challenge: Basic with the encoded credentials, or Digest (RFC 2617
        /// without qop) with the MD5 response for this method and URI. Null before any challenge
        /// or without a user name.
        /// </summary>
        private string BuildAuthorization(RtspMethod method, string uri)
        {
            if (m_AuthChallenge == null || string.IsNullOrEmpty(Username))
                return null;

            if (m_AuthChallenge.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
                return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));

            if (!m_AuthChallenge.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                return null;

            // e.g. Digest realm="cameras", nonce="b1f3", opaque="xyz".
            Dictionary<string, string> challenge = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Regex.Matches(m_AuthChallenge.Substring(6), "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))"))
                challenge[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            string realm, nonce, opaque;
            challenge.TryGetValue("realm", out realm);
            challenge.TryGetValue("nonce", out nonce);

            string ha1 = Md5Hex(Username + ":" + realm + ":" + Password);
            string ha2 = Md5Hex(method + ":" + uri);
            string authorization = string.Format("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"",
                Username, realm, nonce, uri, Md5Hex(ha1 + ":" + nonce + ":" + ha2));
            if (challenge.TryGetValue("opaque", out opaque))
                authorization += string.Format(", opaque=\"{0}\"", opaque);
            return authorization;
        } // End-of BuildAuthorization().

        private static string Md5Hex(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        } // End-of Md5Hex().

        /// <summary>
        /// e.g. "RTP/AVP;multicast;destination=224.3.0.1;port=5000-5001;ttl=1" or
        /// "RTP/AVP;unicast;client_port=5000-5001;server_port=6970-6971".
        /// </summary>
        private static RtspTransport ParseTransport(string value)
        {
            RtspTransport transport = new RtspTransport();
            foreach (string rawPart in value.Split(';'))
            {
                string part = rawPart.Trim();
                int equals = part.IndexOf('=');
                string name = (equals < 0 ? part : part.Substring(0, equals)).ToLowerInvariant();
                string argument = equals < 0 ? "" : part.Substring(equals + 1).Trim('"');
                int first, second;
                ParsePortRange(argument, out first, out second);
                switch (name)
                {
                    case "unicast":
                    case "multicast":
                        transport.Cast = name;
                        break;
                    case "destination":
                        IPAddress destination;
                        if (IPAddress.TryParse(argument, out destination))
                            transport.Destination = new IPAddressEx(destination);
                        break;
                    case "port":
                        transport.RtpPort = first;
                        transport.RtcpPort = second;
                        break;
                    case "client_port":
                        transport.ClientRtpPort = first;
                        transport.ClientRtcpPort = second;
                        break;
                    case "server_port":
                        transport.ServerRtpPort = first;
                        transport.ServerRtcpPort = second;
                        break;
                }
            }
            return transport;
        } // End-of ParseTransport().

        /// <summary>
        /// "5000-5001" gives 5000 and 5001; a single "5000" gives 5000 and 5001; anything else 0 and 0.
        /// </summary>
        private static void ParsePortRange(string text, out int first, out int second)
        {
            string[] ports = text.Split('-');
            if (!int.TryParse(ports[0], out first))
                first = 0;
            if (ports.Length < 2 || !int.TryParse(ports[1], out second))
                second = first > 0 ? first + 1 : 0;
        } // End-of ParsePortRange().

        /// <summary>
        /// Splits the SDP into session lines and media sections, each control URI made absolute
        /// against baseUri.
        /// </summary>
        private static RtspSdp ParseSdp(string body, string baseUri)
        {
            RtspSdp sdp = new RtspSdp();
            RtspSdpTrack track = null;
            IPAddressEx sessionGroup = null;
            foreach (string rawLine in body.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r', ' ');
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("m=", StringComparison.Ordinal))
                {
                    // e.g. "m=video 5000 RTP/AVP 96".
                    string[] media = line.Substring(2).Split(' ');
                    int port = 0, payloadType = 0;
                    if (media.Length > 1)
                        int.TryParse(media[1].Split('/')[0], out port);
                    if (media.Length > 3)
                        int.TryParse(media[3], out payloadType);
                    track = new RtspSdpTrack
                    {
                        MediaType = media[0],
                        PayloadType = payloadType,
                        RtpPort = port,
                        RtcpPort = port > 0 ? port + 1 : 0,
                        MulticastGroup = sessionGroup,
                        ControlUri = baseUri
                    };
                    sdp.Tracks.Add(sdp.Tracks.Count, track);
                }

                if (track == null)
                    sdp.GlobalSdpLines.Add(line);
                else
                    track.SdpLines.Add(line);

                if (line.StartsWith("c=", StringComparison.Ordinal))
                {
                    // e.g. "c=IN IP4 224.2.1.1/127".
                    string[] connection = line.Substring(2).Split(' ');
                    IPAddress address;
                    if (connection.Length > 2 && IPAddress.TryParse(connection[2].Split('/')[0], out address))
                    {
                        if (track == null)
                            sessionGroup = new IPAddressEx(address);
                        else
                            track.MulticastGroup = new IPAddressEx(address);
                    }
                }
                else if (track != null && line.StartsWith("a=control:", StringComparison.Ordinal))
                    track.ControlUri = ResolveControlUri(baseUri, line.Substring(10).Trim());
                else if (track != null && line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
                {
                    // e.g. "a=rtpmap:96 H264/90000".
                    int space = line.IndexOf(' ');
                    if (space > 0)
                        track.PayloadInfo = line.Substring(space + 1).Trim();
                }
                else if (track != null && line.StartsWith("a=fmtp:", StringComparison.Ordinal))
                    ParseFmtp(track, line);
            }
            return sdp;
        } // End-of ParseSdp().

        /// <summary>
        /// Takes the parameter sets from sprop-parameter-sets (H.264, told apart by NAL type) or
        /// sprop-vps / sprop-sps / sprop-pps (H.265).
        /// </summary>
        private static void ParseFmtp(RtspSdpTrack track, string line)
        {
            int space = line.IndexOf(' ');
            if (space < 0)
                return;
            foreach (string parameter in line.Substring(space + 1).Split(';'))
            {
                int equals = parameter.IndexOf('=');
                if (equals < 0)
                    continue;
                string name = parameter.Substring(0, equals).Trim().ToLowerInvariant();
                string value = parameter.Substring(equals + 1).Trim();
                try
                {
                    switch (name)
                    {
                        case "sprop-parameter-sets":
                            foreach (string set in value.Split(','))
                            {
                                byte[] nal = Convert.FromBase64String(set);
                                if (nal.Length > 0 && (nal[0] & 0x1F) == 7)
                                    track.Sps = nal;
                                else if (nal.Length > 0 && (nal[0] & 0x1F) == 8)
                                    track.Pps = nal;
                            }
                            break;
                        case "sprop-vps":
                            track.Vps = Convert.FromBase64String(value);
                            break;
                        case "sprop-sps":
                            track.Sps = Convert.FromBase64String(value);
                            break;
                        case "sprop-pps":
                            track.Pps = Convert.FromBase64String(value);
                            break;
                    }
                }
                catch (FormatException)
                {
                    // A parameter set that is not base64 is left out; the stream's own one follows.
                }
            }
        } // End-of ParseFmtp().

        private static string ResolveControlUri(string baseUri, string control)
        {
            // e.g. base "rtsp://host/cam/" with "trackID=1" gives "rtsp://host/cam/trackID=1".
            if (control.Contains("://") || baseUri == null)
                return control;
            if (control == "*")
                return baseUri;
            return baseUri.EndsWith("/", StringComparison.Ordinal) ? baseUri + control : baseUri + "/" + control;
        } // End-of ResolveControlUri().

    } // End-of RtspProtocolHelper class.

} // End-of VelmeRio namespace.
