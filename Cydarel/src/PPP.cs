/*
 * Bridges a local HTTP server to a coprocessor reached over a serial link. Init opens the link,
 * and Disconnect or Dispose close it, while a private phase property records progress and raises
 * StateChanged on each change. Requests enter through ReadAndSendBuffered (a browser request
 * relayed from a stream, answered from the selective cache when it can), PostFileS (a multipart
 * upload of a local file with Basic credentials) and ReadUrl (a plain GET whose raw reply comes
 * back as text). All three feed ReceiveFile, which sends the request and then polls the HttpClient
 * in a loop of reads, idle sleeps and timeouts; for relayed GETs it passes the body through the
 * HTML5 filter before writing it to the response and the cache. ReceiveFile refuses to run unless
 * the phase is Connected, or Modem for a request with no body, so Init has to succeed before any
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Cydarel
{
    #region --- class PPP / modem ---

    /// <summary>
    /// Hayes ppp connection to master id
    /// 
    /// Represents MID coprocessor attached to the PC
    /// Downloads html code
    /// </summary>
    public class Ppp : IDisposable
    {
        // reading file progress indicators
        public int DownloadFileSize;
        /// <summary>
        /// DownloadFileSize and this field give the progress of the current transfer. SendGetHeader
        /// adds the request bytes it writes and SendBuffer adds the file bytes of a post, so
        /// progress follows what is sent to the coprocessor, not what comes back.
        /// </summary>
        public int DownloadedBytes;
        /// <summary>
        /// True while ReceiveFile handles a download request. While it is set, a new request for
        /// /download.html leaves the two progress fields above untouched.
        /// </summary>
        bool DownloadActive;

        /// <summary>
        /// Backing field for the connectionPhase property. Write through the property so that
        /// StateChanged fires and the cache is invalidated on Disconnecting.
        /// </summary>
        private ConnectionPhase phase;
        /// <summary>
        /// Set when Init reaches Connected. It is used only in the error log when Init is called
        /// again on a live link.
        /// </summary>
        private DateTime connectionStarted;

        /// <summary>
        /// Rewrites the SVG, HTML, JavaScript and CSS bodies of relayed GET replies in
        /// SendGetHeaderAndBody before they go to the browser.
        /// </summary>
        readonly Html5Patch.LegacyToHtml5 LegacyToHtml5Filter;

        // HTTP headers
        private Dictionary<string, string> getHeader;
        /// <summary>
        /// Template headers for file posts. The Content-Length, Content-Type and Authorization
        /// entries hold placeholders until BuildPostFileHeader overwrites them for a post, so this
        /// dictionary carries the values of the last post built on this instance.
        /// </summary>
        private Dictionary<string, string> postHeader;
        /// <summary>
        /// Target of every file post, and also the Referer value in postHeader.
        /// </summary>
        private Uri downloadUrl;
        /// <summary>
        /// Answers GETs without a coprocessor round trip when it already holds the reply. It stores
        /// rewritten 200 replies to GETs and is invalidated whenever the phase changes to
        /// Disconnecting.
        /// </summary>
        public readonly Html5Patch.SelectiveCache Cache;

        // statistics
        int requestCount;
        /// <summary>
        /// Incremented by ReportTransfer for every finished exchange, whether it ended Ok or with
        /// an error. requestCount counts only the requests relayed by SendGetHeader.
        /// </summary>
        int responseCount;
        /// <summary>
        /// Incremented once for each multipart post whose five parts were all written in
        /// SendPostFileHeader.
        /// </summary>
        int postCount;
        /// <summary>
        /// Counts write attempts in SendGetHeader that sent nothing and led to a poll and a sleep.
        /// </summary>
        int idleSendCount;

        /// <summary>
        /// Counts reads that returned 0 and made a receive loop sleep. It is internal, so other
        /// classes in the assembly can read it.
        /// </summary>
        internal int idleReceiveCount;

        /// <summary>
        /// Counts data chunks, meaning positive reads, taken by the receive loops.
        /// </summary>
        internal int packetReceived;

        /// <summary>
        /// ReportTransfer fills these pairs: ErrorRead adds to the read count and read time, and
        /// ErrorWrite adds to the write count and write time.
        /// </summary>
        int errorReads;
        int errorWrites;
        TimeSpan errorReadTime;
        TimeSpan errorWriteTime;
        /// <summary>
        /// Summed time and bytes of the transfers that ended Ok.
        /// </summary>
        TimeSpan totalTime;
        int totalBytes;
        /// <summary>
        /// Sum of the bytes written by SendBuffer during posts.
        /// </summary>
        int postBytes;

        /// <summary>
        /// Link object created by Init. It is null before the first Init and when ConnectMasterID
        /// returns nothing. Its TcpPacketReceived is forwarded to this class's event until Dispose
        /// unhooks it.
        /// </summary>
        PppNet.PppMC pppMC;
        /// <summary>
        /// Static, so one value is shared by all instances, and each constructor call reloads it
        /// from the configuration.
        /// </summary>
        public static bool UseSingleWindow { get { return Ppp.useSingleWindow; } set { Ppp.useSingleWindow = value; } }

        /// <summary>
        /// Looks up a named boolean option. single-window and terminate-on-closeui come from the
        /// static property and the configuration, and any other name comes from the preference
        /// store; a name the store does not report yields false.
        /// </summary>
        public static bool IsOptionTrue(string name)
        {
            switch (name)
            {
                case "single-window":
                    return UseSingleWindow;

                case "terminate-on-closeui":
                    return M2Main.Cfg.TerminateOnCloseui;
            }

            // GetPreferenceBval reports through its return value whether it found the name, and
            // only then is the out value used.
            if (M2Main.Cfg.GetPreferenceBval(name, out bool result))
                return result;
            return false;
        }
        #region --- public connection state interface ---
        /// <summary>
        ///  Check would this Ppp object be connected if we tried to get something now.
        /// </summary>
        public bool IsConnected
        {
            // ReceiveFile and SendGetHeader check the phase directly against the same Connected
            // value, so this property predicts whether a relayed request will pass.
            get { return connectionPhase == ConnectionPhase.Connected; }
        }

        /// <summary>
        ///  Phase during init, between init call and connection phase Connected.  Awkard way to detect this.
        /// </summary>
        public bool IsConnecting
        {
            // True in any phase other than None, Connected and Disconnecting. Init sets Com before
            // the blocking connect call, so this stays true for as long as that call runs.
            get { return connectionPhase != ConnectionPhase.None && connectionPhase != ConnectionPhase.Connected && connectionPhase != ConnectionPhase.Disconnecting; }
        }

        public bool IsDisconnecting
        {
            // True only inside Disconnect, between setting Disconnecting and the close call
            // returning or failing.
            get { return connectionPhase == ConnectionPhase.Disconnecting; }
        }

        public PppNet.PppState ComState
        {
            // Read from a static of PppMC, so it does not depend on this instance having run Init.
            get { return PppNet.PppMC.ComState; }
        }
        #endregion

        #region --- global connection state events ---
        /// <summary>
        /// Event that'll be called when Hayes connection state machine changes it's state.
        /// </summary>
        public event ConnectionStateChangedEventHandler StateChanged;

        /// <summary> Ppp states changed event handler. </summary>
        public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionStateEventArgs e);

        /// <summary> States for Ppp class that can changeon Ppp level.</summary>
        public class ConnectionStateEventArgs : EventArgs
        {
            /// <summary>
            /// The flags are fixed from the phase at construction. At most one of the three is
            /// true, and all three are false for None.
            /// </summary>
            private bool connected;
            private bool connecting;
            private bool disconnecting;

            public bool Connected { get { return this.connected; } }
            public bool Connecting { get { return this.connecting; } }
            public bool Disconnecting { get { return this.disconnecting; } }
            public ConnectionStateEventArgs(ConnectionPhase phase)
            {
                this.connected = (phase == ConnectionPhase.Connected);
                this.disconnecting = (phase == ConnectionPhase.Disconnecting);
                // Example: Com gives Connected false, Disconnecting false and Connecting true,
                // while None gives false for all three.
                this.connecting = !this.Connected && !this.Disconnecting && phase != ConnectionPhase.None;
            }
        }
        #endregion

        #region --- protected connection state interface ---
        /// <summary>
        /// Every phase change goes through this setter. Assigning the current value again does
        /// nothing. A real change raises StateChanged with flags built from the new phase, and a
        /// change into Disconnecting also empties the cache.
        /// </summary>
        private ConnectionPhase connectionPhase
        {
            get { return this.phase;  }
            set
            {
                // The comparison runs before the assignment, which is what suppresses a duplicate
                // event when the same phase is set twice.
                bool chg = phase != value;
                phase = value;
                if (chg && StateChanged != null)
                {
                    ConnectionStateEventArgs arg = new ConnectionStateEventArgs(phase);
                    // Handlers run synchronously on the thread that changed the phase, before the
                    // setter returns, so a slow handler delays Init or Disconnect.
                    StateChanged(this, arg);
                }
                if (chg && phase == ConnectionPhase.Disconnecting)
                {
                    //when we are disconnecting, clear the cache, so things are refetched when we reconnect
                    if (Cache != null)
                    {
                        Cache.Invalidate();
                    }
                }
            }
        }
        #endregion

        #region --- reporting incoming packages to "Tämä lehti" ui ---

        /// <summary>
        /// Event made for tcp/ip packet receiving
        /// </summary>
        public event EventHandler TcpPacketReceived = delegate { };

        /// <summary>
        /// Signature for HtmlHeaderReceived. The int is the HTTP status parsed from the
        /// coprocessor's reply.
        /// </summary>
        public delegate void HtmlHeaderReceivedDelegate(int stat);

        /// <summary>
        /// Starts with an empty handler so ReceiveFile can raise it without a null check. It is
        /// raised on the chunk in which a reply header became complete.
        /// </summary>
        public event HtmlHeaderReceivedDelegate HtmlHeaderReceived = delegate { };
        #endregion


        #region --- initialization and closing the link

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Ppp(Html5Patch.LegacyToHtml5 html5Filter, Html5Patch.SelectiveCache cache)
        {
            // The filter and the cache are kept for the life of the object. ReadAndSendBuffered
            // and SendGetHeaderAndBody call the cache without a null check.
            LegacyToHtml5Filter = html5Filter;
            Cache = cache;
            // Overwrites the shared static setting, so the most recently constructed instance
            // decides it for all instances.
            UseSingleWindow = M2Main.Cfg.UseSingleWindow;

            // Setting None here is what lets Init accept its first call; StateChanged has no
            // subscribers yet at this point.
            connectionPhase = ConnectionPhase.None;

            // Fixed headers for the coprocessor GETs that SendFileGetHeader builds from a full
            // URL. Relayed browser GETs do not use them; they forward the browser's own request
            // bytes instead.
            getHeader = new Dictionary<string, string>();
            getHeader.Add("Accept", "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, */*");
            getHeader.Add("Accept-Language", "fi");
            getHeader.Add("Accept-Encoding", "gzip, deflate");
            getHeader.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.1.4322)");
            getHeader.Add("Host", "127.0.0.1");
            getHeader.Add("Connection", "Keep-Alive");
            getHeader.Add("Cache-Control", "no-cache");

            // Every key that the post path later overwrites is added here first, so the indexer
            // assignments in BuildPostFileHeader replace values rather than add new keys.
            postHeader = new Dictionary<string, string>();
            postHeader.Add("Accept", "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, */*");
            downloadUrl = new Uri("http://127.0.0.1/download.html");
            postHeader.Add("Referer", downloadUrl.OriginalString);
            postHeader.Add("Accept-Language", "fi");
            postHeader.Add("UA-CPU", "x86");
            postHeader.Add("Accept-Encoding", "gzip, deflate");
            postHeader.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.1.4322)");
            postHeader.Add("Host", "127.0.0.1");
            postHeader.Add("Connection", "Keep-Alive");
            postHeader.Add("Cache-Control", "no-cache");
            // Placeholder values. BuildPostFileHeader sets the real length, the multipart boundary
            // and the Basic credentials before each post is sent.
            postHeader.Add("Content-Length", "<length>");
            postHeader.Add("Content-Type", "<multipart>");
            postHeader.Add("Authorization", "<basic>");
        }
        //--- public parts ---

        /// <summary>
        /// Send ping to coprocessor, check does it respond 
        /// </summary>
        public static void SendPing()
        {
            // Goes through the process-wide TcpIP singleton rather than this instance, so it works
            // without Init.
            PppNet.TcpIP.Instance.Ping();
        }

        /// <summary>
        /// Reads the reply counter held by the TcpIP singleton. SetPingResponseCount writes the
        /// same counter, so a caller can set a known value before SendPing and compare afterwards.
        /// </summary>
        public static int GetPingResponseCount()
        {
            return PppNet.TcpIP.Instance.PingResponseCount;
        }
        public static void SetPingResponseCount(int count)
        {
            PppNet.TcpIP.Instance.PingResponseCount = count;
        }
        #endregion
        #region --- Cleanup code ---

        /// <summary>
        /// Dispose method called from explicit Dispose
        /// </summary>
        /// <param name="cleanManaged">Dispose managed objects too</param>
        protected virtual void Dispose(bool cleanManaged)
        {
            // Managed cleanup unhooks and disposes the link object if Init created one, then asks
            // the TcpIP singleton to close PPP even if Init never ran. A call with false does
            // nothing.
            if (cleanManaged)
            {
                log.DebugFormat("IcpIp.Dispose(): cleanManaged={1} ClosePpp {0}", this, cleanManaged);

                // unsibscribe events; there is no link object before the first Init
                if (pppMC != null)
                {
                    pppMC.TcpPacketReceived -= OnTcpPacketReceived;
                    pppMC.Dispose();
                }

                // Runs whether or not pppMC exists, and passes different arguments from the close
                // call in Disconnect.
                PppNet.TcpIP.Instance.ClosePpp(true, false);
            }
        }

        public void Dispose()
        {
            // SuppressFinalize after cleanup follows the standard dispose pattern.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region --- private parts ---

        /// <summary>
        /// One static logger shared by all instances.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Ppp));

        /// <summary>
        /// Backing field for the static UseSingleWindow property.
        /// </summary>
        private static bool useSingleWindow = false;

        /// <summary>
        /// Re-raises the link's packet event as this object's TcpPacketReceived with the original
        /// sender, so listeners subscribe once here instead of on each new link object.
        /// </summary>
        private void OnTcpPacketReceived(object sender, EventArgs e)
        {
            TcpPacketReceived(sender, e);
        }

        #region --- INIT ---
        /// <summary>
        /// Connect via serial port to coproccessor
        /// <br />Return port name or null for failure.
        /// </summary>
        /// <param name="com">Serial Port to try (if null and autodetect, try autodetect)</param>
        /// <param name="speed">Connection speed</param>
        /// <param name="autodetect">Com port is automatically selected.  Try all until found.</param>
        /// <param name="powerup">Try to power a dead serial port and wait until power reappears</param>
        /// <returns>PortName for success or null for failier</returns>
        public string Init(string com, int speed, bool autodetect, bool powerup)
        {
            string result = null;

            // The port name is normalised: null or empty is passed on as empty, and anything else
            // is upper-cased, so "com3" becomes "COM3".
            if (string.IsNullOrEmpty(com))
            {
                com = string.Empty;
            }
            else
            {
                com = com.ToUpper();
            }

            // Init is allowed only from None. Any other phase, including a connect still in
            // progress or a disconnect, is logged and causes a throw, and the phase is left
            // untouched.
            if (this.connectionPhase != ConnectionPhase.None)
            {
                if (this.connectionPhase == ConnectionPhase.Connected)

                    log.ErrorFormat("Called init {0} at speed {1} even if connected; connection created {2}", com, speed, this.connectionStarted);
                else
                    log.ErrorFormat("Called init {0} at speed {1} even if connection in phase {2}", com, speed, this.connectionPhase);
                throw new ConnectionException("Already connected");
            }

            log.DebugFormat("Init {0} connectionPhase={1}", com, this.connectionPhase);
            // Moving to Com first raises StateChanged and makes IsConnecting true while
            // ConnectMasterID runs.
            this.connectionPhase = ConnectionPhase.Com;
            // Progress left over from a previous session is cleared before connecting.
            this.DownloadedBytes = 0;
            this.DownloadFileSize = 0;
            this.pppMC = PppNet.PppMC.ConnectMasterID(com, speed, autodetect, powerup);
            // The packet event is hooked whenever a link object comes back, even one that is not
            // connected; Dispose unhooks it.
            if (pppMC != null)
            {
                this.pppMC.TcpPacketReceived += OnTcpPacketReceived;
            }
            // Only a link that reports Connected moves the phase to Connected, records the start
            // time and is handed to the TcpIP singleton, which the request paths pass to every
            // HttpClient they create. Otherwise the phase returns to None so that Init can be
            // tried again.
            if (this.pppMC != null && this.pppMC.Connected)
            {
                this.connectionPhase = ConnectionPhase.Connected;
                this.connectionStarted = System.DateTime.Now;
                PppNet.TcpIP.Instance.Ppp = pppMC;
            }
            else
            {
                this.connectionPhase = ConnectionPhase.None;
            }

            log.DebugFormat("Init {0} connectionPhase={1}; pppMC={2}", com, this.connectionPhase, pppMC);
            // The result is the port actually opened, which with autodetect can differ from the
            // com argument. Null means no connection was made.
            if (this.pppMC != null && this.pppMC.Connected)
            {
                result = this.pppMC.PortName;
            }
            
            return result;
        }
        #endregion

        #region --- CLOSE ---
        /// <summary>
        /// Disconnect from modem
        /// </summary>
        public void Disconnect()
        {
            // Remembered so that the catch blocks can restore it.
            ConnectionPhase present = this.connectionPhase;
            // In every phase except Connected, Disconnect only writes a log line and returns, so
            // calling it twice or before Init changes nothing.
            if (this.connectionPhase != ConnectionPhase.Connected)
            {
                log.DebugFormat("Trying disconnect on phase {0}", this.connectionPhase);
                return;
            }

            try
            {
                // Disconnecting is raised as an event and invalidates the cache before the close
                // call is made.
                this.connectionPhase = ConnectionPhase.Disconnecting;
                log.DebugFormat("ppp.Disconnect(): {0}", this);
                PppNet.TcpIP.Instance.ClosePpp(false, true);
                // Returns to None, so Init can run again.
                this.connectionPhase = ConnectionPhase.None;
            }
            catch (InvalidOperationException e)
            {
                // On InvalidOperationException the phase is first set back to the old value and
                // then to None. Subscribers therefore see two more changes, and the object ends
                // disconnected with no exception reaching the caller.
                this.connectionPhase = present;
                log.ErrorFormat("Exception {0}\r\n{1}", e.Message, e.StackTrace);
                this.connectionPhase = ConnectionPhase.None;
            }
            catch (Exception e)
            {
                // Other failures restore the previous phase, normally Connected, and reach the
                // caller as a ConnectionException with the original as its inner exception.
                this.connectionPhase = present;
                log.ErrorFormat("Exception {0}\r\n{1}", e.Message, e.StackTrace);
                throw new ConnectionException("Cannot disconnect", e);
            }
        }
        #endregion

        public void ReadAndSendBuffered(bool isGET, Stream stream, HttpServer.M2Stream.M2HttpResponse response, int port, string filename, string authority, bool downloadRequest)
        {
            try
            {
                // Only GETs consult the cache. When the cache answers, no coprocessor traffic
                // happens and no BAF result is written.
                if (isGET && this.Cache.TrySendResponse(filename, response))
                {
                    return;
                }

                // Relayed requests always use Get mode whatever isGET says; isGET only decides the
                // cache lookup and whether the reply is stored.
                string resultText = this.ReceiveFile(isGET, FileReceiveMode.Get, filename, null, null, stream, port, response, authority, downloadRequest);
                // For download requests the outcome, either the reply text or the exception, is
                // recorded with BAF when BAF exists; an exception is then rethrown unchanged.
                if (downloadRequest && M2Main.BAF != null)
                {
                    M2Main.BAF.WriteBafResult(resultText);
                }
            }
            catch (Exception ex)
            {
                if (downloadRequest && M2Main.BAF != null)
                {
                    M2Main.BAF.WriteBafResult(ex);
                }
                throw;
            }
        }

        public string PostFileS(string filename, string username, string password, HttpServer.M2Stream.M2HttpResponse response)
        {
            try
            {
                // Uploads the local file named by filename to the coprocessor's download page. The
                // stream is null and the port is 0 because nothing is relayed, and downloadRequest
                // is true so the progress fields follow the upload.
                string result = this.ReceiveFile(false, FileReceiveMode.Post, filename, username, password, null, 0, response, null, true);
                if (M2Main.BAF != null)
                {
                    M2Main.BAF.WriteBafResult(result);
                }
                return result;
            }
            catch (Exception e)
            {
                if (M2Main.BAF != null)
                {
                    M2Main.BAF.WriteBafResult(e);
                }
                log.ErrorFormat("Error posting file {0} with soap: {1}", filename, e);
                throw;
            }
        }

        public string ReadUrl(Uri filename)
        {
            // Uses FilePath mode with no response object, so the whole raw reply, status line and
            // headers included, comes back as one string; GetMasterIdStatus parses it. Because no
            // body is sent, this also passes in the Modem phase.
            return this.ReceiveFile(true, FileReceiveMode.FilePath, filename.ToString(), null, null, null, 0, null, null, false);
        }

        #region --- Handling state variables (connection, httpproblem, downloaded bytes )

        /// <summary>
        /// Receive a file
        /// </summary>
        /// <param name="mode">Indicates a FILE or GET mode</param>
        /// <param name="filename">Name of file</param>
        /// <returns>Received file as a string</returns>
        private string ReceiveFile(bool isGET, FileReceiveMode mode, string filename, string username, string password, Stream reqBody, int port, HttpServer.M2Stream.M2HttpResponse httpResponse, string authority, bool downloadRequest)
        {
            PppNet.HttpClient http = null;
            DateTime start, lpdStart;
            // The default code page, unless the mode below replaces it. It affects only how
            // received bytes become the returned text and the log lines.
            Encoding encod = Encoding.Default;
            // A fresh request for /download.html resets progress, but not while a download is
            // running, so reloading that page during a transfer keeps the counters.
            if (this.DownloadActive == false && filename == "/download.html")
            {
                this.DownloadFileSize = 0;
                this.DownloadedBytes = 0;
            }
            if (downloadRequest)
            {
                //each file received separatedly for now.
                // DownloadActive is cleared on every exit path below, or else progress would never
                // be reset again.
                this.DownloadActive = true;
            }

            // Passes when Connected, or in the Modem phase when there is no request body (FilePath
            // and Post calls pass none). Otherwise a browser response first gets a 502 page, and
            // then the exception is thrown.
            if (this.connectionPhase != ConnectionPhase.Connected &&
                (reqBody != null || connectionPhase != ConnectionPhase.Modem))
            {
                if (httpResponse != null)
                    HttpServer.HttpServer.Current.ErrorPage(httpResponse, HttpStatusCode.BadGateway, "Connection lost...\nPlease reconnect");
                if (downloadRequest)
                {
                    this.DownloadActive = false;
                }
                log.ErrorFormat("Connection in phase {0}", this.connectionPhase);
                throw new ConnectionException("Not connected");
            }

            log.DebugFormat("ReceiveFile({0},'{1}'): Connection in phase {2}; request={3} len={4}",
                mode, filename, this.connectionPhase,
                (reqBody != null) ? ("" + reqBody) : "null",
                (reqBody != null) ? reqBody.Length : -1);

            // Timeouts are seconds of silence. Get and FilePath use the short read timeout, while
            // Post uses the long one along with ASCII decoding.
            int timeout = 0;
            switch (mode)
            {
                case FileReceiveMode.FilePath:
                    timeout = PppNet.TimeParameter.UniqueInstance.PppReadShortTimeoutS;
                    // A single-byte code page turns each byte into exactly one char, so the length
                    // of the text matches the byte count.
                    if (!encod.IsSingleByte)
                    {
                        // Art and other resources don't work unless we read them as a single byte file. 
                        encod = Encoding.GetEncoding("ISO-8859-9");
                    }
                    break;
                case FileReceiveMode.Get:
                    timeout = PppNet.TimeParameter.UniqueInstance.PppReadShortTimeoutS;
                    break;
                case FileReceiveMode.Post:
                    encod = Encoding.ASCII;
                    timeout = PppNet.TimeParameter.UniqueInstance.PppReadLongTimeoutS;
                    break;
            }

            // Sends the request. FilePath builds it from getHeader, Get forwards the browser's
            // request bytes and opens the response for streaming, and Post builds the multipart
            // parts from the local file and pauses after sending.
            switch (mode)
            {
                case FileReceiveMode.FilePath:
                    http = SendFileGetHeader(filename);
                    break;
                case FileReceiveMode.Get:
                    http = SendGetHeader(reqBody, downloadRequest);
                    // httpResponse is used here without a check, so Get mode needs a response
                    // object.
                    httpResponse.StartSending();
                    break;
                case FileReceiveMode.Post:
                    byte[] fileBuffer;
                    int fileLength;
                    // The order matters: the file is read first, the boundary is chosen against
                    // its bytes, postHeader is filled in, and then everything is written.
                    BuildPostFileBuffer(filename, out fileBuffer, out fileLength);
                    if (downloadRequest)
                    {
                        // Posting from our server - give ObvinorUI approximated size; the count will fail if headers are generated.
                        this.DownloadFileSize = fileLength;
                        this.DownloadedBytes = 0;
                    }
                    string fileHeader;
                    string fileFooter;
                    BuildPostFileHeader(filename, fileBuffer, fileLength, username, password, out fileHeader, out fileFooter);
                    http = SendPostFileHeader(filename, fileLength, fileBuffer, fileHeader, fileFooter);
                    // A fixed pause before the first read of the reply.
                    System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppAfterPostMs);
                    break;
            }

            // start is reset after every data chunk, so the timeout check measures silence since
            // the last chunk rather than total transfer time. lpdStart plays the same role for the
            // Get early-finish check.
            start = DateTime.Now;
            StringBuilder totalAnswer = new StringBuilder();
            // 10 KB per read, so larger replies arrive over several iterations.
            byte[] buffer = new byte[10 * 1024];
            int totalLength = 0;
            PppRxHeader rxHeader = new PppRxHeader();
            byte[] body = null;
            // Running count of the body bytes received so far, meaning the chunk bytes past the
            // header.
            int bodyShouldBeLen = 0;
            // Set once the body is complete, or in Get mode once it has been written to the
            // browser, so the -2 branch does not send it a second time.
            bool bodyReceived = false;
            TimeSpan span;
            lpdStart = DateTime.Now;
            try
            {
                while (true)
                {
                    // Read from server
                    int byteCount = http.Read(buffer, 0, buffer.Length);
                    log.DebugFormat("ReceiveFile(): http.Read({0},0,{1})={2}", buffer, buffer.Length, byteCount);
                    //--- byteCount values ---
                    //+n / n bytes read and should continue reading
                    //0 / nothing to read at the moment, but should continue attempts to read
                    //-1 / error, abort
                    //-2 / file reading finished, normal end

                    switch (byteCount)
                    {
                        // -2 ends the exchange as Ok. A Get whose body was not yet written, for
                        // example because it stayed below Content-Length, is written now with
                        // whatever arrived. The raw reply text is returned.
                        case -2:
                            // normal completion of reception
                            span = DateTime.Now - start;
                            log.DebugFormat("File received in {0}", span);
                            switch (mode)
                            {
                                case FileReceiveMode.FilePath:
                                    bodyReceived = true;
                                    PppNet.TcpIP.Instance.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterFileGotPc);
                                    break;
                                case FileReceiveMode.Get:
                                    // work done in ReceiveHttpBody, when there's enough bytes have been received
                                    if (!bodyReceived)
                                    {
                                        this.SendGetHeaderAndBody(isGET, rxHeader, filename, body, bodyShouldBeLen, port, httpResponse, authority, http.SVGSupported, http.IEVersion);
                                        bodyReceived = true;
                                    }
                                    httpResponse.StopSending();
                                    PppNet.TcpIP.Instance.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterFileGotPc);
                                    break;
                                case FileReceiveMode.Post:
                                    break;
                            }
                            ReportTransfer(start, TransferEnd.Ok, totalLength);
                            if (downloadRequest)
                            {
                                this.DownloadActive = false;
                            }
                            return totalAnswer.ToString();
                        // -1 is counted as a read error in the statistics. Relayed requests tell
                        // the response that no more data will come, and then a ConnectionException
                        // reports how many bytes did arrive.
                        case -1:
                            // error reading
                            ReportTransfer(start, TransferEnd.ErrorRead, totalLength);
                            log.ErrorFormat("Error reading response after {0} bytes read", totalLength);
                            switch (mode)
                            {
                                case FileReceiveMode.FilePath:
                                    bodyReceived = true;
                                    break;
                                case FileReceiveMode.Get:
                                case FileReceiveMode.Post:
                                    // httpResponse is used without a check here as well; in Post
                                    // mode it is the response object passed to PostFileS.
                                    httpResponse.CouldNotSendMore();
                                    break;
                            }
                            throw new ConnectionException(
                                string.Format("Reading response only {0} received", totalLength));
                        // 0 means no data yet. A Get with a complete header that has been silent
                        // for 2 seconds and lacks at most 2 body bytes is treated as finished. For
                        // example, Content-Length 1000 with 998 bytes received gives needed 2, so
                        // what arrived is filtered, written and returned without waiting for -2.
                        case 0:
                            // nothing to read at the moment
                            span = DateTime.Now - lpdStart;
                            if (rxHeader.Ready && mode == FileReceiveMode.Get && span.TotalSeconds >= 2)
                            {
                                int needed = rxHeader.ContentLength - bodyShouldBeLen;
                                if (!bodyReceived && needed <= 2)
                                {
                                    this.SendGetHeaderAndBody(isGET, rxHeader, filename, body, bodyShouldBeLen, port, httpResponse, authority, http.SVGSupported, http.IEVersion);
                                    bodyReceived = true;
                                    httpResponse.StopSending();
                                    PppNet.TcpIP.Instance.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterFileGotPc);
                                    ReportTransfer(start, TransferEnd.Ok, totalLength);
                                    if (downloadRequest)
                                    {
                                        this.DownloadActive = false;
                                    }
                                    return totalAnswer.ToString();
                                }
                            }
                            // Otherwise, after timeout seconds without data the read is abandoned;
                            // FilePath has no response to notify. For example, with a timeout of
                            // 10 and 10.3 s since the last chunk, this branch throws.
                            span = DateTime.Now - start;
                            if (span.TotalSeconds >= timeout)
                            {
                                //if file is zero, don't send anything back -> not found 
                                if (mode != FileReceiveMode.FilePath)
                                {
                                    httpResponse.CouldNotSendMore();
                                }
                                log.ErrorFormat("Timeout reading masterID response (Timeout {0:0.0}, {1:0.0} lasted) {2}", timeout, span.TotalSeconds,
                                    mode == FileReceiveMode.FilePath ? ": " + filename : ".");
                                if (downloadRequest)
                                {
                                    this.DownloadActive = false;
                                }
                                // The catch block for ConnectionException below logs this and
                                // throws it on to the caller.
                                throw new ConnectionException("Timeout reading MasterID response" +
                                    (mode == FileReceiveMode.FilePath ? ": " + filename : "."));
                            }
                            // Each idle pass is counted in idleReceiveCount and sleeps before
                            // reading again, so the loop does not spin.
                            idleReceiveCount++;
                            System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppAfterNothingReceivedMs);
                            continue;
                    }
                    //--- data to read
                    log.DebugFormat("{0} received {1} bytes: |{2}|",
                    mode, byteCount, encod.GetString(buffer, 0, byteCount));

                    // Every chunk is fed to Parse, and its result is taken as the number of
                    // leading bytes of this chunk that belong to the header, so byteCount -
                    // headerLen is the body part. For example, a 600-byte chunk that ends a
                    // 250-byte header carries 350 body bytes.
                    int headerLen = rxHeader.Parse(buffer, byteCount);
                    // Any data resets the idle timer that the Get early-finish check uses.
                    lpdStart = DateTime.Now;

                    // HtmlHeaderReceived fires with the HTTP status when this chunk held header
                    // bytes and the header is now complete.
                    if (headerLen > 0 && rxHeader.Ready)
                    {
                        int status = rxHeader.GetHttpStatus();
                        log.DebugFormat("HTTP file={0} status={1}", filename, status);
                        this.HtmlHeaderReceived(status);
                    }

                    // Header and body are both appended, so the returned text is the raw reply.
                    totalAnswer.Append(encod.GetString(buffer, 0, byteCount));
                    switch (mode)
                    {
                        // FilePath and Post count body bytes only to know when the body is
                        // complete; the loop still waits for -2 before returning.
                        case FileReceiveMode.FilePath:
                        case FileReceiveMode.Post:
                            if (rxHeader.Ready)
                            {
                                int needed = rxHeader.ContentLength;
                                // A negative ContentLength means the header had none, so these
                                // modes cannot tell where the body ends and give up.
                                if (needed < 0)
                                {
                                    // somehow content length got lost?
                                    if (downloadRequest)
                                    {
                                        this.DownloadActive = false;
                                    }
                                    log.ErrorFormat("Error reading file with POST/FILE - no content-length:\r\n{0}",
                                        Encoding.Default.GetString(rxHeader.ToBytes()));
                                    throw new ConnectionException("Problem in POST/FILE - no content-length");
                                }
                                bodyShouldBeLen += (byteCount - headerLen);
                                if (bodyShouldBeLen >= needed)
                                {
                                    bodyReceived = true;
                                    log.DebugFormat("ReceiveFile() {0} - all data received in mode {1} - received/requested:{2}/{3} ", this, mode, bodyShouldBeLen, needed);
                                }
                            }
                            break;
                        // Get collects the body into an array sized from Content-Length and writes
                        // it to the browser as soon as the count reaches that size.
                        case FileReceiveMode.Get:
                            if (rxHeader.Ready)
                            {
                                // rx body header received, read until content length reached
                                int needed = rxHeader.ContentLength;
                                if (needed < 0)
                                {
                                    // somehow content length got lost?
                                    log.ErrorFormat("Error reading file with GET - no content-length:\r\n{0}",
                                        Encoding.Default.GetString(rxHeader.ToBytes()));
                                    if (downloadRequest)
                                    {
                                        this.DownloadActive = false;
                                    }
                                    throw new ConnectionException("Problem in GET - no content-length");
                                }
                                if (body == null)
                                {
                                    // Allocated once, on the first chunk after the header is
                                    // ready.
                                    body = new byte[needed];
                                }
                                // Copies this chunk's body bytes in behind those already stored,
                                // at the offset already filled.
                                Array.Copy(buffer, headerLen, body, bodyShouldBeLen, byteCount - headerLen);
                                bodyShouldBeLen += (byteCount - headerLen);
                                if (bodyShouldBeLen >= needed)
                                {
                                    // Written as soon as the count is reached. The loop keeps
                                    // reading until -2 arrives or the early-finish check ends it.
                                    this.SendGetHeaderAndBody(isGET, rxHeader, filename, body, bodyShouldBeLen, port, httpResponse, authority, http.SVGSupported, http.IEVersion);
                                    bodyReceived = true;
                                }
                            }
                            break;
                    }
                    // The statistics totals and chunk counts include header bytes as well.
                    totalLength += byteCount;
                    packetReceived++;

                    start = DateTime.Now;
                }
                //--- while(true) ---
            }
            catch (ConnectionException ce)
            {
                ce.Message.StartsWith("Timeout reading");
                // Timeouts, -1 reads and a missing Content-Length all land here: download progress
                // is released and the same exception goes on to the caller.
                if (downloadRequest)
                {
                    this.DownloadActive = false;
                }
                log.ErrorFormat("ConnectionException on reveive file {0}\r\n{1}", ce.Message, ce.StackTrace);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, for example from the filter, the cache or the response calls,
                // is wrapped into a ConnectionException whose message names the mode.
                if (downloadRequest)
                {
                    this.DownloadActive = false;
                }
                switch (mode)
                {
                    case FileReceiveMode.FilePath:
                        log.ErrorFormat("Error getting file {0} :  {1}\r\n{2}", filename, e.Message, e.StackTrace);
                        throw new ConnectionException("Problem in reading file " + filename, e);
                    case FileReceiveMode.Get:
                        log.ErrorFormat("Error reading file with GET : {0}\r\n{1}", e.Message, e.StackTrace);
                        throw new ConnectionException("Problem in GET", e);
                    case FileReceiveMode.Post:
                        log.ErrorFormat("Error reading file with POST : {0}\r\n{1}", e.Message, e.StackTrace);
                        throw new ConnectionException("Problem in POST", e);
                }
            }
            finally
            {
                // Once the client exists, it is closed on every exit, a normal return included.
                if (http != null)
                {
                    http.Close();
                }
            }
            if (downloadRequest)
            {
                this.DownloadActive = false;
            }
            return null;
        }

        /// <summary>
        /// Send GET request to the given file
        /// </summary>
        /// <param name="filename">File to read</param>
        /// <returns>HttpClient object</returns>
        private PppNet.HttpClient SendFileGetHeader(string filename)
        {
            PppNet.HttpClient http;

            PppNet.TcpIP TcpIP = PppNet.TcpIP.Instance;

            // The Uri constructor and the HttpClient constructor, which also sends the request
            // headers, both sit inside the try. A malformed filename or a send failure therefore
            // becomes one ConnectionException that names the file.
            try
            {
                // headers sent also inside this construct
                // this depends on the server so the full path is sent!
                http = new PppNet.HttpClient(new Uri(filename), "GET", getHeader, TcpIP);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Cannot read {0}: {1}\r\n{2}", filename, e.Message, e.StackTrace);
                throw new ConnectionException("Cannot read " + filename + " " + e.Message, e);
            }

            // Polls the TcpIP singleton once the request headers have gone out.
            TcpIP.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterHeaderSentPc);
            return http;
        }

        /// <summary>
        /// Send GET request and the form data as url encoded string.
        /// </summary>
        /// <param name="header">Things to put to the get header</param>
        /// <returns>HttpClient object</returns>
        private PppNet.HttpClient SendGetHeader(Stream header, bool updateDownloadCounter)
        {
            // Accepts only Connected; a Get request that ReceiveFile let through in the Modem
            // phase is refused here.
            if (this.connectionPhase != ConnectionPhase.Connected)
            {
                log.ErrorFormat("Connection in phase {0}", this.connectionPhase);
                throw new ConnectionException("Not connected");
            }

            DateTime start = DateTime.Now;

            // rebuild the http request
            byte[] rawHeader = ReadFully(header, 32 * 1024);
            // For download requests the size of the browser's request becomes the progress total,
            // and the write loop below adds the bytes it sends.
            if (updateDownloadCounter)
            {
                this.DownloadFileSize = rawHeader.Length;
                this.DownloadedBytes = 0;
            }
            // The ASCII text of the request serves only the label and the user-agent scan; the
            // original bytes are what get written.
            string rebuild = System.Text.Encoding.ASCII.GetString(rawHeader);

            PppNet.HttpClient http;

            PppNet.TcpIP TcpIP = PppNet.TcpIP.Instance;

            http = new PppNet.HttpClient(TcpIP);
            // Split() with no arguments splits at every whitespace char, so a CRLF yields an empty
            // entry between CR and LF. For example, "GET /a.html HTTP/1.1" gives the label "0:GET
            // 1:/a.html", and a request of two tokens or fewer is labelled "::" followed by the
            // whole text.
            string[] rawHttpParts = rebuild.Split();
            if (rawHttpParts.Length > 2)
            {
                http.Header = "0:" + rawHttpParts[0] + " 1:" + rawHttpParts[1];
            }
            else
            {
                http.Header = "::" + rebuild;
            }
            string msie = string.Empty;
            string trident = string.Empty;
            string rv = string.Empty;
            int userAgentIndex = 0;
            // The scan starts at the User-Agent: token and stops at the first empty entry,
            // normally the end of that header line. A request without User-Agent leaves all three
            // strings empty. Index 0 is the method, so requiring userAgentIndex > 0 loses nothing.
            for (var i = 0; i < rawHttpParts.Length; i++)
            {
                if (rawHttpParts[i].Equals("user-agent:", StringComparison.CurrentCultureIgnoreCase))
                {
                    userAgentIndex = i;
                }
                if (userAgentIndex > 0)
                {
                    if (string.IsNullOrEmpty(rawHttpParts[i]))
                    {
                        break;
                    }
                    else
                    {
                        // The version is the token after MSIE; for example, "MSIE 6.0;" leaves
                        // "6.0;".
                        if (rawHttpParts[i].Equals("MSIE", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (rawHttpParts.Length > i + 1) msie = rawHttpParts[i + 1];
                        }
                        else if (rawHttpParts[i].StartsWith("Trident/", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The eight chars of "Trident/" are cut off, so "Trident/7.0;" gives
                            // "7.0;". Below, only whether the result is non-empty matters.
                            trident = rawHttpParts[i].Substring(8);
                            //Trident = 7.0, MSIE 11.0
                            //Trident = 6.0, MSIE 10.0
                            //Trident = 5.0, MSIE 9.0
                            //Trident = 4.0, IE 8.0
                            //Trident = 3.1, IE 7.0
                            //Trident = 3.0, IE 6.0
                        }
                        else if (rawHttpParts[i].StartsWith("rv:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // "rv:11.0)" gives "11.0)".
                            rv = rawHttpParts[i].Substring(3);
                        }
                    }
                }
            }
            // An MSIE token takes precedence, otherwise both Trident and rv are needed. With
            // neither, IEVersion falls back to the HttpClient default.
            if (!string.IsNullOrEmpty(msie))
            {
                double d = 0;
                var provider = new System.Globalization.NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                // Takes the leading run of digits and dots and parses it with a "." decimal
                // separator, whatever the culture. For example, "6.0;" matches "6.0" and gives
                // 6.0, while a token starting with another char matches empty and leaves 0.
                System.Text.RegularExpressions.Regex numReg = new System.Text.RegularExpressions.Regex(@"(\d|\.)*");
                var match = numReg.Match(msie);
                if (!string.IsNullOrEmpty(match.Value))
                {
                    d = double.Parse(match.Value, System.Globalization.NumberStyles.Float, provider);
                }
                http.IEVersion = d;
            }
            else if (!string.IsNullOrEmpty(trident) && !string.IsNullOrEmpty(rv))
            {
                double d = 0;
                var provider = new System.Globalization.NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                // Group 1 holds the first run of digits and dots, so "11.0)" gives "11.0" and an
                // IEVersion of 11.0. With no digits the match is empty and IEVersion stays 0.
                System.Text.RegularExpressions.Regex numReg = new System.Text.RegularExpressions.Regex(@"([0-9]{1,}[\.0-9]{0,})");
                var match = numReg.Match(rv);
                if (!string.IsNullOrEmpty(match.Value) && match.Groups.Count >= 2)
                {
                    d = double.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, provider);
                }
                http.IEVersion = d;
            }
            else
            {
                http.IEVersion = PppNet.HttpClient.DEFAULT_IEVERSION;
            }

            // Counted before writing, so failed sends are included.
            requestCount++;

            // Writes until every byte is out. A negative count is an error recorded as ErrorWrite,
            // 0 means the link took nothing and the thread polls and sleeps, and a partial count
            // advances the offset. For example, 1200 bytes sent as 512 and then 688 ends with
            // offset 1200 and totalLength 0.
            int offset = 0;
            int totalLength = rawHeader.Length;
            while (totalLength > 0)
            {
                int sentLength = http.Write(rawHeader, offset, totalLength);
                if (sentLength < 0)
                {
                    this.ReportTransfer(start, TransferEnd.ErrorWrite, totalLength);
                    log.Error("Error sending");
                    throw new ConnectionException("Error sending request");
                }
                else if (sentLength == 0)
                {
                    // nothing sent at the moment
                    idleSendCount++;
                    TcpIP.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterNothingSentPc);
                    System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppAfterNothingSentMs);
                }
                else if (sentLength <= totalLength)
                {
                    if (updateDownloadCounter)
                    {
                        this.DownloadedBytes += sentLength;
                    }
                    // could send less than requested
                    offset += sentLength;
                    totalLength -= sentLength;
                }
                else
                {
                    log.ErrorFormat("{0} bytes sent, even if we had only {1} to send", sentLength, totalLength);
                    throw new ConnectionException("Too much sent as request");
                }
            }

            // ReceiveFile's loop then reads the reply from the returned client.
            TcpIP.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterHeaderSentPc);

            return http;
        }

        /// <summary>
        /// Read a stream fully.
        /// </summary>
        /// <param name="body">Source reader</param>
        /// <param name="initialLength">Optional initial reader length hint (function may resize)</param>
        /// <returns>buffer containing the actual full content from the reader</returns>
        static byte[] ReadFully(Stream body, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            // ReadFully is called here with 32 KB, which matches the fallback used for lengths
            // below 1.
            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            // A Read that returns 0 marks the end of the stream and ends the loop.
            while ((chunk = body.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // When the buffer fills exactly, one extra ReadByte tells the end of the stream
                // apart from more data. -1 returns the full buffer as it is; otherwise the buffer
                // doubles and that byte is stored. For example, an initial length of 4 and a
                // 6-byte stream read 4 bytes, see byte 5, grow to 8, read 1 more and return a
                // 6-byte copy.
                if (read == buffer.Length)
                {
                    int rbyte = body.ReadByte();
                    if (rbyte == -1)
                    {
                        return buffer;
                    }
                    else
                    {
                        // Pre-emptively increase the space
                        byte[] oldbuffer = buffer;
                        buffer = new byte[oldbuffer.Length * 2];
                        Array.Copy(oldbuffer, 0, buffer, 0, oldbuffer.Length);
                        buffer[read] = (byte)rbyte;
                        read++;
                    }
                }
            }

            // Trimmed to the bytes actually read.
            byte[] ret = new byte[read];
            Array.Copy(buffer, 0, ret, 0, read);
            return ret;
        }

        private void SendGetHeaderAndBody(bool isGET, PppRxHeader rxHeader, string path, byte[] body, int bodyLen, int port, HttpServer.M2Stream.M2HttpResponse httpResponse, string authority, bool useHTML5, double IEVersion)
        {
            // Splits off the parameters at the first ';' after position 0. For example,
            // "Text/html; charset=x" gives the type "Text/html" and the suffix "; charset=x". The
            // comparisons below are case-sensitive.
            string contentType = rxHeader.GetHeader("content-type");
            string postColon = "";
            int semicolIdx = contentType.IndexOf(';');
            if (semicolIdx > 0)
            {
                postColon = contentType.Substring(semicolIdx);
                contentType = contentType.Substring(0, semicolIdx);
            }
            // Two spellings are rewritten in the header with the suffix kept, so they reach the
            // matching filter below: image/xml+svg becomes image/svg+xml, and Text/html becomes
            // text/html.
            if (contentType == "image/xml+svg")
            {
                rxHeader.SetHeader("content-type", contentType = "image/svg+xml" + postColon);
            }
            else if (contentType == "Text/html")
            {
                rxHeader.SetHeader("content-type", contentType = "text/html" + postColon);
            }
            // Only these four exact types are rewritten, and others, images among them, pass
            // through untouched. useHTML5 comes from the client's SVGSupported flag, and the HTML
            // filter also receives IEVersion.
            if (contentType == "image/svg+xml")
            {
                body = LegacyToHtml5Filter.FixSvg(body, body.Length, useHTML5);
            }
            else if (contentType == "text/html")
            {
                body = LegacyToHtml5Filter.FixHtml(path, body, body.Length, port, authority, useHTML5, IEVersion);
            }
            else if (contentType == "text/javascript")
            {
                body = LegacyToHtml5Filter.FixJS(path, body, body.Length, useHTML5);
            }
            else if (contentType == "text/css")
            {
                body = LegacyToHtml5Filter.FixCSS(path, body, body.Length, useHTML5);
            }

            // The filter can change the body length, so Content-Length is set to the new length
            // before the header is serialized. The header and body then go out as two buffers.
            rxHeader.ContentLength = body.Length;
            byte[] rxHeaderBuf = rxHeader.ToBytes();
            httpResponse.SendBuffer(rxHeaderBuf, rxHeaderBuf.Length);
            httpResponse.SendBuffer(body, body.Length);
            // The cache stores the rewritten header and body, keyed by path.
            if (isGET && rxHeader.GetHttpStatus() == 200) //store only 200s
            {
                this.Cache.Store(path, contentType, rxHeaderBuf, body);
            }
        }

        #endregion

        #region --- file POSTing ---
        private static void BuildPostFileBuffer(string fname, out byte[] fileBuffer, out int fileLength)
        {
            // 1. check file exists
            if (File.Exists(fname) == false)
                throw new System.ArgumentException("File does not exist");
            // Refuses devices, directories, offline files and system files by attribute. These,
            // like a missing file, throw ArgumentException, which ReceiveFile wraps as a Post
            // problem.
            FileInfo fi = new FileInfo(fname);
            if ((fi.Attributes & FileAttributes.Device) == FileAttributes.Device)
                throw new System.ArgumentException("Device send not supported");
            if ((fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                throw new System.ArgumentException("Directory send not supported");
            if ((fi.Attributes & FileAttributes.Offline) == FileAttributes.Offline)
                throw new System.ArgumentException("Offline file send not supported");
            if ((fi.Attributes & FileAttributes.System) == FileAttributes.System)
                throw new System.ArgumentException("System file send not supported");

            // 2. load file
            fileBuffer = null;
            fileLength = -1;
            // Reads exactly the length that FileInfo reports into one array, with fileLength
            // holding that length as an int.
            using (FileStream fileStream = new FileStream(fname, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileLength = (int)fi.Length;
                    fileBuffer = fileReader.ReadBytes(fileLength);
                }
            }
        }

        private void BuildPostFileHeader(string fname, byte[] fileBuffer, int fileLength, string username, string password, out string fileHeader, out string fileFooter)
        {
            // ASCII is used throughout: the boundary, part header and footer are measured in chars
            // and sent as ASCII bytes, so chars and bytes count the same.
            Encoding enc = System.Text.Encoding.ASCII;

            // 3. Generate boundary which does not collide with the file.
            var guid = Guid.Empty;
            // A GUID in its 36-char text form is drawn again and again while the search over the
            // file bytes returns anything other than -1.
            byte[] guidAsbytes;
            do
            {
                guid = System.Guid.NewGuid();
                guidAsbytes = enc.GetBytes(guid.ToString());
            } while (PppNet.Utils.BoyerMooreHorspool(fileBuffer, guidAsbytes) != -1);

            // The part header is a boundary line, Content-Disposition with the file name, and
            // Content-Type, each ended by the writer's NewLine.
            StringWriter sw = new StringWriter();
            sw.WriteLine("--{0}", guid.ToString());
            sw.WriteLine("Content-Disposition: form-data; name=\"userfile\"; filename=\"{0}\"", fname);
            sw.WriteLine("Content-Type: application/octect-stream");
            fileHeader = sw.ToString();

            // The closing boundary, preceded by the CRLF that ends the file data.
            fileFooter = "\r\n--" + guid.ToString() + "--";

            // 4. Build full header; the two CRLF separators count too
            int AllContentLength = fileHeader.Length + 2 + fileLength + fileFooter.Length + 2;

            // Basic credentials are user:password in ASCII, Base64 encoded; for example, "a" and
            // "b" give "a:b" and "Basic YTpi".
            string normalCredentials = username + ":" + password;
            string base64data = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(normalCredentials));
            string hra = "Basic " + base64data;

            // Example for Content-Length: a 150-char part header, a 100-byte file and the 42-char
            // footer (CRLF, two dashes, 36-char GUID, two dashes) give 150 + 2 + 100 + 42 + 2 =
            // 296. These values replace the placeholders in the shared postHeader, using the same
            // boundary as fileHeader and fileFooter.
            postHeader["Content-Type"] = "multipart/form-data; boundary=" + guid.ToString();
            postHeader["Content-Length"] = AllContentLength.ToString();
            postHeader["Authorization"] = hra;
        }

        private PppNet.HttpClient SendPostFileHeader(string fname, int fileLength, byte[] fileBuffer, string fileHeader, string fileFooter)
        {
            PppNet.TcpIP TcpIP = PppNet.TcpIP.Instance;

            PppNet.HttpClient http;
            Encoding enc = System.Text.Encoding.ASCII;

            // 5. Post header to client
            try
            {
                // The HttpClient constructor sends the request with postHeader, so
                // BuildPostFileHeader must already have run. The body then follows in the order
                // whose lengths Content-Length added up: part header, CRLF, file, footer, CRLF.
                http = new PppNet.HttpClient(downloadUrl, "POST", postHeader, TcpIP);

                http.Header = "SEND FILE " + fname;

                byte[] headerBuffer = enc.GetBytes(fileHeader);
                // SendBuffer adds what it writes to postBytes itself and returns 0, so these +=
                // add nothing more.
                postBytes += SendBuffer(http, headerBuffer, headerBuffer.Length, false, "Error posting header");

                headerBuffer = enc.GetBytes("\r\n");
                postBytes += SendBuffer(http, headerBuffer, headerBuffer.Length, false, "Error posting header separator");

                // 6. Send file :-)
                postBytes += SendBuffer(http, fileBuffer, fileLength, true, "Error posting file {0}", fname);

                // 7. Send footer
                headerBuffer = enc.GetBytes(fileFooter);
                // Only the file part counts toward DownloadedBytes, which matches ReceiveFile
                // setting DownloadFileSize to the file length.
                postBytes += SendBuffer(http, headerBuffer, headerBuffer.Length, false, "Error posting footer");

                headerBuffer = enc.GetBytes("\r\n");
                postBytes += SendBuffer(http, headerBuffer, headerBuffer.Length, false, "Error posting separator");

                // Counted only after all five parts have been written.
                postCount++;

                return http;
            }
            catch (ConnectionException)
            {
                // A ConnectionException from SendBuffer keeps its message, while anything else,
                // for example from the client constructor, is wrapped.
                throw;
            }
            catch (Exception e)
            {
                throw new ConnectionException("Problem in posting http", e);
            }
        }

        private string ReceivePostFile(PppNet.HttpClient http, DateTime start, HttpServer.M2Stream.M2HttpResponse response)
        {
            // Reads a reply as ASCII text until -2 arrives, with the long timeout measured from
            // the last chunk, and returns the raw text with its header.
            Encoding enc = System.Text.Encoding.ASCII;

            // 8  Recieve answer
            try
            {
                int totalLength = 0;
                byte[] buffer = new byte[32 * 1024];
                StringBuilder totalAnswer = new StringBuilder();
                DateTime lpdStart = DateTime.Now;

                while (true)
                {
                    // Read from server
                    int byteCount = http.Read(buffer, 0, buffer.Length);
                    switch (byteCount)
                    {
                        case -2:
                            // normal completion of reception
                            ReportTransfer(start, TransferEnd.Ok, totalLength);
                            return totalAnswer.ToString();
                        case -1:
                            // error reading
                            ReportTransfer(start, TransferEnd.ErrorRead, totalLength);
                            log.ErrorFormat("Error reading response after {0} bytes read", totalLength);
                            // The response is told that no more data will come before the
                            // exception is thrown.
                            response.CouldNotSendMore();
                            throw new ConnectionException(
                                string.Format("Reading response only {0} received", totalLength));
                        case 0:
                            // nothing to read at the moment
                            var span = DateTime.Now - lpdStart;
                            if (span.TotalSeconds >= PppNet.TimeParameter.UniqueInstance.PppReadLongTimeoutS)
                            {
                                // This plain Exception is wrapped by the catch below into a
                                // ConnectionException.
                                throw new Exception("Timeout reading MasterID response.");
                            }
                            idleReceiveCount++;
                            System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppAfterNothingReceivedMs);
                            continue;
                    }
                    //--- data to read

                    totalAnswer.Append(enc.GetString(buffer, 0, byteCount));
                    totalLength += byteCount;
                    packetReceived++;

                    lpdStart = DateTime.Now;
                }
                //--- while(true) ---
            }
            catch (ConnectionException ce)
            {
                log.ErrorFormat("Error on receiving post file: {0}", ce);
                throw;
            }
            catch (Exception e)
            {
                throw new ConnectionException("Problem in posting http", e);
            }
        }

        //--------------------------------------------------------------------------------------------------
        private int SendBuffer(PppNet.HttpClient http, byte[] buffer, int length, bool countDownloadedBytes, string errorMsg, params object[] args)
        {
            // The error text is formatted up front with args; for example, "Error posting file
            // {0}" gets the file name.
            string msg = string.Format(errorMsg, args);
            PppNet.TcpIP TcpIP = PppNet.TcpIP.Instance;

            int offset = 0;
            // A negative count throws, 0 polls and sleeps, and a positive count advances the
            // offset and lowers the remaining length.
            while (length > 0)
            {
                int sent = http.Write(buffer, offset, length);
                if (sent < 0)
                {
                    throw new ConnectionException(msg);
                }
                else if (sent == 0)
                {
                    // nothing sent at the moment
                    TcpIP.TcpTimerPoll(PppNet.TimeParameter.UniqueInstance.PppAfterNothingSentPc);
                    System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppAfterNothingSentMs);
                }
                else
                {
                    // Only the file part passes true, so progress follows the file bytes.
                    if (countDownloadedBytes)
                    {
                        this.DownloadedBytes += sent;
                    }
                    postBytes += sent;
                    offset += sent;
                    length -= sent;
                }
            }
            return 0;
        }

        #endregion
        #region --- helper methods ---

        /// <summary>
        /// Update current counter
        /// </summary>
        /// <param name="start">Started *writing* the response</param>
        /// <param name="reason">Why ended (error type or Ok)</param>
        /// <param name="bytes">Download size</param>
        private void ReportTransfer(DateTime start, TransferEnd reason, int bytes)
        {
            // Every call counts one response. The span from start goes to the error time of its
            // kind, or for Ok to totalTime together with the bytes. ReceiveFile resets its start
            // after each chunk, so for its calls the span is the time since the last chunk or
            // since the request.
            TimeSpan span = DateTime.Now - start;
            this.responseCount++;
            switch (reason)
            {
                case TransferEnd.ErrorRead:
                    this.errorReads++;
                    this.errorReadTime = this.errorReadTime.Add(span);
                    break;
                case TransferEnd.ErrorWrite:
                    this.errorWrites++;
                    this.errorWriteTime = this.errorWriteTime.Add(span);
                    break;
                case TransferEnd.Ok:
                    this.totalTime = this.totalTime.Add(span);
                    this.totalBytes += bytes;
                    break;
            }
        }
        #endregion

        #region --- MasterID Status ---

        /// <summary>
        /// Find out what MasterID is doing now.
        /// </summary>
        /// <param name="status">Out: HTTP status or -1</param>
        /// <returns>Status suggesting what MasterID is doing now.</returns>
        private MasterIdStatus GetMasterIdStatus(out int status)
        {
            // Waits first and then fetches mid.html with ReadUrl, which needs a Connected or Modem
            // phase and can throw a ConnectionException to the caller.
            System.Threading.Thread.Sleep(PppNet.TimeParameter.UniqueInstance.PppBeforeMasteridStatusMs);
            //MasterID wants to function a bit before trying to make a new connection. 
            string result = this.ReadUrl(new Uri("http://127.0.0.1/mid.html"));
            // ReadUrl throws when the read fails, and if the answer has no Environment.NewLine then
            // IndexOf gives -1, which throws here.
            string resultLine = result.Substring(0, result.IndexOf(Environment.NewLine));
            // The first line is the status line. For example, "HTTP/1.1 503 Service Unavailable"
            // splits into four parts and gives status 503 and Busy, and "HTTP/1.1 204 No Content"
            // gives Ok. Fewer than three parts, such as "HTTP/1.1 200" with no reason phrase, or a
            // first word not starting with HTTP/, gives -1 and Problem.
            string[] parts = resultLine.Split(' ');
            if (parts.Length < 3 || parts[0].StartsWith("HTTP/") == false)
            {
                status = -1;
                return MasterIdStatus.Problem;
            }
            // int.Parse throws FormatException if the second word is not a number.
            status = int.Parse(parts[1]);
            if (status >= 200 && status <= 299)
                return MasterIdStatus.Ok;
            if (status == 503)
                return MasterIdStatus.Busy;
            // Any code outside 200 to 299 other than 503 is reported as Problem, with the parsed
            // status still returned.
            return MasterIdStatus.Problem;
        }
        #endregion
        #endregion
    }

    #endregion
}
