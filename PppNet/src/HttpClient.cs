/*
 * Sends an HTTP/1.1 GET or POST through the PPP TCP stack, then passes the connection's raw bytes
 * through Read and Write. The URL constructors check the method and require an http URL with a
 * numeric IPv4 host. They then open a TCB toward the stack's remote address and send the request
 * line with the given headers. The TCP-only constructor just opens a connection to port 80.
 * HttpState gates Read, Write and Close: Read and Write return -1 once Close has set Free, and
 * Read returns -2 after the peer has closed.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using log4net;

namespace PppNet
{
    /// <summary>
    /// Construction leaves a client in Connecting, Read moves it to Closed when the peer has
    /// finished, and Close moves it to Free.
    /// </summary>
    enum HttpState
    {
        Free,
        Connecting,
        Open,
        Closed
    }

    public class HttpClient
    {
        static readonly ILog log = LogManager.GetLogger(typeof(HttpClient));

        internal const int ClientsMax = 4;
        /// <summary>
        /// Shared by all instances. In OpenUrl an id is taken only after validation passes, so a
        /// rejected URL uses none, but a failed TcpOpen still uses one.
        /// </summary>
        static int clientCount;
        Uri url;
        Dictionary<string, string> nameValueDictionary;
        TcpIP tcpIp;
        HttpState state;
        Socket local;
        Socket remote;
        int id;
        Tcb tcb;
        TcpState readState;
        TcpState writeState;
        /// <summary>
        /// Timer base whose Diff feeds the stack's timer poll after a request is sent. Every
        /// constructor creates it first so that SendTcp can rely on it.
        /// </summary>
        TickCount ticks;
        /// <summary>
        /// These are passed to TcpOpen and TcpSend as their timeout arguments.
        /// </summary>
        const int TcpOpenTimeout = 10000;
        const int TcpSendTimeout = 20000;
        public const double DEFAULT_IEVERSION = 11.0;
        /// <summary>
        /// True for IEVersion 9 or above, so with the default of 11.0 it is true.
        /// </summary>
        public bool SVGSupported
        {
            get
            {
                return ieVersion >= 9;
            }
        }

        public double IEVersion
        {
            get
            {
                return ieVersion;
            }
            set
            {
                ieVersion = value;
            }
        }

        double ieVersion = DEFAULT_IEVERSION;

        /// <summary>
        /// Each dictionary entry becomes one request header, written in the dictionary's
        /// enumeration order.
        /// </summary>
        public HttpClient(
            Uri url,
            string method,
            Dictionary<string, string> nameValueDictionary,
            TcpIP tcpIP)
        {
            ticks = new TickCount();
            OpenUrl(url, method, nameValueDictionary, tcpIP);
        }

        public HttpClient(
            Uri url,
            string method,
            string[] name,
            string[] value,
            TcpIP tcpIP)
        {
            ticks = new TickCount();
            // Names and values pair by index. A repeated name makes Dictionary.Add throw
            // ArgumentException.
            if(name.Length != value.Length) {
                log.ErrorFormat(
                   "Name and value not same size ({0} vs {1})",
                   name.Length, value.Length);
                throw new ArgumentException("name and value arrays should have same length");
            }

            Dictionary<string, string> nameValueDictionary =
               new Dictionary<string, string>();

            for(int i = 0; i < name.Length; i++) {
               nameValueDictionary.Add(name[i], value[i]);
            }
            OpenUrl(url, method, nameValueDictionary, tcpIP);
        }

        /// <summary>
        /// No request is sent and url stays null, so ToString uses the header form and the
        /// open-failure log shows an empty URL.
        /// </summary>
        public HttpClient(TcpIP tcpIP)
        {
            ticks = new TickCount();
            OpenTcp(tcpIP);
        }


        /// <summary>
        /// The getter returns a placeholder when there is no TCB. The setter writes through to the
        /// TCB and needs one.
        /// </summary>
        public string Header
        {
            get
            {
                if(tcb == null) {
                    return "TCB missing";
                }
                return tcb.Header;
            }
            set
            {
                tcb.Header = value;
            }
        }

        public override string ToString()
        {
            if(url != null) {
                return string.Format(
                   "HttpClient #{0} to url {1}, state {2}",
                   id, url, state);
            }
            return string.Format(
               "HttpClient #{0}, header {1}, state {2}",
               id, Header, state);
        }

        /// <summary>
        /// Returns the bytes received from the stack, -1 when Free, or -2 once Closed. A zero-byte
        /// receive while the TCB is in CloseWait means the peer has stopped sending. The client
        /// then closes its side, records Closed and reports -2 on this and every later call. Errors
        /// are logged with the TCB and rethrown.
        /// </summary>
        public int Read(
           byte[] buffer, int offset, int length)
        {
            try {
                if(state == HttpState.Free) {
                    return -1;
                }
                if(state == HttpState.Closed) {
                    return -2;
                }
                int rc = tcpIp.TcpReceive(tcb, buffer, offset, length);
                TcpState now = tcb.State;
                if(now != readState) {
                    readState = now;
                }
                if(rc == 0 && tcb.State == TcpState.CloseWait) {
                    state = HttpState.Closed;
                    tcpIp.TcpClose(tcb);
                    return -2;
                }
                return rc;
            } catch(Exception e) {
                log.ErrorFormat(
                   "Error on reading from tcb:{0}, {1}", tcb, e);
                throw;
            }

        }

        /// <summary>
        /// Only Free is rejected here, with -1. Otherwise the stack's send result is returned as
        /// is, using the send timeout.
        /// </summary>
        public int Write(
           byte[] buffer, int offset, int length)
        {
            if(state == HttpState.Free) {
                return -1;
            }
            TcpState now = tcb.State;
            if(now != writeState) {
                writeState = now;
            }
            return tcpIp.TcpSend(tcb, buffer, offset, length, 0, TcpSendTimeout);
        }

        unsafe void OpenUrl(Uri url,
           string method,
           Dictionary<string, string> nameValueDictionary,
           TcpIP tcpIp)
        {
            NUint32 ip = new NUint32();
            if(method != "GET" && method != "POST") {
                log.ErrorFormat("Unknown method {0}", method);
                throw new System.ArgumentException("Unknown method", "method");
            }
            if(url.Scheme != "http") {
                log.ErrorFormat("Url {0} not supported", url);
                throw new System.ArgumentException(
                   "Url scheme not supported", "url");
            }
            // Only a dotted IPv4 literal passes, so host names are rejected before any connection
            // work starts.
            if(url.HostNameType != UriHostNameType.IPv4) {
                log.ErrorFormat("Host name on url {0} not supported", url);
                throw new System.ArgumentException(
                   "Url host name not supported", "url");
            }
            string[] numbers = url.Host.Split('.');
            for(int i = 0; i < numbers.Length; i++) {
                byte n;
                if(!Byte.TryParse(numbers[i], out n)) {
                    log.ErrorFormat("Wrong number {0} on host address {1}", numbers[i], numbers);
                    throw new System.ArgumentException("Illegal address", "url");
                }
                ip.u8[i] = n;
            }
            id = clientCount++;
            this.url = url;
            this.nameValueDictionary = nameValueDictionary;
            this.tcpIp = tcpIp;
            // The connection goes to the stack's configured remote address, not to the URL host.
            // Local port 0 is what is handed to TcpOpen.
            IPv4Adr tmp = new IPv4Adr();
            tmp.IPAddress = tcpIp.Local;
            local.ip = tmp.ip;
            local.port = 0;
            tmp.IPAddress = tcpIp.Remote;
            remote.ip = tmp.ip;
            // The port is stored in network order. On a little-endian host, 80 (0x0050) becomes
            // 0x5000 and 8080 (0x1F90) becomes 0x901F. Ports above 32767 pass through a negative
            // short, but the ushort cast restores the same bits.
            remote.port = (ushort)System.Net.IPAddress.HostToNetworkOrder((short)url.Port);
            tcb = tcpIp.TcpOpen(local, remote, true, TcpOpenTimeout);
            if(tcb == null) {
                log.ErrorFormat("Cannot open tcp for {0}", url);
                throw new System.InvalidOperationException("Cannot open tcp");
            }
            state = HttpState.Connecting;

            StringWriter sw = new StringWriter();
            // The request line uses only the path and query, for example "GET /status?x=1
            // HTTP/1.1". The headers come solely from the dictionary as "Name: Value" lines, and
            // the empty line ends the header block.
            sw.Write("{0} {1} HTTP/1.1\r\n", method, url.PathAndQuery);
            foreach(var kv in nameValueDictionary) {
                sw.Write("{0}: {1}\r\n", kv.Key, kv.Value);

            }

            sw.Write("\r\n");

            // A send failure closes the connection and throws, as a failed open does.
            if(SendTcp(sw.ToString()) < 0) {
                log.ErrorFormat("Error sending message {0}", sw.ToString());
                tcpIp.TcpClose(tcb);
                throw new System.InvalidOperationException("Cannot send request");
            }
        }

        void OpenTcp(TcpIP tcpIp)
        {
            id = clientCount++;
            this.tcpIp = tcpIp;

            IPv4Adr tmp = new IPv4Adr();
            tmp.IPAddress = tcpIp.Local;
            local.ip = tmp.ip;
            local.port = 0;
            tmp.IPAddress = tcpIp.Remote;
            remote.ip = tmp.ip;
            // Port 80 is stored in network order, as in OpenUrl.
            remote.port = (ushort)System.Net.IPAddress.HostToNetworkOrder((short) 80);
            tcb = tcpIp.TcpOpen(local, remote, true, TcpOpenTimeout);
            if (tcb == null)
            {
                log.ErrorFormat("Cannot open tcp for {0}", url);
                // This path throws WebException rather than InvalidOperationException, and url is
                // null in the log message.
                throw new System.Net.WebException("Cannot open tcp");
            }
            state = HttpState.Connecting;
        }


        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?'. Timers are polled only after a
        /// successful send, with the time elapsed since the previous Diff call or since
        /// construction.
        /// </summary>
        int SendTcp(string msg)
        {
            byte[] message = Encoding.ASCII.GetBytes(msg);
            int rc = tcpIp.TcpSend(
                tcb, message, 0, message.Length, 0, TcpSendTimeout);

            if(rc >= 0) {
                tcpIp.TcpTimerPoll(ticks.Diff);
            }
            return rc;
        }

        /// <summary>
        /// TcpClose is skipped when Read has already closed the TCB. The state always ends as Free,
        /// so later Read and Write calls return -1.
        /// </summary>
        public void Close()
        {
            if(state != HttpState.Closed)
            {
                tcpIp.TcpClose(tcb);
            }
            state = HttpState.Free;
        }
    }
}
