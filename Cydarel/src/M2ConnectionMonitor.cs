/*
 * Watches the PPP link to the camera in two ways: a periodic timer checks that the static ping
 * response count rose since the last tick and sends a new ping, and a one-shot TCP timer requests
 * mid.html through the link whenever no TCP packet arrives for TCP_TIMEOUT ms. Each path counts
 * consecutive failures; once a count reaches MonitorConnectionBrokenCnt while connected, the link
 * is marked broken and DoDisposeConnection tears the session down. HTML header callbacks from Ppp
 * set the HTTP state and signal a ManualResetEvent, and the IsServiceOk and IsServiceUnavailable
 * checks wait on that event for a bounded time. The IsMonitoring setter starts or stops the TCP
 * timer, so starting, pausing with zero, or stopping monitoring drives both timers. The
 * constructor subscribes to the Ppp events and Dispose removes those subscriptions and frees the
 * timers.
 */
namespace Cydarel
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    using log4net;

    using PppNet;

    using Timer = System.Threading.Timer;

    /// <summary>
    /// Controls connection to camera
    /// </summary>
    public class M2ConnectionMonitor : IDisposable
    {
        /// <summary>
        /// The state is derived from the last HTML header status: 200 gives OK, 503 gives
        /// ServiceUnavailable and any other code gives Error; Unknown holds from
        /// SetHttpStatusAsUnknown until the next header.
        /// </summary>
        public enum HttpState
        {
            OK                  = 0,
            ServiceUnavailable  = 1,
            Error               = 2,
            Unknown             = 3
        }

        /// <summary>
        /// Monitor's logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(M2ConnectionMonitor));

        /// <summary>
        /// Shared by all instances and guarded by locker; it only numbers page requests in log
        /// lines.
        /// </summary>
        private static int idCounter = 0;
        private static object locker = new object();

        private Ppp            _ppp;
        private Timer          _monitorTmr;
        /// <summary>
        /// Ping response count seen at the last tick where it rose; a tick whose count is not
        /// higher counts as a miss.
        /// </summary>
        private int            _prevPingCount;
        /// <summary>
        /// Consecutive ping ticks without new responses; reset to zero as soon as the count rises
        /// again.
        /// </summary>
        private int            _connectionBrokenCounter;
        /// <summary>
        /// Consecutive failed mid.html requests; reset by a successful read, by any header callback
        /// and by every tcpMonitoring call.
        /// </summary>
        private int            _HttpGetFailedCounter;
        private bool           _monitoring;
        private M2MaidDownloadResponse _MaIDRsp;
        /// <summary>
        /// Once set it stays set, so every waiter returns at once until the event is reset at
        /// monitoring start or in SetHttpStatusAsUnknown.
        /// </summary>
        private readonly       ManualResetEvent _httpReceivedEvent = new ManualResetEvent(false); // thread syncronization object - signalling unlike AutoResetEvent
        private bool           _connected = false;
        private HttpState      _httpState;
        private DateTime lastTcpPacket = DateTime.Now;

        /// <summary>
        /// Contructor
        /// </summary>
        public M2ConnectionMonitor(Ppp ppp)
        {
            _ppp = ppp;
            _connected = false;
            IsMonitoring = false;
            // Starting as ServiceUnavailable makes IsServiceUnavailable report busy until the
            // first header arrives.
            _httpState = HttpState.ServiceUnavailable;
            _MaIDRsp = new M2MaidDownloadResponse();
            // Dispose removes these handlers with freshly created delegates; that works because
            // delegates compare equal by target and method.
            _ppp.TcpPacketReceived += new EventHandler(OnTcpPacketReceived);
            _ppp.HtmlHeaderReceived += new Ppp.HtmlHeaderReceivedDelegate(OnHtmlHeaderReceived);
            log.DebugFormat("M2ConnectionMonitor: Created  ppp = {0}", ppp);
        }

        /// <summary>
        /// Is wifi connection opened
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Both this monitor's flag and the Ppp link itself must report a connection.
                return _connected && _ppp.IsConnected;
            }
        }

        /// <summary>
        /// Is monitoring is running
        /// </summary>
        public bool IsMonitoring
        {
            get
            {
                return _monitoring;
            }
            private set
            {
                _monitoring = value;
                log.DebugFormat("M2ConnectionMonitor: _monitoring = {0}", _monitoring);
                // Every assignment, even of the same value, restarts or stops the TCP timer as a
                // side effect.
                tcpMonitoring(_monitoring);
            }
        }

        public bool WaitHttpStatus(int timeMs)
        {
            // True when a header arrived within timeMs; also true at once after monitoring stops,
            // because stopping sets the event.
            return _httpReceivedEvent.WaitOne(timeMs);
        }

        public void SetHttpStatusAsUnknown()
        {
            // Resetting makes waits block until OnHtmlHeaderReceived reports the outcome of the
            // next request.
            _httpReceivedEvent.Reset();
            _httpState = HttpState.Unknown;
            _MaIDRsp = new M2MaidDownloadResponse();
        }

        /// <summary>
        /// Is webcam busy
        /// </summary>
        public bool IsServiceUnavailable
        {
            get
            {
                // The wait result is ignored: after a timeout the current state is reported, so
                // Unknown yields false.
                _httpReceivedEvent.WaitOne(TimeParameter.UniqueInstance.MonitorMidHtmlGetMs);
                return _httpState == HttpState.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Execute this only for the runner version
        /// </summary>
        public bool IsServiceOk
        {
            get
            {
                // Returning early skips the wait entirely while the link is down.
                if (!IsConnected)
                    return false;
                _httpReceivedEvent.WaitOne(TimeParameter.UniqueInstance.MonitorMidHtmlGetMs);
                return _httpState == HttpState.OK;
            }
        }

        /// <summary>
        /// Milliseconds of TCP silence before a mid.html page request is made.
        /// </summary>
        private const int TCP_TIMEOUT = 2500;
        private Timer tcpTimeoutTimer;
        private readonly object tcpTimeoutLock = new object(); // the timer is null before the first start and after Dispose
        /// <summary>
        /// True while a page request is in flight; any received TCP packet also clears it.
        /// </summary>
        private bool tcpMonitoringPageRequested;

        private void tcpMonitoring(bool run)
        {
            if (run)
            {
                // Reset so that waiters block until a fresh header arrives after this start.
                _httpReceivedEvent.Reset();
                if (tcpTimeoutTimer == null)
                {
                    // One-shot timer: it fires once after TCP_TIMEOUT and is re-armed by the
                    // callback and by each received packet.
                    tcpTimeoutTimer = new Timer(new TimerCallback(onTcpReceiveTimeout),  this, TCP_TIMEOUT, Timeout.Infinite);
                    if (!tcpMonitoringPageRequested)    // avoid double request after a setButton and also with 102J2 7715
                        onTcpReceiveTimeout(this);     // we need the first getHTML as early as possible
                }
                else
                {
                    tcpTimeoutTimer.Change(1000, Timeout.Infinite); // postpone: since the monitoring is restarted we do not need the next getHTML() immediately 
                }
            }
            else
            {
                // Releases any waiter when monitoring stops.
                _httpReceivedEvent.Set();
                if (tcpTimeoutTimer != null)
                    tcpTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            _HttpGetFailedCounter = 0;
        }
        
        private void onTcpReceiveTimeout(object stateInfo)
        {
            DateTime now = DateTime.Now;
            log.DebugFormat("M2ConnectionMonitor: TCP packet missing! {0}.{1,03}", now.ToString(), now.Millisecond);

            lock (tcpTimeoutLock)
            {
                // Re-arming before the blocking request makes the timer fire again during a slow
                // read; such a firing finds the flag set and only logs.
                if (IsMonitoring && tcpTimeoutTimer != null)
                    tcpTimeoutTimer.Change(TCP_TIMEOUT, Timeout.Infinite);

            }

            if (!tcpMonitoringPageRequested)    // avoid parallel page requests if connection is busy, avoid permanent page requests if monitoring is off
            {
                if (IsMonitoring)
                {
                    int id;
                    lock (locker)
                    {
                        id = idCounter++;
                    }

                    // Set before the blocking read so that overlapping timer callbacks skip
                    // requesting.
                    tcpMonitoringPageRequested = true;
                    log.DebugFormat("M2ConnectionMonitor: TCP packet missing -> page request {2}! {0}.{1,03}", now.ToString(), now.Millisecond, id);
                    try
                    {
                        string htmlData = _ppp.ReadUrl(new Uri("http://127.0.0.1/mid.html"));
                       
                        now = DateTime.Now;
                        log.DebugFormat("M2ConnectionMonitor: TCP packet missing -> page received {3}! {0}.{1,03} {2}", now.ToString(), now.Millisecond, htmlData, id);
                        if (_HttpGetFailedCounter > 0)
                            log.Debug("monitorTimer(): Broken HTTP connection counter reseted!");
                        _HttpGetFailedCounter = 0;
                        // Only ConnectionException is handled below; whatever the outcome, the
                        // finally block clears the in-flight flag.
                        _MaIDRsp.Parse(htmlData);
                    }
                    catch (ConnectionException cex)
                    {
                        now = DateTime.Now;
                        log.DebugFormat("M2ConnectionMonitor: page request {2} failed! {0}.{1,03} msg={3} stackTrace={4}", now.ToString(), now.Millisecond, id, cex.Message, cex.StackTrace);

                        // The check runs before the increment, so with a
                        // MonitorConnectionBrokenCnt of 3 the counter goes 0→1→2→3 on the first
                        // three failures and the fourth tears the connection down; counting
                        // continues while disconnected.
                        if (_connected)
                        {
                            // Obvinor could no longer communicate with the camera
                            if (_HttpGetFailedCounter >= TimeParameter.UniqueInstance.MonitorConnectionBrokenCnt)
                            {
                                if (_connected)
                                    log.Debug("monitorTimer(): Broken HTTP connection detected");
                                _connected = false;
                                // DoDisposeConnection calls StopMonitoring, which sets
                                // IsMonitoring to false and so stops this TCP timer as well.
                                DoDisposeConnection(); // live session killed due to connection reset by peer
                            }
                        }
                        _HttpGetFailedCounter++;
                        log.DebugFormat("monitorTimer(): Broken HTTP connection counter = {0}", _HttpGetFailedCounter);
                    }
                    finally
                    {
                        tcpMonitoringPageRequested = false;
                    }
                }
            }
            else
            {
                log.DebugFormat("M2ConnectionMonitor: TCP packet TIMEOUT! {0}.{1,03}", now.ToString(), now.Millisecond);
            }
        }

        private void OnTcpPacketReceived(object sender, EventArgs e)
        {
            lastTcpPacket = DateTime.Now;
            lock (tcpTimeoutLock)
            {
                if (IsMonitoring && tcpTimeoutTimer != null)
                {
                    tcpTimeoutTimer.Change(TCP_TIMEOUT, Timeout.Infinite);
                    // A packet clears the in-flight flag, so the next timeout can request again
                    // even if an earlier ReadUrl has not returned.
                    tcpMonitoringPageRequested = false;
                }
            }
            log.DebugFormat("M2ConnectionMonitor: TCP packet received {0}.{1,03}", lastTcpPacket.ToString(), lastTcpPacket.Millisecond);
        }

        private void OnHtmlHeaderReceived(int stat)
        {
            log.DebugFormat("M2ConnectionMonitor: HTML header received. stat={0}", stat);
            // Any header, whatever its status, proves the link works, so it resets the HTTP
            // failure count and marks the monitor connected.
            _HttpGetFailedCounter = 0;
            _connected = true;
            switch (stat)
            {
                case 200:
                    _httpState = HttpState.OK;
                    break;
                case 503:
                    _httpState = HttpState.ServiceUnavailable;
                    break;
                default:
                    _httpState = HttpState.Error;
                    break;
            }

            // Signalled after the state is written, so released waiters read the new state.
            _httpReceivedEvent.Set();

        }

        /// <summary>
        /// Starts camera monitoring after StartDelay after connection to GW camera is setuped
        /// </summary>
        public void StartMonitoringAfterDelay(int startDelayMs)
        {
            log.DebugFormat("M2ConnectionMonitor: StartMonitoringAfterDelay({0})", startDelayMs);

            // Zero means the configured default delay.
            if (startDelayMs == 0)
                startDelayMs = TimeParameter.UniqueInstance.MonitorDefaultStartDelayMs;

            if (_monitorTmr == null)
            {
                // The first ping tick comes after startDelayMs, then one tick every
                // MonitorIntervalMs.
                _monitorTmr = new Timer(new TimerCallback(monitorTimer), null, startDelayMs, TimeParameter.UniqueInstance.MonitorIntervalMs);
            }
            else
            {
                _monitorTmr.Change(startDelayMs, TimeParameter.UniqueInstance.MonitorIntervalMs);
            }

            // This also arms the TCP timer and may synchronously request mid.html.
            IsMonitoring = true;

            // Clear state
            _connected = true;
            _prevPingCount = 0;
            _connectionBrokenCounter = 0;
            // Both counts restart at zero, so a first tick that still sees 0 responses is counted
            // as a miss (0 < 0 is false).
            Ppp.SetPingResponseCount(0);

        }

        public void PauseMonitoring(int pausetime_ms)
        {
            log.DebugFormat("M2ConnectionMonitor: PauseMonitoring({0})", pausetime_ms);

            // Does nothing before the first StartMonitoringAfterDelay, since no timer exists yet.
            if (_monitorTmr == null)
                return;

            // Zero stops the ping timer and, through IsMonitoring, the TCP timer; a nonzero value
            // only delays the next ping tick and leaves TCP monitoring running.
            if (pausetime_ms == 0)
            {
                _monitorTmr.Change(Timeout.Infinite, Timeout.Infinite);
                IsMonitoring = false;
            }
            else
                _monitorTmr.Change(pausetime_ms, TimeParameter.UniqueInstance.MonitorIntervalMs);
        }

        public void StopMonitoring()
        {
            log.Debug("M2ConnectionMonitor: StopMonitoring()");

            // The timer object is kept so that a later start can reuse it through Change.
            if (_monitorTmr != null)
                _monitorTmr.Change(Timeout.Infinite, Timeout.Infinite);

            _connected = false;
            IsMonitoring = false;
        }

        private void monitorTimer(object stateInfo)
        {
            log.DebugFormat("M2ConnectionMonitor: monitorTimer({0})", stateInfo);

            // While monitoring is globally disabled the link is forced to count as connected, and
            // no pings are sent or counted.
            if (M2Main.IsMonitoringDisabled == true)
            {
                _connected = true;
                return;
            }


            int pingCount = Ppp.GetPingResponseCount();

            // For example, a count that went from 4 to 5 since the last tick proves a reply
            // arrived, which clears the miss counter.
            if (_prevPingCount < pingCount)
            {
                _connected = true;
                if (_connectionBrokenCounter > 0)
                    log.Debug("monitorTimer(): Broken connection counter reseted!");
                _connectionBrokenCounter = 0;
                _prevPingCount = pingCount;
            }
            else
            {
                // Same threshold rule as the HTTP path: the teardown happens on the miss after the
                // counter has already reached MonitorConnectionBrokenCnt.
                if (_connected)
                {
                    // Obvinor has lost its connection to the camera
                    if (_connectionBrokenCounter >= TimeParameter.UniqueInstance.MonitorConnectionBrokenCnt)
                    {
                        log.Debug("monitorTimer(): Broken connection detected");
                        _connected = false;
                        DoDisposeConnection(); // kill session, car unplugged from wall power
                    }
                }


                _connectionBrokenCounter++;
                log.DebugFormat("monitorTimer(): Broken connection counter = {0}", _connectionBrokenCounter);
            }

            // Check Maid 
            try
            {
                // Each tick sends one ping, so the next tick expects the response count to have
                // risen.
                Ppp.SendPing();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in sending ping: {0}\r\n{1}", ex.Message, ex.StackTrace);
                if (M2Main.ConnectedFromSoap == false)
                    PopupMessage.Show(ex.Message, "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed send only clears the flag; the teardown still happens through the miss
                // counter.
                _connected = false;
            }
        }

        private void DoDisposeConnection()
        {
            log.Debug("M2ConnectionMonitor: DoDisposeConnection()");

            // The connection thread reference is cleared first, even if stopping or disconnecting
            // then throws.
            M2Main.ConnectionThread = null;
            try
            {
                StopMonitoring();
                // Skips the disconnect when one is already in progress; note that this uses
                // M2Main.Ppp rather than _ppp.
                if (!M2Main.Ppp.IsDisconnecting)
                {
                    log.Debug("DoDisposeConnection(): Ppp disconnect");
                    M2Main.Ppp.Disconnect();
                    log.Debug("DoDisposeConnection(): Ppp disconnected");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Disconnect error: {0}\r\n{1}", ex.Message, ex.StackTrace);
                // The error popup is suppressed when the session was started through SOAP.
                if (M2Main.ConnectedFromSoap == false)
                    PopupMessage.Show(ex.Source + ": " + ex.Message, "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ppp.TcpPacketReceived -= new EventHandler(OnTcpPacketReceived);
                _ppp.HtmlHeaderReceived -= new Ppp.HtmlHeaderReceivedDelegate(OnHtmlHeaderReceived);
                
                if (tcpTimeoutTimer != null)
                {
                    tcpTimeoutTimer.Dispose();
                    // Nulling the timers makes the null checks in the timer callbacks and the
                    // packet handler skip re-arming after Dispose.
                    tcpTimeoutTimer = null;
                }
                if (_monitorTmr != null)
                {
                    _monitorTmr.Dispose();
                    _monitorTmr = null;
                }
                
                _httpReceivedEvent.Dispose();
            }
        }
    }
}
