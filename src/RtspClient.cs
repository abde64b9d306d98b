/*
 * Connects to an RTSP server on a worker thread, negotiates the stream and hands each video track
 * to an RtspClientSession whose events it re-raises as its own. Start launches RtspThread, which
 * loops on the protocol helper's State: without a socket it connects, in Initializing it sends
 * OPTIONS and DESCRIBE and sets up sessions, in InitializedClient it starts them with PLAY, and in
 * Playing it reads interleaved data and sends keep-alives. The socket, the helper, the session
 * list and the partial-read buffers are shared by these steps. Failures tear everything down and
 * retry after a growing delay until Stop signals the thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Ion.Framework;
using Ion.Framework.Logging;
using Ion.Framework.Helpers;

namespace VelmeRio
{
    /// <summary>
    /// Holds one RTSP control socket plus the client-side sessions set up over it. The public
    /// settings are not copied at Start: the worker thread reads the URI and credentials when it
    /// connects, and the stream mode and multicast settings when it sets up a session, so changes
    /// apply on the next connect or setup.
    /// </summary>
    public class RtspClient
    {
        /// <summary>
        /// Every event is raised either directly by the worker thread or from the handlers this
        /// client subscribes to each session, so subscribers run on those threads rather than on
        /// the thread that called Start.
        /// </summary>
        public delegate void OnLivenessChangedHandler(RtspClient sender, bool live);
        public delegate void OnNewDataHandler(RtspClient sender, RtpFrame frame);
        public delegate void OnPacketLostHandler(RtspClient sender, uint packetsLost);
        public delegate void OnRtcpActiveHandler(RtspClient sender, bool active);
        public delegate void OnSetParametersChangeHandler(RtspClient sender);

        /// <summary>
        /// Provides notifications of the server connection liveness.
        /// </summary>
        public virtual event OnLivenessChangedHandler LivenessChanged;
        /// <summary>
        /// Provides notifications about the number of packets lost during a reception interval.
        /// </summary>
        public virtual event OnPacketLostHandler PacketLost;
        /// <summary>
        /// Provides notifications with new data.
        /// </summary>
        public virtual event OnNewDataHandler NewData;
        /// <summary>
        /// Provides notification of changes to the streaming parameters.
        /// </summary>
        public virtual event OnSetParametersChangeHandler NewSetParameters;
        /// <summary>
        /// Provides notifications of the session RTCP activity.
        /// </summary>
        public virtual event OnRtcpActiveHandler RtcpActive;


        /// <summary>
        /// Milliseconds for blocking send and receive on the RTSP socket, so one request or
        /// response wait gives up after this long; KeepAlive puts it back after
        /// ProcessInterleavedData has lowered the receive timeout.
        /// </summary>
        private const int RxTimeout = 2000;                         // 2 seconds.
        /// <summary>
        /// Receive timeout used while Playing, so a silent server still lets the worker thread
        /// return to its loop every 100 ms to check the stop event and the keep-alive interval.
        /// </summary>
        private const int InterleavedTimeout = 100;                 // 100 milliseconds.
        /// <summary>
        /// Milliseconds Stop waits for the worker thread to end.
        /// </summary>
        private const int StopTimeout = 5000;                       // 5 seconds.
        /// <summary>
        /// Byte size of the buffers for SETUP, PLAY and keep-alive replies and for RTSP replies
        /// read from the interleaved stream.
        /// </summary>
        private const int RtspReplyBufferSize = 5000;
        private readonly ILogger m_Logger = ShellContext.GetInstance().Logger;
        private string m_Name = string.Empty;                       // An optional name for this RtspClient for debugging purposes.
        /// <summary>
        /// Any other value, including null, makes SetupClientSession return null, so the connection
        /// is torn down and retried with the capped delay until Stop.
        /// </summary>
        private string m_StreamMode;                                // The transport mode for the stream, either "normal", "multicast", "unicast", "ssm" or "tcp".
        private string m_Username;                                  // RTSP authentication username.
        private string m_Password;                                  // RTSP authentication password.
        private string m_UriString;                                 // RTSP URI (rtsp://<user>:<password>@<host-address>:<port>/<path>?<parameter-key>=<parameter-value>).
        /// <summary>
        /// Kept in step with m_UriString by the Uri setter; both are null after an invalid value,
        /// which stops CreateConnection from connecting.
        /// </summary>
        private Uri m_Uri;                                          // RTSP URI (rtsp://<user>:<password>@<host-address>:<port>/<path>?<parameter-key>=<parameter-value>).
        /// <summary>
        /// Used in normal and multicast modes only when the track's SDP gives no IPv4 multicast
        /// group.
        /// </summary>
        private IPAddressEx m_DefaultMulticastGroup = IPAddressEx.Any; // Generally provided by the server, but may default to 'normalTransportMulticastGroup' and 'normalTransportRtpPort'.      
        private IPAddressEx m_SSMGroup = IPAddressEx.Any;           // Source-Specific Multicast addressing information.
        private int m_SSMPort = 0;                                  // Source-Specific Multicast addressing information.
        private bool m_Started = false;                             // RTSP client operation flag.
        /// <summary>
        /// Manual-reset, so once Stop sets it every later WaitOne returns at once: the backoff
        /// sleeps end early and the worker loop exits on its next check. Start resets it before
        /// launching a new thread.
        /// </summary>
        private readonly ManualResetEvent m_StopRequested = new ManualResetEvent(false); // RTSP client closure request signalling semaphore.
        /// <summary>
        /// Last liveness reported; UpdateLiveness reads it so that a true value is reported only
        /// when the previous report was false.
        /// </summary>
        private bool m_Liveness = false;                            // RTSP connection liveness flag.
        /// <summary>
        /// Seconds CreateConnection waits for the TCP connect; grows by one per failed attempt up
        /// to 10 and returns to 1 on success.
        /// </summary>
        private int m_ConnectAttempt = 1;                           // The number of times the client has attempted to reconnect to the server.
        /// <summary>
        /// Set before each request the thread sends; in Playing, a gap above half the session
        /// timeout triggers KeepAlive.
        /// </summary>
        private DateTime m_LastActivity = DateTime.UtcNow;          // The last time a valid RTSP request/response was sent or received.
        private string m_LastRtspError = string.Empty;              // The most recently generated error string.
        private Thread m_RxThread;                                  // Signalling thread for this RTSP client. 
        private Socket m_Socket;                                    // RTSP connection socket.
        /// <summary>
        /// Holds either '$', a channel byte and a two-byte big-endian length for interleaved media,
        /// or the first four bytes of an RTSP reply.
        /// </summary>
        private byte[] m_Header = new byte[4];                      // Buffer for reading in a 4-byte interleaved data header.
        /// <summary>
        /// These two survive between ProcessInterleavedData calls, so a block cut off by the 100 ms
        /// receive timeout resumes where it stopped. The count includes the four header bytes, so
        /// payload offsets subtract m_Header.Length.
        /// </summary>
        private byte[] m_InterleavedData;                           // Management buffer for reading in interleaved data.
        /// <summary>
        /// Returned to 0 only after a whole block, or an unrecognised header, has been handled.
        /// </summary>
        private int m_TotalDataReceived;                            // Management for reading in interleaved data.
        /// <summary>
        /// Builds requests, parses replies and holds the negotiation State, the parsed SDP, the
        /// reply transport, the session id and the last status code; Reset is called on it whenever
        /// a connection is made, fails or is dropped.
        /// </summary>
        private readonly RtspProtocolHelper m_RtspHelper = new RtspProtocolHelper(); // RTSP protocol helper.

        /// <summary>
        /// A session enters this list only after its SETUP got a 200 reply, and leaves it only
        /// through TeardownClientSession.
        /// </summary>
        private readonly List<RtspClientSession> m_ClientSessions = new List<RtspClientSession>();

        public RtspClient()
        {
        } // End-of RtspClient::RtspClient().


        public string Name
        {
            get                                                     // Get the current RTSP client name.
            {
                // Return the current RTSP client name.
                return m_Name;
            } // End-of Get().

            set                                                     // Set the current RTSP client name.
            {
                // Set the current RTSP client name.
                m_Name = value;
            } // End-of Set().
        } // End-of Name property.

        public string StreamMode
        {
            get                                                     // Get the current stream mode.
            {
                // Return the current RTSP client stream mode.
                return m_StreamMode;
            } // End-of Get().

            set                                                     // Set the current stream mode.
            {
                // Set the current RTSP client stream mode.
                m_StreamMode = value;
            } // End-of Set().
        } // End-of StreamMode property.

        public string Username
        {
            get                                                     // Get the current username.
            {
                // Return the current RTSP client username.
                return m_Username;
            } // End-of Get().

            set                                                     // Set the current username.
            {
                // Set the current username.
                m_Username = value;
            } // End-of Set().
        } // End-of Username property.

        public string Password
        {
            get                                                     // Get the current password.
            {
                // Return the current RTSP client password.
                return m_Password;
            } // End-of Get().

            set                                                     // Set the current password.
            {
                // Set the current RTSP client password.
                m_Password = value;
            } // End-of Set().
        } // End-of Password property.

        /// <summary>
        /// Setting it parses and normalises the value; reading it returns the normalised string, or
        /// null after a rejected value.
        /// </summary>
        public string Uri
        {
            get                                                     // Get the current URI.
            {
                // Return the current RTSP URI.
                return m_UriString;
            } // End-of Get().

            set                                                     // Set the current URI.
            {
                try
                {
                    // Set the current URI.
                    m_UriString = value;
                    if (!m_UriString.StartsWith("rtsp://"))
                        m_UriString = "rtsp://" + m_UriString;
                    m_Uri = new Uri(m_UriString, UriKind.Absolute);
                    // Any parse that ends with another scheme is rejected; the bare throw only
                    // routes into the same catch as a parse error.
                    if (m_Uri.Scheme != "rtsp")
                        throw new Exception();
                }
                catch
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        string.Format(" RtspClient({0}): Cannot set missing or malformed URI: '{1}'", this.Name, value));
                    // With both cleared, CreateConnection makes no attempt, and the worker keeps
                    // reporting lost liveness and backing off until a valid URI is set.
                    m_Uri = null;
                    m_UriString = null;
                }
            } // End-of Set().
        } // End-of Uri property.

        public IPAddressEx DefaultMulticastGroup
        {
            get                                                     // Get the default multicast group.
            {
                // Return the current RTSP client default multicast group.
                return m_DefaultMulticastGroup;
            } // End-of Get().

            set                                                     // Set the default multicast group.
            {
                // Set the current RTSP client default multicast group.
                m_DefaultMulticastGroup = value;
            } // End-of Set().
        } // End-of DefaultMulticastGroup property.

        public IPAddressEx SSMGroup
        {
            get                                                     // Get the SSM group.
            {
                // Return the current RTSP client SSM multicast group.
                return m_SSMGroup;
            } // End-of Get().

            // A null value becomes IPAddressEx.Any, so SetupClientSession never hands a null group
            // to an SSM session.
            set                                                     // Set the SSM group.
            {
                // Set the current RTSP client SSM multicast group.
                m_SSMGroup = value ?? IPAddressEx.Any;
            } // End-of Set().
        } // End-of SSMGroup property.

        /// <summary>
        /// A value of 0 or less means no fixed ports: SetupClientSession then uses 0 for RTP and
        /// RTCP. Otherwise RTCP takes the next port, e.g. 5004 gives 5004 and 5005.
        /// </summary>
        public int SSMPort
        {
            get                                                     // Get the SSM port.
            {
                // Return the current RTSP client SSM port.
                return m_SSMPort;
            } // End-of Get().

            set                                                     // Set the SSM port.
            {
                // Set the current RTSP client SSM port.
                m_SSMPort = value;
            } // End-of Set().
        } // End-of SSMPort property.

        /// <summary>
        /// Returns the first non-null SPS among the video tracks of the current SDP, or null when
        /// none has one. The value follows in-band updates, because SetupClientSession writes each
        /// new SPS a session reports into every video track.
        /// </summary>
        public byte[] Sps
        {
            get                                                     // Get the current SPS.
            {
                foreach (var track in m_RtspHelper.Sdp.Tracks.Values)
                {
                    // Return the current RTSP client SPS.
                    if (track != null && track.MediaType == "video" && track.Sps != null)
                        return track.Sps;
                }
                return null;
            } // End-of Get().
        } // End-of Sps property.

        /// <summary>
        /// Same lookup for the PPS; RtspThread waits for both SPS and PPS before announcing an
        /// H.264 or H.265 stream.
        /// </summary>
        public byte[] Pps
        {
            get                                                     // Get the current PPS.
            {
                foreach (var track in m_RtspHelper.Sdp.Tracks.Values)
                {
                    // Return the current RTSP client PPS.
                    if (track != null && track.MediaType == "video" && track.Pps != null)
                        return track.Pps;
                }
                return null;
            } // End-of Get().
        } // End-of Pps property.

        /// <summary>
        /// Same lookup for the VPS, which only H.265 streams carry; nothing here requires it before
        /// announcing the stream.
        /// </summary>
        public byte[] Vps
        {
            get                                                     // Get the current VPS.
            {
                foreach (var track in m_RtspHelper.Sdp.Tracks.Values)
                {
                    // Return the current RTSP client VPS.
                    if (track != null && track.MediaType == "video" && track.Vps != null)
                        return track.Vps;
                }
                return null;
            } // End-of Get().
        } // End-of Vps property.

        /// <summary>
        /// Holds the server's status description after a non-200 reply and is cleared after a
        /// success or a transport failure, so an empty value does not by itself mean the stream is
        /// running.
        /// </summary>
        public string LastRtspError
        {
            get                                                     // Get the last error message.
            {
                // Return the last RTSP error message.
                return m_LastRtspError;
            } // End-of Get().
        } // End-of LastRtspError property.

        /// <summary>
        /// Launches the worker thread once; a second call while started only logs. The stop event
        /// is reset before the thread starts, otherwise a signal left by an earlier Stop would end
        /// the new loop on its first check.
        /// </summary>
        public bool Start()
        {
            if (!m_Started)
            {
                // Reset the event.
                m_StopRequested.Reset();

                // Start the signalling thread.
                m_RxThread = new Thread(RtspThread);
                m_RxThread.Name = "RtspClient.RtspThread";
                m_RxThread.Start();
                m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                    string.Format(" RtspClient({0}) started.", this.Name));

                // Set the start flag.
                m_Started = true;
            } // End-of if ().
            else
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                    string.Format(" RtspClient({0}) already started.", this.Name));
            } // End-of else.
            // True in both branches: either a thread was just launched or one is already running.
            return m_Started;
        } // End-of Start().

        /// <summary>
        /// Signals the worker, unblocks it and waits for it, so sessions and the socket are closed
        /// by the worker itself before this returns, unless the join times out.
        /// </summary>
        public void Stop()
        {
            if (m_Started)
            {
                // Request closure.
                m_StopRequested.Set();

                // Shutdown the connection socket to de-block the thread.
                if (m_Socket != null)
                {
                    // Shutting down receive makes a blocking Receive return or fail at once
                    // instead of waiting out its timeout; the socket errors this produces are
                    // among those the worker logs silently. Errors from the shutdown itself are
                    // ignored, since the socket may already be closing.
                    try { m_Socket.Shutdown(SocketShutdown.Receive); }
                    catch { }
                } // End-of if ().

                // Wait for the signalling thread to close.
                if (m_RxThread != null)
                {
                    // After StopTimeout (5 s) with the thread still running, the shell is
                    // restarted; the thread reference is dropped either way, so a later Start
                    // creates a fresh thread.
                    if (!m_RxThread.Join(StopTimeout))
                    {
                        m_Logger.Log(TraceModule.Network, TraceLevel.Error,
                            string.Format(" RtspClient({0}) FAILED TO STOP.", this.Name));

                        // Restart the player.
                        ShellContext.GetInstance().RestartShell();
                    } // End-of if ().
                    m_RxThread = null;
                } // End-of if ().

                m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                    string.Format(" RtspClient({0}) stopped.", this.Name));

                // Reset the start flag.
                m_Started = false;
            } // End-of if ().
            else
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                    string.Format(" RtspClient({0}) already stopped.", this.Name));
            } // End-of else.
        } // End-of Stop().


        /// <summary>
        /// Worker loop: connect when there is no socket, drop everything when the socket reports
        /// disconnected, and otherwise advance according to m_RtspHelper.State. It runs until the
        /// stop event is set, then tears down sessions and closes the socket on this thread.
        /// </summary>
        private void RtspThread()
        {
            // Backoff counter: each failure adds one, capped at 10, and waits that many seconds,
            // so delays run 1, 2, 3 ... 10, 10 s. Only a successful StartClientSession resets it,
            // so a connect that succeeds but whose setup then fails keeps the longer delay.
            int delayedFailures = 0;

            // Loop while no closure request has been received.
            while (!m_StopRequested.WaitOne(0))
            {
                try
                {
                    // If not connected to a server...
                    if (m_Socket == null)
                    {
                        // Wait for a successful connection.
                        if (!CreateConnection())
                        {
                            // Report a loss of connection to the server.
                            UpdateLiveness(false);

                            // Delay and retry...
                            delayedFailures = Math.Min(delayedFailures + 1, 10);
                            // The wait is on the stop event, so Stop cuts a 10 s backoff short;
                            // e.g. after the third failure in a row this waits 3000 ms.
                            m_StopRequested.WaitOne(1000 * delayedFailures);
                        } // End-of if ().
                        // Goes straight back to the loop test so a stop request is seen before the
                        // next state step.
                        continue;
                    } // End-of if ().
                    else                                            // Else we are connected to the server so...
                    {
                        // If the connection has dropped...
                        if (!m_Socket.Connected)
                        {
                            // Stop any running Session instances.
                            StopSessionsAndConnection();
                            // Delay and retry...
                            delayedFailures = Math.Min(delayedFailures + 1, 10);
                            m_StopRequested.WaitOne(1000 * delayedFailures);
                            continue;
                        } // End-of if ().

                        // RTSP negotiation in progress in this client.
                        switch (m_RtspHelper.State)
                        {
                            // Establish the RTSP connection.
                            case RtspState.Initializing:
                            {
                                // Setup the RTSP connection.
                                if (InitConnection())
                                {
                                    // Setup all tracks.  
                                    foreach (var track in m_RtspHelper.Sdp.Tracks.Values)
                                    {
                                        // Only video tracks get sessions; other media in the SDP
                                        // are ignored. The loop runs over the tracks parsed from
                                        // the DESCRIBE reply in InitConnection.
                                        if (track.MediaType == "video")
                                        {
                                            // Create a new client-side session.
                                            RtspClientSession session = SetupClientSession(track);
                                            // A null session means SETUP or the session's local
                                            // connections failed, or the stream mode is unknown;
                                            // the else branch then drops all sessions and the
                                            // socket.
                                            if (session != null)
                                            {
                                                // Announces the codec with an empty frame before any
                                                // media arrives. JPEG needs no parameter sets, while
                                                // H.264 and H.265 are announced only when SPS and
                                                // PPS came from the SDP; otherwise no announcement
                                                // is made at this point.
                                                if (session.CodecFormat == "JPEG")
                                                    NewData?.Invoke(this, new RtpFrame(0) { MediaType = RtpMediaType.JPEG });
                                                else
                                                {
                                                    // Wait until we have SPS & PPS before sending a NewData request.
                                                    if (Sps != null && Pps != null)
                                                    {
                                                        if (session.CodecFormat == "H265")
                                                            NewData?.Invoke(this, new RtpFrame(0) { MediaType = RtpMediaType.H265 });
                                                        else if (session.CodecFormat == "H264")
                                                            NewData?.Invoke(this, new RtpFrame(0) { MediaType = RtpMediaType.H264 });
                                                    } // End-of if ().
                                                } // End-of else.
                                            } // End-of if ().
                                            else    // Else setup of the client-side session failed so...
                                            {
                                                // Stop the server process.
                                                StopSessionsAndConnection();
                                                // Delay and retry...
                                                delayedFailures = Math.Min(delayedFailures + 1, 10);
                                                m_StopRequested.WaitOne(1000 * delayedFailures);
                                                // The connection is gone, so no further track is
                                                // set up on it.
                                                break;
                                            } // End-of else.
                                        } // End-of if ().
                                    } // End-of foreach ().
                                } // End-of if ().
                                else    // Else the RTSP connection failed so...
                                {
                                    // Stop the server process.
                                    StopSessionsAndConnection();
                                    // Delay and retry...
                                    delayedFailures = Math.Min(delayedFailures + 1, 10);
                                    m_StopRequested.WaitOne(1000 * delayedFailures);
                                } // End-of else.
                                // No explicit state change here: the next step is picked from
                                // whatever State the helper holds after these exchanges.
                                break;
                            } // End-of case.

                            // Start any client sessions.
                            case RtspState.InitializedClient:
                            {
                                // For each client session...
                                foreach (RtspClientSession clientSession in m_ClientSessions)
                                {
                                    // A started session clears the backoff counter, so the next
                                    // failure waits only 1 s.
                                    if (StartClientSession(clientSession))
                                        delayedFailures = 0;
                                    else    // Else the session failed to start so...
                                    {
                                        // Stop this client session.
                                        StopClientSession(clientSession);

                                        // Teardown this client session.
                                        TeardownClientSession(clientSession);

                                        // Reset things so we can go around again...
                                        DestroyConnection();
                                        // Connection loss is reported here because
                                        // DestroyConnection itself raises no event.
                                        UpdateLiveness(false);

                                        // Delay and retry...
                                        delayedFailures = Math.Min(delayedFailures + 1, 10);
                                        m_StopRequested.WaitOne(1000 * delayedFailures);
                                        // Leaving the foreach is required: TeardownClientSession
                                        // removed this session from m_ClientSessions, and
                                        // advancing the enumerator over the changed list would
                                        // throw InvalidOperationException.
                                        break;
                                    } // End-of else.
                                } // End-off foreach ().
                                break;
                            } // End-of case.

                            // Process any interleaved TCP data.
                            case RtspState.Playing:
                            {
                                // Process interleaved data being supplied by the server.
                                ProcessInterleavedData();

                                // Guard against time jump backwards.
                                if (DateTime.UtcNow < m_LastActivity)
                                    m_LastActivity = DateTime.MinValue;

                                // Send a keep-alive OPTIONS request if required (at 1/2 the timeout interval).
                                var timeElapsed = DateTime.UtcNow - m_LastActivity;
                                // With a session timeout of 60 s, an OPTIONS is sent once more
                                // than 30 s pass since the last recorded request. Setting MinValue
                                // just above makes the elapsed time huge, so a backward clock jump
                                // forces an immediate keep-alive instead of a long silence.
                                if (timeElapsed.TotalSeconds > (m_RtspHelper.SessionTimeout / 2))
                                    KeepAlive();
                                break;
                            } // End-of case.

                            // Unexpected server state.
                            default:
                            {
                                // Any other State lands in the general catch below, which logs it
                                // and applies the backoff.
                                throw new Exception(string.Format("Unsupported RTSP client state '{0}'.", m_RtspHelper.State.ToString()));
                            } // End-of case.
                        } // End-of switch ().
                    } // End-of else.
                } // End-of try.
                catch (SocketException se)
                {
                    // Ignore these, the closure will be dealt with by the Stop() process.
                    if (se.SocketErrorCode != SocketError.TimedOut
                        && se.SocketErrorCode != SocketError.Shutdown
                        && se.SocketErrorCode != SocketError.Interrupted
                        && se.SocketErrorCode != SocketError.ConnectionAborted)
                    {
                        // Error.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): RtspThread - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                        m_Logger.Log(TraceModule.Network, se);
                    } // End-of if().
                } // End-of catch.
                catch (Exception ex)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error,
                        string.Format(" RtspClient({0}): Error while processing RTSP negotiation.", this.Name));
                    // Unlike the socket errors above, which loop again with no delay, any other
                    // exception, such as the unsupported-state throw, counts as a failure and
                    // waits out the backoff before the next cycle.
                    m_Logger.Log(TraceModule.Network, ex);

                    // Delay and retry...
                    delayedFailures = Math.Min(delayedFailures + 1, 10);
                    m_StopRequested.WaitOne(1000 * delayedFailures);
                } // End-of catch.
            } // End-of while ().

            // Stop the server process.
            StopSessionsAndConnection();
        } // End-of RtspThread().

        /// <summary>
        /// Stops and tears down the first listed session until none remain; the loop ends only
        /// because TeardownClientSession removes the session it is given. Then the socket is
        /// closed, the helper reset and connection loss reported.
        /// </summary>
        private void StopSessionsAndConnection()
        {
            // Stop/teardown any client sessions.
            while (m_ClientSessions.Count > 0)
            {
                // Get the first session instance.
                RtspClientSession session = m_ClientSessions[0];

                // Stop this client session.
                StopClientSession(session);

                // Teardown this client session.
                TeardownClientSession(session);
            } // End-of while ().

            // Close the RTSP connection.
            DestroyConnection();

            // Report a loss of connection to the server.
            UpdateLiveness(false);
        } // End-of StopSessionsAndConnection().

        /// <summary>
        /// Opens the TCP control socket when none exists and a URI is set, returning true only when
        /// the connect finished within the current wait and the socket reports connected. On
        /// success it resets the helper and loads it with the server, port, credentials and path;
        /// on any failure it resets the helper, closes the socket and lengthens the next wait.
        /// </summary>
        private bool CreateConnection()
        {
            bool success = false;
            try
            {
                // If no connection has yet been made but we have a URI...
                if (m_Socket == null && m_Uri != null)
                {
                    // See if we need to perform a DNS lookup...
                    bool requiresDnsLookup = m_Uri.Host.Any(x => Char.IsLetter(x));
                    // A host containing any letter is resolved by DNS and the first returned IPv4
                    // address is used, as the socket is IPv4; otherwise the host is parsed as a
                    // literal IP address, and a malformed one ends in the FormatException catch.
                    // IPAddress.None stays when the lookup returns no IPv4 address.
                    IPAddress ipAddress = IPAddress.None;
                    if (requiresDnsLookup)
                    {
                        // Get the list of IP addresses for this DNS name.
                        IPHostEntry hostEntry = Dns.GetHostEntry(m_Uri.Host);
                        ipAddress = hostEntry.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.None;
                    } // End-of if ().
                    else
                    {
                        // No DNS lookup required, we already have an IP address.
                        ipAddress = IPAddress.Parse(m_Uri.Host);
                    } // End-of else.
                    int serverPort = (m_Uri.IsDefaultPort ? 554 : m_Uri.Port);

                    // Create the RTSP socket.
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // IPv4 TCP socket in blocking mode, so every later Send and Receive waits up
                    // to RxTimeout (2 s) before throwing a TimedOut SocketException.
                    m_Socket.Blocking = true;
                    m_Socket.ReceiveTimeout = RxTimeout;
                    m_Socket.SendTimeout = RxTimeout;

                    // Set the destination endpoint.
                    IAsyncResult result = m_Socket.BeginConnect(ipAddress, serverPort, null, null);
                    // Waits m_ConnectAttempt seconds for the connect, e.g. 3000 ms on the third
                    // consecutive attempt. A connect still pending when this returns false is
                    // abandoned when the finally closes the socket.
                    success = result.AsyncWaitHandle.WaitOne(m_ConnectAttempt * 1000, true);

                    // Verify the connection.
                    if (success)
                    {
                        // A connect that finished may still have failed, so Connected decides the
                        // result.
                        success = m_Socket.Connected;
                        if (success)
                        {
                            // Connection succeeded.
                            m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                                string.Format(" RtspClient({0}): RTSP connection established with {1}.", this.Name, m_Uri.Host));
                            // Resets the connect wait to 1 s for the next time the connection is
                            // lost.
                            m_ConnectAttempt = 1;

                            // Clear the protocol helper state.
                            m_RtspHelper.Reset();

                            // Set the destination... 
                            m_RtspHelper.Server = m_Uri.Host;
                            m_RtspHelper.Port = (uint)serverPort;
                            m_RtspHelper.Username = m_Username;
                            m_RtspHelper.Password = m_Password;
                            // PathAndQuery keeps both the path and any query string, so parameters
                            // in the URI are not lost.
                            m_RtspHelper.UriPath = m_Uri.PathAndQuery;
                        } // End-of if ().
                        else
                        {
                            // Connection failed.
                            m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                                string.Format(" RtspClient({0}): RTSP connection failed with {1}.", this.Name, m_Uri.Host));
                        } // End-of else.
                    } // End-of if ().
                    else
                    {
                        // Connection timed out.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                            string.Format(" RtspClient({0}): RTSP connection timed out with {1}.", this.Name, m_Uri.Host));
                    } // End-of else.
                } // End-of if ().
            } // End-of try.
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode != SocketError.TimedOut
                    && se.SocketErrorCode != SocketError.Shutdown
                    && se.SocketErrorCode != SocketError.Interrupted
                    && se.SocketErrorCode != SocketError.ConnectionAborted)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): CreateConnection - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                    m_Logger.Log(TraceModule.Network, se);
                } // End-of if().
                // The finally closes the socket and clears the field.
                success = false;
            } // End-of catch.
            catch (FormatException)
            {
                // Error.
                m_Logger.Log(TraceModule.Network, TraceLevel.Warning, "RtspClient(" + this.Name + "): CreateConnection - Invalid URL format");
                // Raised by IPAddress.Parse for a host that has no letters but is not a valid
                // address.
                success = false;
            } // End-of catch.
            finally
            {
                // Every failed path ends here: the helper is reset, any socket is closed, and the
                // next connect wait grows by 1 s up to 10 s, e.g. 1, 2, 3 ... 10 s over repeated
                // failures.
                if (!success)
                {
                    // Clear the protocol helper state.
                    m_RtspHelper.Reset();

                    // If we have a socket object...
                    if (m_Socket != null)
                    {
                        // Close it.
                        m_Socket.Close();
                        m_Socket = null;
                    } // End-of if ().

                    // Change the connection request retry interval.
                    m_ConnectAttempt = Math.Min(m_ConnectAttempt + 1, 10);
                } // End-of if ().
            } // End-of finally.
            return success;
        } // End-of CreateConnection().

        /// <summary>
        /// Sends OPTIONS then DESCRIBE on the fresh connection, each resent once after a 401 reply,
        /// and returns true only if both end in 200. The helper keeps the parsed SDP, whose tracks
        /// RtspThread then sets up. Socket errors give false; other exceptions reach RtspThread's
        /// general catch.
        /// </summary>
        private bool InitConnection()
        {
            bool success;
            // Shared by both replies; a DESCRIBE reply with its SDP body must fit in these 1500
            // bytes, since WaitForRtspResponse reads only into this buffer.
            byte[] buffer = new byte[1500];

            try
            {
                // The URI's port, or the RTSP default port.
                int serverPort = (m_Uri.IsDefaultPort ? 554 : m_Uri.Port);

                // Build the URI string with the port written out.
                string uriString = String.Format("rtsp://{0}:{1}{2}", m_Uri.Host, serverPort, m_Uri.PathAndQuery);
                m_LastActivity = DateTime.UtcNow;
                success = SendRtspRequest(m_RtspHelper.BuildOptionsRequest(uriString));
                if (success)
                {
                    int receiveCount = WaitForRtspResponse(buffer);
                    success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                }
                // A 401 reply gets exactly one more attempt, with the request built again by the
                // helper after it has parsed the 401; a second 401 falls into the non-200 branch
                // below.
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    success = SendRtspRequest(m_RtspHelper.BuildOptionsRequest(uriString));
                    if (success)
                    {
                        int receiveCount = WaitForRtspResponse(buffer);
                        success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                    }
                }
                // Only a 200 clears the last error; any other parsed status records the server's
                // description and fails, while a send or parse failure leaves the error empty.
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                        String.Format(" RtspClient({0}): RTSP OPTIONS successful ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                }
                else if (success)
                {
                    m_LastRtspError = m_RtspHelper.StatusCodeDescription;
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        String.Format(" RtspClient({0}): RTSP OPTIONS failed ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                    // Fail.
                    success = false;
                }
                else
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        String.Format(" RtspClient({0}): RTSP OPTIONS failed with {1}.", this.Name, m_Uri.Host));
                }

                m_LastActivity = DateTime.UtcNow;
                // DESCRIBE is sent only if OPTIONS succeeded; it goes through the same single
                // retry on 401 and the same status checks.
                if (success)
                    success = SendRtspRequest(m_RtspHelper.BuildDescribeRequest(uriString));
                if (success)
                {
                    int receiveCount = WaitForRtspResponse(buffer);
                    success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                }
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    success = SendRtspRequest(m_RtspHelper.BuildDescribeRequest(uriString));
                    if (success)
                    {
                        int receiveCount = WaitForRtspResponse(buffer);
                        success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                    }
                }
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                        string.Format(" RtspClient({0}): RTSP DESCRIBE successful ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                }
                else if (success)
                {
                    m_LastRtspError = m_RtspHelper.StatusCodeDescription;
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        string.Format(" RtspClient({0}): RTSP DESCRIBE failed ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                    // Fail.
                    success = false;
                }
                else
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        string.Format(" RtspClient({0}): RTSP DESCRIBE failed with {1}.", this.Name, m_Uri.Host));
                }
                // The SDP is logged at verbose level whatever the outcome, from whatever the
                // helper holds after this exchange.
                StringBuilder buff = new StringBuilder();
                buff.AppendLine(string.Format(" RtspClient({0}): SDP reported:", this.Name));
                foreach (string line in m_RtspHelper.Sdp.GlobalSdpLines)
                    buff.AppendLine(line);
                foreach (var track in m_RtspHelper.Sdp.Tracks.Values)
                {
                    foreach (string line in track.SdpLines)
                        buff.AppendLine(line);
                }
                m_Logger.Log(TraceModule.Network, TraceLevel.Verbose, buff.ToString());
            }
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode != SocketError.TimedOut
                    && se.SocketErrorCode != SocketError.Shutdown
                    && se.SocketErrorCode != SocketError.Interrupted
                    && se.SocketErrorCode != SocketError.ConnectionAborted)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error, 
                        string.Format("RtspClient({0}): InitConnection - Socket exception ({1}):", 
                        this.Name, se.SocketErrorCode));
                    m_Logger.Log(TraceModule.Network, se);
                }
                success = false;
            } // End-of catch.
            return success;

        } // End-of InitConnection().

        /// <summary>
        /// Closes and clears the socket, resetting the helper in the finally whether or not closing
        /// threw, so the next connection starts from a freshly reset helper. It raises no liveness
        /// event itself, so callers report the loss.
        /// </summary>
        private void DestroyConnection()
        {
            try
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Notice, 
                    String.Format(" RtspClient({0}): Closing RTSP connection with {1}.", this.Name, m_Uri.Host));
                if (m_Socket != null)
                {
                    m_Socket.Close();
                    m_Socket = null;
                } // End-of if ().
            } // End-of try.
            catch (Exception ex)
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                    String.Format(" RtspClient({0}): DestroyConnection - Exception {1}.", this.Name, ex.Message));
                // A close that throws still leaves the field null, so the worker loop will try to
                // reconnect.
                m_Socket = null;
            } // End-of catch.
            finally
            {
                // Clear the protocol helper state.
                m_RtspHelper.Reset();
            } // End-of finally.
        } // End-of DestroyConnection().

        /// <summary>
        /// Sends an OPTIONS to hold the server session open and records the time if it went out. In
        /// non-tcp modes the reply is read here; in tcp mode it arrives in the interleaved stream
        /// and is picked up by ProcessInterleavedData.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                // Uses the URI as stored, without the explicit port InitConnection adds.
                bool success = SendRtspRequest(m_RtspHelper.BuildOptionsRequest(m_UriString));
                if (success)
                    m_LastActivity = DateTime.UtcNow;

                // Outside tcp mode the 100 ms receive timeout set by ProcessInterleavedData is
                // raised back to RxTimeout first, so the reply wait lasts up to 2 s.
                if (this.StreamMode != "tcp")
                {
                    // The response for these requests are captured by the main RTSP thread in ProcessInterleavedData()
                    // or are high enough priority that they don't have to be processed at all.
                    m_Socket.ReceiveTimeout = RxTimeout;
                    if (success)
                    {
                        byte[] buffer = new byte[RtspReplyBufferSize];
                        int receiveCount = WaitForRtspResponse(buffer);
                        success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                    }

                }
            }
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode != SocketError.TimedOut
                    && se.SocketErrorCode != SocketError.Shutdown
                    && se.SocketErrorCode != SocketError.Interrupted
                    && se.SocketErrorCode != SocketError.ConnectionAborted)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error,
                        string.Format("RtspClient({0}): KeepAlive - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                    m_Logger.Log(TraceModule.Network, se);
                }
            }
        } // End-of KeepAlive().

        /// <summary>
        /// Drains what is waiting on the RTSP socket while Playing: each pass reads a 4-byte header
        /// and then either an interleaved media block, passed to every session using its channel,
        /// or an RTSP reply, passed to ProcessInterleavedResponse. It keeps going while the socket
        /// has bytes available; a receive timeout or other socket error ends the call, leaving
        /// partial state in the fields for the next call.
        /// </summary>
        private void ProcessInterleavedData()
        {
            try
            {
                // Don't block for long.
                m_Socket.ReceiveTimeout = InterleavedTimeout;

                // For each interleaved data set...
                do
                {
                    // Receive the interleaved data header (if any).
                    bool first = false;
                    // -1 lets each read loop run at least once; a Receive returning 0, meaning the
                    // peer closed the connection, ends the loop.
                    int receiveCount = -1;
                    // Resumes a partly read header; 'first' records that header bytes were read in
                    // this call, which is when a new payload buffer may be allocated.
                    while ((m_TotalDataReceived < m_Header.Length) && (receiveCount != 0))
                    {
                        receiveCount = m_Socket.Receive(m_Header, m_TotalDataReceived, m_Header.Length - m_TotalDataReceived, SocketFlags.None);
                        m_TotalDataReceived += receiveCount;
                        first = true;
                    } // End-of while ().
                    if (m_TotalDataReceived > 0)
                    {
                        // '$' marks an interleaved block: a channel byte, then the length
                        // big-endian. Example: bytes 24 01 05 DC give channel 1 and length 0x05DC
                        // = 1500 bytes.
                        if (m_Header[0] == '$')         // Interleaved Audio/Video Data...
                        {
                            // Extract the channel.
                            byte channel = m_Header[1];

                            // Extract the data length.
                            int length = ((m_Header[2] << 8) + m_Header[3]);
                            // A zero length carries no payload and is skipped.
                            if (length > 0)
                            {
                                // Allocated only when the header was read in this call; a resumed
                                // block keeps the buffer partly filled by the earlier call.
                                if (first)
                                {
                                    // Allocate an appropriate buffer.
                                    m_InterleavedData = new byte[length];
                                }

                                // Receive all of the data.
                                receiveCount = -1;
                                // The payload offset is the total minus the 4 header bytes; e.g.
                                // with 504 bytes counted, 500 payload bytes are in place and the
                                // next read asks for length - 500.
                                while ((m_TotalDataReceived - m_Header.Length) < length && (receiveCount != 0))
                                {
                                    receiveCount = m_Socket.Receive(m_InterleavedData, m_TotalDataReceived - m_Header.Length,
                                        length - (m_TotalDataReceived - m_Header.Length), SocketFlags.None);
                                    m_TotalDataReceived += receiveCount;
                                }

                                // If we have the entire payload...
                                if ((m_TotalDataReceived - m_Header.Length) >= length)
                                {
                                    // Process it.
                                    foreach (var session in m_ClientSessions)
                                    {
                                        // Every session whose RTP or RTCP channel matches gets the
                                        // same buffer; a block for an unknown channel is dropped.
                                        if (channel == session.RtpChannel || channel == session.RtcpChannel)
                                        {
                                            session.ProcessDataFromChannel(channel, m_InterleavedData);
                                        } // End-of if ().
                                    } // End-of foreach().
                                } // End-of if ().
                            } // End-of if ().
                        } // End-of if ().
                        else if ((m_Header[0] == 'R') && (m_Header[1] == 'T') && (m_Header[2] == 'S') && (m_Header[3] == 'P'))  // RTSP Response...
                        {
                            // An RTSP reply starts the buffer with the four header bytes already
                            // read, then is read one byte at a time so no interleaved data behind
                            // it is consumed.
                            if (first)
                            {
                                // Allocate an appropriate buffer.
                                m_InterleavedData = new byte[RtspReplyBufferSize];
                                Array.Copy(m_Header, m_InterleavedData, m_Header.Length);
                            }

                            // Read in the remainder of the RTSP response.
                            // (RTSP responses always end in a pair of CR-LF characters)
                            int count = 0;
                            receiveCount = -1;
                            // Stops at four consecutive CR or LF bytes, the blank line ending the
                            // reply header, e.g. '\r\n\r\n'; any other byte resets the run. A
                            // body, if any, is not read here.
                            while (count < 4 && receiveCount != 0)
                            {
                                receiveCount = m_Socket.Receive(m_InterleavedData, m_TotalDataReceived, 1, SocketFlags.None);
                                m_TotalDataReceived += receiveCount;
                                if (m_InterleavedData[m_TotalDataReceived - 1] == (char)0x0A || m_InterleavedData[m_TotalDataReceived - 1] == (char)0x0D)
                                {
                                    ++count;
                                }
                                else
                                {
                                    count = 0;
                                }
                            }

                            // If we have received a complete RTSP response...
                            if (count >= 4)
                            {
                                // Process it.
                                ProcessInterleavedResponse(m_InterleavedData, m_TotalDataReceived);
                            }
                        } // End-of else if().
                    } // End-of if().

                    // Clean up.
                    m_InterleavedData = null;
                    // A header that is neither '$' nor 'RTSP' falls through to this reset and is
                    // dropped. A receive timeout mid-block skips this reset, which is what lets
                    // the next call resume.
                    m_TotalDataReceived = 0;
                } while ((m_RtspHelper.State == RtspState.Playing) && (m_Socket.Available > 0));
            } // End-of try.
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode != SocketError.TimedOut
                    && se.SocketErrorCode != SocketError.Shutdown
                    && se.SocketErrorCode != SocketError.Interrupted
                    && se.SocketErrorCode != SocketError.ConnectionAborted)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error, 
                        String.Format("RtspClient({0}): ProcessInterleavedData - Socket exception:", this.Name));
                    m_Logger.Log(TraceModule.Network, se);
                } // End-of if ().
            } // End-of catch.
            catch (Exception ex)
            {
                // Error.
                m_Logger.Log(TraceModule.Network, TraceLevel.Error, 
                    String.Format(" RtspClientSession({0}): ProcessInterleavedData - Unknown error while processing data.", this.Name));
                m_Logger.Log(TraceModule.Network, ex);
            } // End-of catch.
        } // End-of ProcessInterleavedData().

        /// <summary>
        /// Acts only when the last request sent was PLAY: a 200 clears the last error, any other
        /// reply records it and gives false. Replies to other requests read from the stream are not
        /// parsed and count as success.
        /// </summary>
        private bool ProcessInterleavedResponse(byte[] response, int received)
        {
            bool success = true;
            if (m_RtspHelper.LastRequest == RtspMethod.PLAY)
            {
                success = m_RtspHelper.ParseRtspResponse(response, 0, received);
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice,
                        String.Format(" RtspClient({0}): RTSP PLAY successful ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                }
                else if (success)
                {
                    m_LastRtspError = m_RtspHelper.StatusCodeDescription;
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        String.Format(" RtspClient({0}): RTSP PLAY failed ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                    success = false;
                }
                else
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        String.Format(" RtspClient({0}): RTSP PLAY failed with {1}.", this.Name, m_Uri.Host));
                    success = false;
                }
            }
            return success;
        } // End-of ProcessInterleavedResponse().

        /// <summary>
        /// Builds a session for one SDP track, fills in codec, server address and transport
        /// settings from the stream mode, runs SETUP, and adds it to m_ClientSessions if the final
        /// reply was 200. Returns null when the SETUP exchange does not end in 200 or the stream
        /// mode is unknown, which makes RtspThread drop everything and retry.
        /// </summary>
        private RtspClientSession SetupClientSession(RtspSdpTrack track)
        {
            // The session starts with the parameter sets known from the SDP; the three handlers
            // copy any new SPS, PPS or VPS it reports into every video track, so the Sps, Pps and
            // Vps properties and later sessions see them.
            RtspClientSession session = new RtspClientSession(this.Sps, this.Pps, this.Vps);
            session.SpsChanged += (byte[] newSps) =>
            {
                foreach (var sdpTrack in m_RtspHelper.Sdp.Tracks.Values)
                {
                    if (sdpTrack != null && sdpTrack.MediaType == "video")
                        sdpTrack.Sps = newSps;
                }
            };
            session.PpsChanged += (byte[] newPps) =>
            {
                foreach (var sdpTrack in m_RtspHelper.Sdp.Tracks.Values)
                {
                    if (sdpTrack != null && sdpTrack.MediaType == "video")
                        sdpTrack.Pps = newPps;
                }
            };
            session.VpsChanged += (byte[] newVps) =>
            {
                foreach (var sdpTrack in m_RtspHelper.Sdp.Tracks.Values)
                {
                    if (sdpTrack != null && sdpTrack.MediaType == "video")
                        sdpTrack.Vps = newVps;
                }
            };
            // The SSRC set next comes from GenerateSSRC seeded with the track's payload type, so
            // tracks with different payload types get different SSRCs on the same board.
            session.Name = this.Name;

            // Use the payload type to seed the SSRC generator.
            session.Ssrc = GenerateSSRC((uint)track.PayloadType);

            // Set the codec type.
            switch (track.PayloadType)
            {
                // Payload type 26 is the static RTP type for JPEG. Dynamic types are told apart by
                // the encoding name in PayloadInfo; a name starting with neither H265 nor H264
                // leaves CodecFormat unset, and RtspThread then raises no codec announcement for
                // that track.
                case 26:
                    session.CodecFormat = "JPEG"; break;
                default:
                    if (track.PayloadInfo.StartsWith("H265"))
                        session.CodecFormat = "H265";
                    else if (track.PayloadInfo.StartsWith("H264"))
                        session.CodecFormat = "H264";
                    break;
            } // (end RTP.PayloadType switch)

            // Set the server IP address.
            IPAddressEx serverIpAddress;
            // Same letter test and IPv4 choice as CreateConnection; an unresolved name leaves the
            // server address as IPAddressEx.Any with a warning instead of failing the setup.
            if (m_Uri.Host.Any(x => Char.IsLetter(x)))
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(m_Uri.Host);
                IPAddress address = hostEntry.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                    serverIpAddress = new IPAddressEx(address);
                else
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning,
                        String.Format(" RtspClient({0}): Unable to resolve DNS name '{1}'.", this.Name, m_Uri.Host));
                    serverIpAddress = IPAddressEx.Any;
                }
            }
            else
            {
                serverIpAddress = IPAddressEx.Parse(m_Uri.Host);
            }
            session.ServerAddress = serverIpAddress;

            // Select the appropriate endpoint settings.
            switch (this.m_StreamMode)
            {
                // 'normal' starts as multicast using the ports from the SDP track; unlike
                // 'multicast' it falls back to unicast further down when the multicast SETUP or
                // the reconnection fails.
                case "normal":
                case "multicast":
                    session.TransportMode = "multicast";
                    session.RtpPort = track.RtpPort;
                    session.RtcpPort = track.RtcpPort;
                    // The SDP group is used only when it is an IPv4 multicast address; otherwise
                    // DefaultMulticastGroup is used.
                    if (track.MulticastGroup != null && track.MulticastGroup.IsIPv4Multicast)
                        session.MulticastGroup = track.MulticastGroup;
                    else
                        session.MulticastGroup = this.m_DefaultMulticastGroup;
                    break;

                // No ports are set here before TrySetupClientSession opens the session's
                // connections.
                case "unicast":
                    session.TransportMode = "unicast";
                    break;

                // SSM uses the configured group and port pair rather than those in the SDP track.
                case "ssm":
                    session.TransportMode = "ssm";
                    session.MulticastGroup = this.SSMGroup;
                    session.RtpPort = (this.SSMPort > 0) ? this.SSMPort : 0;
                    session.RtcpPort = (this.SSMPort > 0) ? (this.SSMPort + 1) : 0;
                    break;

                case "tcp":
                    session.TransportMode = "tcp";
                    break;

                default:
                    session = null;
                    break;
            } // End-of switch ().

            // Setup/open the client-side RTP session.
            if (session != null)
            {
                // Setup the RTP session...
                try
                {
                    m_LastActivity = DateTime.UtcNow;
                    bool success = false;
                    // Multicast and normal modes first send SETUP with the configured group and
                    // ports, then adapt to what the Transport in the server's reply says.
                    if (session.TransportMode == "multicast")
                    {
                        success = TrySetupClientSession(track, session);
                        if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                        {
                            // An empty cast counts as multicast. If the server changed the port
                            // pair or the destination group, the open connections are closed and
                            // reopened on the server's values; object.Equals also handles a null
                            // destination.
                            switch (m_RtspHelper.Transport.Cast.ToLower())
                            {
                                case "":
                                case "multicast":
                                {
                                    // Check for server's modification of pre-configured multicast parameters.
                                    if ((m_RtspHelper.Transport.RtpPort != session.RtpPort) || (m_RtspHelper.Transport.RtcpPort != session.RtcpPort) || (!object.Equals(m_RtspHelper.Transport.Destination, session.MulticastGroup)))
                                    {
                                        // Reset the session connections.
                                        session.CloseConnections();

                                        // Log this event.
                                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session overridden by server, updating session connections...", this.Name));

                                        // Update the session.
                                        session.RtpPort = m_RtspHelper.Transport.RtpPort;
                                        session.RtcpPort = m_RtspHelper.Transport.RtcpPort;
                                        session.MulticastGroup = m_RtspHelper.Transport.Destination;

                                        // Open the session connections.
                                        success = session.CreateConnections();
                                        if (success)
                                        {
                                            m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session: {1}:{2}-{3}", this.Name, session.MulticastGroup, session.RtpPort, session.RtcpPort));
                                        } // End-of if ().
                                        else
                                        {
                                            success = false;
                                            // Failing to reopen on the server's values turns a
                                            // normal-mode session into unicast, so the SETUP
                                            // further down is sent again as unicast; in multicast
                                            // mode the session is dropped.
                                            if (this.m_StreamMode == "normal")
                                                session.TransportMode = "unicast";
                                        } // End-of else.
                                    } // End-of if ().
                                    break;
                                } // End-of case ().
                                // A unicast answer is accepted only in normal mode: the server's
                                // client and server ports are copied, and connections are reopened
                                // only when the client ports differ from the session's RTP/RTCP
                                // ports. The transport mode stays multicast, so no second SETUP is
                                // sent; in multicast mode this answer fails the setup.
                                case "unicast":
                                {
                                    // Check for server's mode override.
                                    if (this.m_StreamMode == "normal")
                                    {
                                        // Log this event.
                                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session overridden by server, updating session connections...", this.Name));

                                        // Update the client session before we open it.
                                        session.ClientRtpPort = m_RtspHelper.Transport.ClientRtpPort;
                                        session.ClientRtcpPort = m_RtspHelper.Transport.ClientRtcpPort;
                                        session.ServerRtpPort = m_RtspHelper.Transport.ServerRtpPort;
                                        session.ServerRtcpPort = m_RtspHelper.Transport.ServerRtcpPort;

                                        // Only create connections if the client ports have changed.
                                        if (m_RtspHelper.Transport.ClientRtpPort != session.RtpPort || m_RtspHelper.Transport.ClientRtcpPort != session.RtcpPort)
                                        {
                                            // Close the previous connections...
                                            session.CloseConnections();

                                            // Open fresh session connections.
                                            success = session.CreateConnections();
                                        }
                                        if (success)
                                        {
                                            m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session: {1}:{2}-{3} -> (localhost):{4}-{5}", this.Name, m_Uri.Host, session.ServerRtpPort, session.ServerRtcpPort, session.ClientRtpPort, session.ClientRtcpPort));
                                        } // End-of if ().
                                        else
                                        {
                                            success = false;
                                        } // End-of else.
                                    } // End-of if ().
                                    else
                                        success = false;
                                    break;
                                } // End-of case ().

                                // Any other cast in the reply fails the setup in both modes.
                                default:
                                {
                                    success = false;
                                    break;
                                } // End-of case ().
                            } // End-of switch ().
                        } // End-of if ().
                        else    // Else the transport setup failed and we are basically in 'normal' mode so...
                        {
                            // A failed or non-200 multicast SETUP in normal mode switches to
                            // unicast so the SETUP below is tried; in multicast mode the session
                            // is dropped.
                            if (this.m_StreamMode == "normal")
                            {
                                session.TransportMode = "unicast";
                            }
                        }
                    } // End-of if ().

                    // For unicast and tcp (unicast) stream modes, we have to send an RTSP SETUP command.
                    if (session.TransportMode == "unicast" || session.TransportMode == "tcp" || session.TransportMode == "ssm")
                        success = TrySetupClientSession(track, session);

                    // Add the client-side session to the one-and-only RTSP sesssion.
                    if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                    {
                        // Only a session whose last reply was 200 is listed and returned; anything
                        // else closes the session's connections and returns null.
                        m_ClientSessions.Add(session);
                    } // End-of if ().
                    else
                    {
                        session.CloseConnections();
                        session = null;
                    }
                } // End-of try.
                catch (SocketException se)
                {
                    // Ignore these, the closure will be dealt with by the Stop() process.
                    if (se.SocketErrorCode != SocketError.TimedOut
                        && se.SocketErrorCode != SocketError.Shutdown
                        && se.SocketErrorCode != SocketError.Interrupted
                        && se.SocketErrorCode != SocketError.ConnectionAborted)
                    {
                        // Error.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): SetupClientSession - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                        m_Logger.Log(TraceModule.Network, se);
                    } // End-of if ().
                } // End-of catch.
            } // End-of if ().
            return session;
        } // End-of SetupClientSession().

        /// <summary>
        /// Opens the session's local connections, builds the Transport header for its mode and
        /// sends SETUP. Returns true when the request went out and a reply was parsed, even a
        /// non-200 one, so the caller still checks the helper's StatusCode. On 200 the session id
        /// and, in unicast, the server's ports are saved; socket errors give false.
        /// </summary>
        private bool TrySetupClientSession(RtspSdpTrack track, RtspClientSession session)
        {
            bool success = false;
            // Connections are opened first, so the ports or channels written into the Transport
            // header are the session's values after CreateConnections; if they cannot be opened,
            // no SETUP is sent and false is returned.
            if (session.CreateConnections())
            {
                string transportParams = "";
                switch (session.TransportMode)
                {
                    // Multicast and SSM request the session's group and port pair; unicast passes
                    // no destination and the client ports; tcp passes the interleaved channel
                    // pair.
                    case "ssm":
                    case "multicast":
                    {
                        transportParams = m_RtspHelper.BuildTransportString(new IPAddressEx(((IPAddress)session.MulticastGroup).GetAddressBytes()), session.RtpPort, session.RtcpPort, 1);
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session: {1}:{2}-{3}", this.Name, session.MulticastGroup, session.RtpPort, session.RtcpPort));
                        break;
                    }
                    case "unicast":
                    {
                        transportParams = m_RtspHelper.BuildTransportString(null, session.ClientRtpPort, session.ClientRtcpPort, 1);
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session: {1}:{2}-{3} -> (localhost):{4}-{5}", this.Name, m_Uri.Host, session.ServerRtpPort, session.ServerRtcpPort, session.ClientRtpPort, session.ClientRtcpPort));
                        break;
                    }
                    case "tcp":
                    {
                        transportParams = m_RtspHelper.BuildTransportString(session.RtpChannel, session.RtcpChannel);
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session: Channels {1}-{2}", this.Name, session.RtpChannel, session.RtcpChannel));
                        break;
                    }
                } // End-of switch ().

                try
                {
                    m_LastActivity = DateTime.UtcNow;
                    // SETUP goes to the track's control URI from the SDP rather than the base URI,
                    // and the reply is read into an RtspReplyBufferSize buffer.
                    success = SendRtspRequest(m_RtspHelper.BuildSetupRequest(track.ControlUri, transportParams));
                    if (success)
                    {
                        byte[] buffer = new byte[RtspReplyBufferSize];
                        int receiveCount = WaitForRtspResponse(buffer);
                        success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                    }
                    if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                    {
                        m_LastRtspError = "";
                        // The session id from this reply is stored on the session, and
                        // TeardownClientSession later sends it with TEARDOWN.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP SETUP successful ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));

                        // Save the session ID.
                        session.SessionId = m_RtspHelper.SessionId;

                        // Save the server's modification of configured port info (if appropriate).
                        if (session.TransportMode == "unicast")
                        {
                            // Unicast records the server's RTP/RTCP ports from the reply's
                            // Transport.
                            session.ServerRtpPort = m_RtspHelper.Transport.ServerRtpPort;
                            session.ServerRtcpPort = m_RtspHelper.Transport.ServerRtcpPort;
                        } // End-of if ().
                    }
                    else if (success)
                    {
                        m_LastRtspError = m_RtspHelper.StatusCodeDescription;
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP SETUP failed ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                    }
                    else
                    {
                        m_LastRtspError = "";
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP SETUP failed with {1}.", this.Name, m_Uri.Host));
                    }
                } // End-of try.
                catch (SocketException se)
                {
                    // Ignore these, the closure will be dealt with by the Stop() process.
                    if (se.SocketErrorCode != SocketError.TimedOut
                        && se.SocketErrorCode != SocketError.Shutdown
                        && se.SocketErrorCode != SocketError.Interrupted
                        && se.SocketErrorCode != SocketError.ConnectionAborted)
                    {
                        // Error.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): SetupClientSession - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                        m_Logger.Log(TraceModule.Network, se);
                    }
                }
            } // End-of if ().
            else
            {
                m_Logger.Log(TraceModule.Network, TraceLevel.Warning, string.Format(" RtspClient({0}): RTP session ports unavailable.", this.Name));
            } // End-of else.
            return success;
        } // End-of TrySetupClientSession().

        /// <summary>
        /// Hooks this client's forwarding handlers, starts the session's RTP handling and sends
        /// PLAY. In tcp mode it returns true right after sending PLAY and leaves the reply to
        /// ProcessInterleavedData; otherwise it waits for the reply and returns true only on 200.
        /// </summary>
        private bool StartClientSession(RtspClientSession session)
        {
            bool success = false;
            try
            {
                // The URI's port, or the RTSP default port.
                var uri = new Uri(m_UriString);
                // The PLAY URI is rebuilt with an explicit port, as in InitConnection; it is used
                // only when the helper has no ContentBase.
                int serverPort = (uri.IsDefaultPort ? 554 : uri.Port);

                // Build the URI string with the port written out.
                string uriString = String.Format("rtsp://{0}:{1}{2}", uri.Host, serverPort, uri.PathAndQuery);

                // The five handlers below are attached before session.Start, so events raised as
                // soon as RTP handling begins are not missed; StopClientSession removes the same
                // five.
                m_LastActivity = DateTime.UtcNow;

                // Ideally, these are sent before we setup our connections but that means we have to handle
                // socket errors between a SETUP and START operations (because the server likely only accepts
                // a single stream over the RTSP socket whether it be video or audio).

                // Monitor liveness flag for the RTP connections.
                session.NewData += OnSessionNewData;
                session.NewSetParameters += OnNewSetParameters;
                session.LivenessChanged += OnSessionLivenessChanged;
                session.PacketLost += OnSessionPacketLost;
                session.RtcpActive += OnSessionRtcpActiveChanged;

                // Start tx/rx management on the RTP sockets.
                success = session.Start();

                // A failed start is only logged; PLAY is still sent and its outcome decides the
                // result.
                if (success)
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session started with {1}.", this.Name, m_Uri.Host));
                else
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning, string.Format(" RtspClient({0}): RTP session cannot be started with {1}.", this.Name, m_Uri.Host));

                // Send an RTSP PLAY.
                if (!string.IsNullOrEmpty(m_RtspHelper.ContentBase))
                    success = SendRtspRequest(m_RtspHelper.BuildPlayRequest(m_RtspHelper.ContentBase));
                else
                    success = SendRtspRequest(m_RtspHelper.BuildPlayRequest(uriString));

                // In tcp mode the PLAY reply comes back on the same socket as the media, so it is
                // left for ProcessInterleavedData, which hands it to ProcessInterleavedResponse.
                if (session.TransportMode == "tcp")
                {
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP PLAY initiated with {1}.", this.Name, m_Uri.Host));
                    return true;
                }

                if (success)
                {
                    byte[] buffer = new byte[RtspReplyBufferSize];
                    int receiveCount = WaitForRtspResponse(buffer);
                    success = m_RtspHelper.ParseRtspResponse(buffer, 0, receiveCount);
                }
                if (success && m_RtspHelper.StatusCode == (int)HttpStatusCode.OK)
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP PLAY successful ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                }
                else if (success)
                {
                    m_LastRtspError = m_RtspHelper.StatusCodeDescription;
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning, string.Format(" RtspClient({0}): RTSP PLAY failed ({1}) with {2}.", this.Name, m_RtspHelper.StatusCodeDescription, m_Uri.Host));
                    success = false;
                }
                else
                {
                    m_LastRtspError = "";
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning, string.Format(" RtspClient({0}): RTSP PLAY failed with {1}.", this.Name, m_Uri.Host));
                }
            } // End-of try.
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode != SocketError.TimedOut
                    && se.SocketErrorCode != SocketError.Shutdown
                    && se.SocketErrorCode != SocketError.Interrupted
                    && se.SocketErrorCode != SocketError.ConnectionAborted)
                {
                    // Error.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): StartClientSession - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                    m_Logger.Log(TraceModule.Network, se);
                } // End-of if(). 
                success = false;
            } // End-of catch.
            return success;
        } // End-of StartClientSession().

        /// <summary>
        /// Stops the session's RTP handling, then detaches the five handlers attached in
        /// StartClientSession so the stopped session no longer reaches this client's events. It
        /// sends nothing to the server; TeardownClientSession does that.
        /// </summary>
        private void StopClientSession(RtspClientSession session)
        {
            if (session != null)
            {
                // Stop the RTP thread.
                session.Stop();

                // Unhook the RTCP activity change event.
                session.RtcpActive -= OnSessionRtcpActiveChanged;

                // Unhook the packets lost event.
                session.PacketLost -= OnSessionPacketLost;

                // Unhook the liveness change event.
                session.LivenessChanged -= OnSessionLivenessChanged;

                // Unhook the new data event.
                session.NewData -= OnSessionNewData;

                // Unhook the set parameters event.
                session.NewSetParameters -= OnNewSetParameters;

                m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session stopped with {1}.", this.Name, m_Uri.Host));
            } // End-of if().
        } // End-of StopClientSession().

        /// <summary>
        /// Sends TEARDOWN with the session's id without waiting for a reply, then closes the
        /// session's connections and removes it from m_ClientSessions. The send is wrapped so that
        /// a dead socket still lets the cleanup run, which StopSessionsAndConnection relies on to
        /// empty the list.
        /// </summary>
        private void TeardownClientSession(RtspClientSession session)
        {
            if (session != null)
            {
                try
                {
                    m_LastActivity = DateTime.UtcNow;
                    if (SendRtspRequest(m_RtspHelper.BuildTeardownRequest(m_UriString, session.SessionId)))
                    {
                        m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTSP TEARDOWN sent to {1}, not waiting for a response.", this.Name, m_Uri.Host));

                        // We just sent the request and are moving on, not bothering to wait for a timeout or a response to the teardown request.
                        // This is either because we don't care if the server sees it or not (i.e. we just moved off of this URI and won't be
                        // coming back for a while, or are just beginning to connect to this URI) or the post teardown steps require us to
                        // immediately tear down this connection and there is no point in waiting for a timeout.
                        // This behavior can be modified, however, at the cost of losing time spent waiting for the timeout and consequently
                        // delaying the restart of the RTSP processing.
                    }
                } // End-of try.
                catch (SocketException se)
                {
                    // Ignore these, the closure will be dealt with by the Stop() process.
                    if (se.SocketErrorCode != SocketError.TimedOut
                        && se.SocketErrorCode != SocketError.Shutdown
                        && se.SocketErrorCode != SocketError.Interrupted
                        && se.SocketErrorCode != SocketError.ConnectionAborted)
                    {
                        // Error.
                        m_Logger.Log(TraceModule.Network, TraceLevel.Error, string.Format("RtspClient({0}): TeardownClientSession - Socket exception ({1}):", this.Name, se.SocketErrorCode));
                        m_Logger.Log(TraceModule.Network, se);
                    } // End-of if().
                }
                catch (Exception ex)
                {
                    m_Logger.Log(TraceModule.Network, TraceLevel.Warning, string.Format("RtspClient({0}): TeardownClientSession - Exception {1}", this.Name, ex.Message));
                }

                // Clean up.
                session.CloseConnections();
                m_ClientSessions.Remove(session);
                m_Logger.Log(TraceModule.Network, TraceLevel.Notice, string.Format(" RtspClient({0}): RTP session connections closed with {1}.", this.Name, m_Uri.Host));
            } // End-of if().
        } // End-of TeardownClientSession().

        /// <summary>
        /// Encodes the request as ASCII and sends it in one blocking call; true only if every byte
        /// went out in that call. A send timeout or broken connection throws a SocketException,
        /// which each caller catches.
        /// </summary>
        private bool SendRtspRequest(string request)
        {
            byte[] data = Encoding.ASCII.GetBytes(request);
            return (m_Socket.Send(data) == data.Length);
        } // End-of SendRtspRequest().

        /// <summary>
        /// Reads one reply into the buffer and returns its length: it stops at the blank line
        /// ending the header when there is no Content-Length, or once the header plus that many
        /// body bytes are in. A receive timeout returns whatever was read so far, possibly 0; a
        /// closed connection returns 0; other socket errors are rethrown.
        /// </summary>
        private int WaitForRtspResponse(byte[] buffer)
        {
            bool rxComplete = false;
            int receiveCount = 0;
            try
            {
                // Read in the entire response (per RTSP spec, content cannot be assumed to be 0 bytes unless the header indicates otherwise).
                while (!rxComplete)
                {
                    int length = m_Socket.Receive(buffer, receiveCount, buffer.Length - receiveCount, SocketFlags.None);
                    if (length > 0)
                    {
                        receiveCount += length;
                        // The whole buffer so far is decoded and searched again on every read, so
                        // a header split across reads is still found.
                        string packet = Encoding.ASCII.GetString(buffer, 0, receiveCount);

                        if (packet.Contains("\r\n\r\n"))
                        {
                            if (packet.IndexOf("Content-Length:", StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                // Identify the header/body transition point.
                                int offset = (packet.IndexOf("\r\n\r\n") + 4);

                                // Retrieve the content length.
                                int contentLength = 0;
                                string[] lines = packet.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                                foreach (string line in lines)
                                {
                                    if (line.StartsWith("Content-Length:", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Splitting on ':' and ' ' with empty entries removed,
                                        // 'Content-Length: 312' gives '312'. With the header
                                        // ending at offset 120, the reply is complete once 432
                                        // bytes are in; fewer sends the loop back to Receive.
                                        contentLength = int.Parse(line.Split(": ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1]);
                                        // If we have the entire packet, we're done...
                                        if (receiveCount >= (offset + contentLength))
                                        {
                                            rxComplete = true;
                                        } // End-of if().
                                        break;
                                    } // End-of if().
                                } // End-of foreach().
                            } // End-of if().
                            else
                                // No content length so we're done...
                                rxComplete = true;
                        } // End-of if().
                    } // End-of if().
                    else
                    {
                        // A zero-byte read means the peer closed the connection; the count is set
                        // to 0, so any partial reply is not returned.
                        receiveCount = length;
                        rxComplete = true;
                    } // End-of else.
                } // End-of while().
            } // End-of try.
            catch (SocketException se)
            {
                // Ignore these, the closure will be dealt with by the Stop() process.
                if (se.SocketErrorCode == SocketError.TimedOut)
                {
                    // Just a timeout, nothing wrong so just return 0.
                    m_Logger.Log(TraceModule.Network, TraceLevel.Verbose, string.Format("RtspClient({0}): Timed out waiting for a response from the RTSP server.", this.Name));
                }
                else
                    throw;
            } // End-of catch.
            return receiveCount;

        } // End-of WaitForRtspResponse().

        /// <summary>
        /// Derives a 32-bit SSRC by folding the board's MAC addresses together with XOR, then
        /// XORing in the seed. Because of XOR, two interfaces reporting the same MAC address cancel
        /// each other out.
        /// </summary>
        private uint GenerateSSRC(uint seed)
        {
            uint ssrc = 0;

            // Get the MAC addresses.
            BoardInfoMacAddress macAddress = new BoardInfoMacAddress();
            // Walks every interface value from the first to the last named in the loop bounds,
            // reusing one MAC buffer.
            for (BoardInfoNetIf net = BoardInfoNetIf.BoardInfoNetIf_Eth0; net <= BoardInfoNetIf.BoardInfoNetIf_wlan0_6; net++)
            {
                BoardInfoWrapper.GetMacAddress(BoardInfoBoard.BoardInfoBoard_Auto, BoardInfoCpu.BoardInfoCpu_Auto, net, ref macAddress);
                // Bytes 0 to 3 form a big-endian word, and bytes 4 and 5 go into the top and
                // bottom bytes of a second word. For 01 02 03 04 05 06 these are 0x01020304 and
                // 0x05000006, whose XOR is 0x04020302.
                ssrc ^= (((uint)macAddress.data[0] << 24) | ((uint)macAddress.data[1] << 16) | ((uint)macAddress.data[2] << 8) | ((uint)macAddress.data[3]));
                ssrc ^= (((uint)macAddress.data[4] << 24) | ((uint)macAddress.data[5]));
            }
            // The seed is the payload type, which fits in the low byte: continuing the example,
            // seed 96 (0x60) gives 0x04020362.
            ssrc ^= seed;
            return ssrc;

        } // End-of GenerateSSRC().

        /// <summary>
        /// Re-raises session events with this client as sender, so subscribers deal only with the
        /// RtspClient.
        /// </summary>
        private void OnSessionNewData(RtspClientSession sender, RtpFrame frame)
        {
            NewData?.Invoke(this, frame);
        } // End-of OnSessionNewData().

        private void OnNewSetParameters(RtspClientSession sender)
        {
            NewSetParameters?.Invoke(this);
        } // End-of OnNewSetParameters().

        private void OnSessionPacketLost(RtspClientSession sender, uint packetsLost)
        {
            PacketLost?.Invoke(this, packetsLost);
        } // End-of OnSessionPacketLost().

        /// <summary>
        /// Session liveness goes through the same filter as the worker thread's own reports.
        /// </summary>
        private void OnSessionLivenessChanged(RtspClientSession sender, bool live)
        {
            UpdateLiveness(live);
        } // End-of OnSessionLivenessChanged().

        /// <summary>
        /// Reports false every time it is called, even when already false, but reports true only
        /// when the previous report was false. Example: calls with true, true, false, false, true
        /// raise true, false, false, true.
        /// </summary>
        private void UpdateLiveness(bool liveness)
        {
            if (!liveness || !m_Liveness)
            {
                m_Liveness = liveness;
                LivenessChanged?.Invoke(this, liveness);
            } // End-of if ().

        } // End-of UpdateLiveness().

        private void OnSessionRtcpActiveChanged(RtspClientSession sender, bool active)
        {
            RtcpActive?.Invoke(this, active);
        } // End-of OnSessionRtcpActiveChanged().


    } // End-of RtspClient class.

} // End-of VelmeRio namespace.
