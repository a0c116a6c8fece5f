/*
 * Runs a small TCP stack over a PPP serial link through one shared instance. OpenPpp connects the
 * link and builds a four-slot table of connection control blocks. The IP layer calls LayerUp and
 * LayerDown to set the enabled flag and signal wait handles. Callers open connections with
 * TcpOpen, write into a circular send buffer with TcpSend, and read a circular receive buffer with
 * TcpReceive. Incoming segments go through TcpSegmentArrives, which checks the checksum and drives
 * each connection's state machine, while Send builds big-endian headers and passes them to PPP.
 * The open, close, send, receive and timer paths all hold the PPP IP semaphore, and TcpTimerPoll
 * advances the clock used for retransmit and close timeouts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

using log4net;

namespace PppNet
{
    /// <summary>
    /// Dispose releases the send queue and both wait handles, then closes the PPP link together
    /// with every open TCB.
    /// </summary>
    public class TcpIP: IDisposable
    {
        #region Private Attributes

        
        private static readonly ILog log = LogManager.GetLogger
          (typeof(TcpIP));
        
        private static readonly TcpIP instance = new TcpIP();
        /// <summary>
        /// Caps the number of simultaneous connections: NewTcb returns null once all four slots are
        /// taken.
        /// </summary>
        private const int maxTcbCount = 4;

        private IPAddress local;
        private IPAddress remote;
        /// <summary>
        /// Millisecond clock that only TcpTimerPoll advances and OpenPpp resets. Deadlines are
        /// compared as (timeMs - deadline) &gt;= 0, so the comparison still holds when the int
        /// wraps around.
        /// </summary>
        private int timeMs;                        // Time index ms

        /// <summary>
        /// Set by LayerUp and cleared by LayerDown; TcpOpen, Ping and the PingResponseCount getter
        /// act only while it is true.
        /// </summary>
        private bool enabled;    
        
        /// <summary>
        /// A TCB's slot index is its handle. The array also serves as the lock object, and ClosePpp
        /// sets it to null until OpenPpp allocates a new one.
        /// </summary>
        private Tcb[] tcbTable;                     // Tcb table
        private PppMC ppp;						// PPP connection
        /// <summary>
        /// event to signal that the TCP/IP connection is up
        /// </summary>
        internal EventWaitHandle tcpIPUp;
        /// <summary>
        /// event to signal that the TCP/IP connection is down
        /// </summary>
        internal EventWaitHandle tcpIPDown;

        /// <summary>
        /// Weighted tally: a checksum failure adds 1, a wrong destination adds 100 and an unknown
        /// port adds 1000. For example, two bad checksums and one unknown port give 1002.
        /// </summary>
        private static int errorCount;
        /// <summary>
        /// Counts segments that passed the checksum, destination and port checks.
        /// </summary>
        private static int segmentCount;
        /// <summary>
        /// Counts SYN retransmissions made by TcpTimerPoll, summed over all connections.
        /// </summary>
        private static int tcpSynSentRetryCnt = 0;

        /// <summary>
        /// Round-robin start slot for TcpPollSend. It keeps its value between calls, so each
        /// connection gets a turn at being tried first.
        /// </summary>
        private static int pollIx;

        /// <summary>
        /// Option flags to TcpSend
        /// </summary>
        internal const int TcpOptLazySend = 0x00000001;
        /// <summary>
        /// SendNxt enqueues a TCB here and then reads Result once the TCB's WaitResult handle is
        /// signalled; OpenPpp creates a new queue after Dispose has released the old one.
        /// </summary>
        private SendNextQueue sendNextQueue;
        private DateTime started;

        #endregion Private Attributes

        #region Public event define

        /// <summary>
        /// TCP Packet Received
        /// </summary>
        public event EventHandler TcpPacketReceived = delegate { };  

        #endregion // Public event define

        #region Private A  Singleton pattern in .NET
        /// <summary>
        /// The empty static constructor is the usual .NET singleton idiom: it makes the static
        /// instance get built on first use of the type rather than at an earlier point the runtime
        /// chooses.
        /// </summary>
        static TcpIP() { }
        private TcpIP()
        {
            // Auto-reset, so each Set in LayerUp releases one waiter. tcpIPDown is not created
            // here; ClosePpp creates it.
            tcpIPUp = new AutoResetEvent(false);
            // OpenPpp allocates this table again, because ClosePpp leaves it null.
            tcbTable = new Tcb[maxTcbCount];
            
            sendNextQueue = new SendNextQueue();
            started = DateTime.Now;
        }
        #endregion // A .NET singleton pattern

        #region public Properties

        /// <summary>
        /// The TCP/IP instance
        /// </summary>
        public static TcpIP Instance
        {
            get { return TcpIP.instance; }
        }

        /// <summary>
        /// Gets the Error Count
        /// </summary>
        public static int ErrorCount
        {
            get { return errorCount; }
        }


        /// <summary>
        /// Gets the Segment Count
        /// </summary>
        public static int SegmentCount
        {
            get { return segmentCount; }
        }


        /// <summary>
        /// Pppconnection
        /// </summary>
        public PppMC Ppp
        {
            get {  return ppp; }
            set { ppp = value; }
        }
        #endregion // public Properties

        #region IDisposable Members

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each resource is set to null after it is released, so a repeated call skips it. The
        /// ClosePpp(true, true) call recurses into Dispose(true) only while ppp is non-null, and
        /// ClosePpp clears ppp first, so the recursion ends after one extra pass.
        /// </summary>
        private void Dispose(bool all)
        {
            if (sendNextQueue != null)
            {
                sendNextQueue.Dispose();
                log.DebugFormat("IcpIp.Dispose(): sendNextQueue disposed {0}", ppp);
                sendNextQueue = null;
            }
            if (tcpIPUp != null)
            {
                tcpIPUp.Close();
                log.DebugFormat("IcpIp.Dispose(): TcpIpUp closed {0}", ppp);
                tcpIPUp.Dispose();
                tcpIPUp = null;
            }
            if (tcpIPDown != null)
            {
                tcpIPDown.Close();
                tcpIPDown = null;
            }
            if (all)
            {
                log.DebugFormat("IcpIp.Dispose(): ClosePpp {0}", ppp);
                ClosePpp(true, true);
            }
        }
        #endregion // IDisposable Members

        #region public met/prop


        /// <summary>
        /// Local IP Address
        /// </summary>
        public IPAddress Local
        {
            get { return local; }
            set { local = value; }
        }

        /// <summary>
        /// Remote IP Address
        /// </summary>
        public IPAddress Remote
        {
            get { return remote; }
            set { remote = value; }
        }

        /// <summary>
        /// Tcp/Ip Enabled
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
        }

        /// <summary>
        /// Signal that the TCP/IP connection is up
        /// </summary>
        public EventWaitHandle TcpIpUp
        {
            get { return tcpIPUp; }
        }

        /// <summary>
        /// Signal that the TCP/IP connection is down
        /// </summary>
        public EventWaitHandle TcpIpDown
        {
            get { return tcpIPDown; }
        }
        
        /// <summary>
        /// Ping
        /// </summary>
        public void Ping()
        {
            // Does nothing when the link is down or no PPP connection exists.
            if (enabled && ppp != null) ppp.IcmpV4SendPing();
        }

        

        /// <summary>
        /// Close the PPP
        /// </summary>
        /// <param name="closeTcp">Close the TCP also</param>
        /// <param name="wasOpen">Was open flag to ppp</param>
        public void ClosePpp(bool closeTcp, bool wasOpen)
        {
            // With no PPP connection the whole method is a no-op.
            if (ppp != null)
            {
                // Closing TCP requires wasOpen; the combination closeTcp with !wasOpen throws
                // before anything is torn down.
                if (closeTcp && !wasOpen) throw new ArgumentException
                  ("ClosePpp called with closeTcp, even if port not open " + ppp.ToString());
                if (wasOpen & closeTcp) log.DebugFormat
                  ("ClosePpp closing TCP-IP {0}", ppp);

                if (closeTcp)
                {
                    // Frees every TCB that is not already Closed, then drops the whole table. From
                    // then on FindTcb, NewTcb and LayerUp, which lock on the table, need OpenPpp
                    // to allocate a new one first.
                    lock (tcbTable)
                    {
                        if (tcbTable != null)
                        {
                            for (int i = 0; i < maxTcbCount; i++)
                            {
                                if ((tcbTable[i] != null) &&
                                  (tcbTable[i].State != TcpState.Closed))
                                    TcbFree(tcbTable[i]);
                            }
                            tcbTable = null;
                        }
                    }
                    if (tcpIPDown != null)
                    {
                        tcpIPDown.Close();
                        tcpIPDown = null;
                    }
                }

                try
                {
                    // new TcpIpDown event is created to signal that tcpIpDown is complete.
                    tcpIPDown = new AutoResetEvent(false);
                    log.DebugFormat("TcpIpDown created {0}", ppp );
                    // do modem hangup separate to avoid close on free modem thread.
                    ppp.ModemHangup(false, TimeParameter.UniqueInstance.PppDialTimeoutMs);

                    tcpIPDown.Close();
                    tcpIPDown = null;
                    log.DebugFormat("tcpIpDown closed for {0}", ppp);

                    // A TimeoutException from the hangup or from this close is logged and
                    // swallowed, so the PPP object is still disposed and cleared below.
                    ppp.Close(TimeParameter.UniqueInstance.TcpIpClosePppTimeoutMs);
                }
                catch (TimeoutException ex)
                {
                    log.ErrorFormat("ClosePpp timeout error : {0}", ex.Message);
                }

                // Passes wasOpen through to the PPP layer, then drops the reference so OpenPpp can
                // connect again.
                ppp.Dispose(wasOpen);
                ppp = null;

                // Releases the queue and handles. The ClosePpp call inside Dispose returns at once
                // because ppp is now null.
                if (closeTcp) Dispose(closeTcp);
            }
        }

        /// <summary>
        /// Open the PPP port
        /// </summary>
        /// <param name="portName">name of port to use</param>
        /// <param name="baud">Baudrate for port</param>
        public void OpenPpp(string portName, int baud)
        {
            log.DebugFormat("TcpIp.OpenPpp portname={0} baud={1}",portName, baud);
            // Only one PPP connection at a time; a second OpenPpp throws until ClosePpp has run
            // and LayerDown has cleared enabled.
            if (enabled || ppp != null)
            {
                throw new InvalidOperationException
                  ("Cannot initialize ppp, connection already made");
            }
            timeMs = 0;
            // When ConnectMasterID returns null, the table and queue are left as they were and ppp
            // stays null.
            Ppp = PppMC.ConnectMasterID(portName, baud, false, false);
            if (ppp != null) 
            {
                // A fresh table and queue are needed because ClosePpp and Dispose set both to
                // null.
                tcbTable = new Tcb[maxTcbCount];
                sendNextQueue = new SendNextQueue();
                log.DebugFormat("IcpIp.OpenPpp(): sendNextQueue constructed {0}", ppp);

            } 
        }

        /// <summary>
        /// Get or set the ping response count
        /// </summary>
        public int PingResponseCount
        {
            get 
            {
                // Reads as 0 whenever the link is down, even if PPP holds a count.
                if (enabled && ppp != null) return ppp.PingResponseCount;
                else return 0;
            }
            set
            {
                // Unlike the getter, the setter does not check enabled.
                if (ppp != null) ppp.PingResponseCount = value; 
            }
        } 
        #endregion // public met/prop

        #region internal
        /// <summary>
        /// Find Tcb using port number
        /// </summary>
        /// <param name="port">local port</param>
        /// <returns></returns>
        internal Tcb FindTcb(UInt16 port)
        {
            Tcb tcb = null;
            // Port 0 never matches and returns null; NewTcb uses port 0 to mean "pick a free
            // port".
            if (port != 0)
            {
                lock (tcbTable)
                {
                    // Linear scan of the slots; the first TCB with this local port wins.
                    for (int handle = 0; handle < maxTcbCount; handle++)
                    {
                        if ((tcbTable[handle] != null) &&
                          (tcbTable[handle].localSoc.port == port))
                        {
                            tcb = tcbTable[handle];
                            break;
                        }
                    }
                }
            }
            return tcb;
        }

        /// <summary>
        /// Used to create new TCB
        /// </summary>
        /// <param name="port">Port</param>
        /// <param name="ip">Internet address</param>
        /// <returns>Handle to TCB</returns>
        private Tcb NewTcb(UInt16 port, UInt32 ip)
        {
            // With port 0, a free port is found by writing the port's bytes in memory order: pb[0]
            // is fixed at 4 and pb[1] steps upward. On a little-endian machine the candidates are
            // 4, 260, 516, 772 and 1028.
            if (port == 0)
            {
                unsafe
                {
                    // If port == 0 We have to find a free port
                    byte* pb = (byte*)&port;
                    pb[0] = 4;		// Lock local ip-port low to high

                    pb[1] = 0;
                    int cnt = 4;
                    // At most five candidates are tried: the starting value and up to four
                    // increments of the second byte.
                    while ((cnt != 0) && (FindTcb(port) != null))
                    {
                        cnt--;
                        pb[1]++;
                    }
                }
            }
            // The port must not exist before
            else if (FindTcb(port) != null) return null;

            Tcb tcb = null;
            // Takes the first empty slot, and that index becomes the TCB handle. For example, with
            // slots 0 and 1 in use the new TCB gets handle 2.
            lock (tcbTable)
            {
                int cnt = 0;
                // find empty in table
                while (cnt < maxTcbCount)
                {
                    if (tcbTable[cnt] == null) break;
                    cnt++;
                }
                if (cnt < maxTcbCount)
                {
                    tcb = new Tcb(port, ip, cnt);
                    tcbTable[cnt] = tcb;
                }
            }
            // Null comes back either when the requested port is taken or when the table is full;
            // only the full-table case is logged.
            if (tcb == null) log.Error("No free Tcb place");
            return tcb;

        }

        /// <summary>
        /// Called to free TCB
        /// </summary>
        /// <param name="tcb">Tcb to free</param>
        private void TcbFree(Tcb tcb)
        {
            // Clears the slot by handle, marks the TCB Closed, sets its handle to -1 and disposes
            // it. A freed TCB must not be passed here again, because -1 is not a valid slot.
            lock (tcbTable)
            {
                tcbTable[tcb.handle] = null;
            }
            tcb.State = TcpState.Closed;
            tcb.handle = -1;

            tcb.Dispose();
        }

        #endregion // internal


        #region Diagnostics

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public String ListTcbs()
        {
            // Diagnostic dump: the PPP object, the enabled state, and one line per occupied slot
            // with its index and state.
            StringWriter sw = new StringWriter();
            if (ppp != null) sw.WriteLine("Ppp {0}", ppp);
            sw.WriteLine("TCB table, tcp {0}", (enabled) ? "enabled" : "not enabled");
            if (tcbTable != null)
            {
                for (int i = 0; i < maxTcbCount; i++)
                {
                    if (tcbTable[i] != null)
                        sw.WriteLine("{0}:{1} State={2}", i, 
                          tcbTable[i], tcbTable[i].State);
                }
            }
            return sw.ToString();
        }

        #endregion // Diagnostics

        #region Send
        /// <summary>
        /// Used to bind local and remote address
        /// </summary>
        /// <param name="local">local IP address</param>
        /// <param name="remote">remote IP address</param>
        internal void LayerUp(IPAddress local, IPAddress remote)
        {
            this.local = local;
            this.remote = remote;
            enabled = true;
            // Releases one thread waiting on TcpIpUp.
            tcpIPUp.Set();

            lock (tcbTable)
            {
                // Empties every slot, so connections from an earlier link are forgotten. Their Tcb
                // objects are not freed or disposed here.
                Array.Clear(tcbTable, 0, maxTcbCount);
            }
        }

        /// <summary>
        /// Go down. Called when the IP layer goes down
        /// </summary>
        internal void LayerDown()
        {
            // Leaves the TCBs untouched; they remain until closed or timed out.
            enabled = false;
            if (tcpIPDown != null) tcpIPDown.Set();
        }

        /// <summary>
        /// Sends a segment for the tcb
        /// </summary>
        /// <param name="tcb">Tcb</param>
        /// <param name="buffer">User data</param>
        /// <param name="length">Length of user data</param>
        /// <returns>Bytes sent</returns>
        internal int Send(Tcb tcb, byte[] buffer, int length)
        {
            // Builds one segment from tcb.flags and the TCB's sequence state. It returns the
            // payload length actually sent, which the window may have cut short.
            TcpHdr tcphdr = new TcpHdr();
            TcpPseudoHdr pseudohdr = new TcpPseudoHdr();
            // Usable window is the peer window minus bytes in flight, clamped to the range
            // 0..MaxLen. For example, sndWnd 1000 with sndNxt - sndUna = 300 leaves 700, so a
            // 900-byte request is trimmed to 700. A closed window still sends a header-only
            // segment.
            int wndLen = (tcb.sndWnd - (tcb.sndNxt - tcb.sndUna));
            if (wndLen < 0) wndLen = 0;
            if (wndLen > TcpBuf.MaxLen) wndLen = TcpBuf.MaxLen;
            if (length > wndLen) length = wndLen;

            // Create headers and insert all relevant information into these
            int segmentLength = Marshal.SizeOf(tcphdr) + length;
            // The pseudo header exists only to feed the checksum; it is never transmitted.
            pseudohdr.src.u32 = tcb.localSoc.ip;
            pseudohdr.dst.u32 = tcb.remoteSoc.ip;
            pseudohdr.zero = 0;
            pseudohdr.protocol = (byte)IPProtocolId.Tcp;
            unsafe
            {
                // set pseudo tcp length, big endian
                pseudohdr.tcpLength.u8[0] = (byte)(segmentLength >> 8);
                pseudohdr.tcpLength.u8[1] = (byte)segmentLength;
            }

            tcphdr.srcPort.u16 = tcb.localSoc.port;
            tcphdr.dstPort.u16 = tcb.remoteSoc.port;
            unsafe
            {
                // Sequence and acknowledgement numbers are written big-endian byte by byte. The
                // cast to uint keeps the bit pattern, so wrapped negative values go out correctly.
                uint sqwN = (uint)tcb.sndNxt;
                tcphdr.seqNumber.u8[0] = (byte)(sqwN >> 24);
                tcphdr.seqNumber.u8[1] = (byte)(sqwN >> 16);
                tcphdr.seqNumber.u8[2] = (byte)(sqwN >> 8);
                tcphdr.seqNumber.u8[3] = (byte)sqwN;

                uint ackN = (uint)tcb.rcvNxt;
                tcphdr.ackNumber.u8[0] = (byte)(ackN >> 24);
                tcphdr.ackNumber.u8[1] = (byte)(ackN >> 16);
                tcphdr.ackNumber.u8[2] = (byte)(ackN >> 8);
                tcphdr.ackNumber.u8[3] = (byte)ackN;

                // The data offset field is the header length in 32-bit words placed in the high
                // nibble, which equals byte size times 4. For example, a 24-byte header gives 96 =
                // 0x60, i.e. 6 words.
                tcphdr.offset = (byte)((Marshal.SizeOf(tcphdr) * 4) & 0xF0);
                int flags = (int)tcb.flags;
                // Only the low six flag bits fit the TCP flags field.
                tcphdr.flags = (byte)(flags & 0x3F);
                tcphdr.window.u8[0] = (byte)(tcb.rcvWnd >> 8);
                tcphdr.window.u8[1] = (byte)tcb.rcvWnd;
            }
            // The checksum field must be zero while the header itself is being summed.
            tcphdr.chksum.u16 = 0;
            tcphdr.urgentPtr.u16 = 0;
            tcphdr.options.u32 = 0x00000000;

            // Calculate Checksum
            uint sum = 0;
            // First generate for pseudo header
            byte[] pseudobuf = Utils.ByteArrayFromStructure(pseudohdr);
            // Ones'-complement sum of big-endian 16-bit words over the pseudo header, the TCP
            // header and the payload. Header arrays are read in pairs, so their sizes must be
            // even.
            for (int i = 0; i < pseudobuf.Length; i += 2)
                sum += (uint)(pseudobuf[i] << 8) + pseudobuf[i + 1];

            // Second for TCP header
            byte[] tcphdrbuf = Utils.ByteArrayFromStructure(tcphdr);
            for (int i = 0; i < tcphdrbuf.Length; i += 2)
                sum += (uint)(tcphdrbuf[i] << 8) + tcphdrbuf[i + 1];

            // Then for TCP user data
            for (int i = 0; i < (length & ~1); i += 2)
                sum += (uint)((buffer[i] << 8) + buffer[i + 1]);
            // An odd final byte counts as a high byte padded with zero. For example, with length 5
            // the words are (b0,b1), (b2,b3), then b4 << 8.
            if ((length & 1) != 0) sum += (uint)buffer[length - 1] << 8;

            while ((sum >> 16) != 0) sum = (sum >> 16) + (sum & 0xFFFF);
            // The carries have been folded back into 16 bits above; the complement gives the
            // checksum. For example, 0x12345 folds to 0x2346, and its complement is 0xDCB9.
            sum = (ushort)~sum;
            // A computed 0x0000 is only logged and is sent as is.
            if (sum == 0)
            {
                log.Debug("TCP tx calculated checksum = 0x0000");
            }
            unsafe
            {
                tcphdr.chksum.u8[0] = (byte)(sum >> 8);
                tcphdr.chksum.u8[1] = (byte)sum;
            }
            
            // Payload follows the header; only the first length bytes of buffer are added.
            MPData data = new MPData();
            data.Add(tcphdr);
            data.Add(buffer, length);
            IPv4Adr local = new IPv4Adr();
            local.ip = pseudohdr.src.u32;

            IPv4Adr remote = new IPv4Adr();
            remote.ip = pseudohdr.dst.u32;

            if (ppp != null) // ppp can be null in send buffer thread, when connection is closing. Intermittent failure
                ppp.IPv4Send((IPProtocolId)pseudohdr.protocol,
                  local.IPAddress, remote.IPAddress, data);

            // Blocks the calling thread for 50 ms after each segment, including callers that hold
            // the IP semaphore.
            Thread.Sleep(50);
            // Flags are cleared so the next Send does not repeat a SYN, FIN or RST.
            tcb.flags = 0;
            return length;
        }

        /// <summary>
        /// Routes the work through the send queue and blocks on the TCB's WaitResult until it is
        /// signalled, then returns the queue's Result.
        /// </summary>
        internal bool SendNxt(Tcb tcb)
        {
            sendNextQueue.EnqueueForSend(tcb);
            tcb.WaitResult.WaitOne();
            return sendNextQueue.Result;
        }
        /// <summary>
        /// Sends at most one data segment per call. With no unsent data, it sends a FIN if the
        /// application asked to close, or else a bare ACK if one is pending. It returns true when
        /// data or an ACK went out.
        /// </summary>
        internal bool _SendNxt(Tcb tcb)
        {
            // New DATA for sending
            int segLen = tcb.sndBuf.seq + tcb.sndBuf.wi - tcb.sndNxt;
            // Send as much we can (window and timeholdoff)
            if ((segLen > 0) && (segLen < TcpBuf.BufSize)) 
            {
                // Ri is Read index to data to send
                int ri;		

                // segLen is the number of bytes written but not yet sent: (sndBuf.seq + wi) -
                // sndNxt. The read index lies that far behind wi. If the unsent bytes wrap past
                // the end of the buffer, only the tail piece up to the end is sent now; for
                // example, wi 50 and segLen 100 give ri = BufSize - 50 and segLen 50.
                if (tcb.sndBuf.wi >= segLen) 
                    ri = tcb.sndBuf.wi - segLen;
                else 
                {
                    ri = tcb.sndBuf.wi + TcpBuf.BufSize - segLen;
                    segLen = TcpBuf.BufSize - ri;
                }

                // With no pending flags and no usable window, nothing is sent. If flags are
                // pending, Send still goes ahead and the window trims the payload to zero.
                if ((tcb.flags == TcpFlags.None) && 
                  ((tcb.sndWnd - (tcb.sndNxt - tcb.sndUna)) <= 0 )) return false;

                tcb.flags |= (TcpFlags.TcpAck | TcpFlags.TcpPsh);

                // The slice is copied out because Send reads its payload from index 0.
                byte[] data = new byte[segLen];
                
                unsafe
                {
                    fixed (byte* pb = tcb.sndBuf.buffer)
                    {
                        for (int cnt = 0; cnt < segLen; cnt++)
                            data[cnt] = pb[ri+cnt];
                    }
                }
                
                // Only the bytes Send actually transmitted advance sndNxt and the send read index.
                // The 500 ms retransmit deadline restarts each time.
                segLen = Send(tcb, data, segLen);
                if (segLen > 0)
                {
                    tcb.sndNxt += segLen;
                    ri += segLen;
                    if (ri >= TcpBuf.BufSize) ri -= TcpBuf.BufSize;
                    tcb.sndBuf.ri = ri;
                    tcb.timeout = timeMs + 500;
                }
                // Reports true even if the window let no payload through.
                return true;
            }

            // Close if needed
            if (tcb.applClose) 
            {
                // FIN goes out with ACK. Established moves to FinWait1 and CloseWait moves to
                // LastAck; any other state sends a plain ACK with no state change. The method then
                // returns false.
                tcb.flags = TcpFlags.TcpAck;

                switch (tcb.State) 
                {
                    case TcpState.Established : 
                    {
                        tcb.State = TcpState.FinWait1;
                        tcb.flags |= TcpFlags.TcpFin;
                        break;
                    }
                    case TcpState.CloseWait :
                    {
                        tcb.State = TcpState.LastAck;
                        tcb.flags |= TcpFlags.TcpFin;
                        break;
                    }
                }
                Send(tcb, new byte[] {}, 0);

            }
            else if((tcb.flags & TcpFlags.TcpAck) == TcpFlags.TcpAck) // Need for empty ack
            {
                // Covers the ACK that TcpSegmentArrives flags after receiving a segment that needs
                // no data in reply.
                Send(tcb, new byte[] {}, 0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// sndUna only moves forward. The subtraction test handles wraparound: with sndUna 100, ack
        /// 150 is taken, while a stale ack 80 is ignored.
        /// </summary>
        private void Ack(Tcb tcb, int segAck)
        {
            if ((tcb.sndUna - segAck) < 0) tcb.sndUna = segAck;
            tcb.timeout = timeMs + 500;
        }

        /// <summary>
        /// Empties the receive buffer and opens an 11200-byte window. The buffer's base sequence
        /// ends up as rcvNxt, so callers set rcvNxt before calling.
        /// </summary>
        private static void RcvBufInit(Tcb tcb, int seq)
        {
            tcb.rcvBuf.seq = seq;
            tcb.rcvBuf.wi = 0;
            tcb.rcvBuf.ri = 0;

            tcb.rcvBuf.seq = tcb.rcvNxt;
            tcb.rcvWnd = 11200;
        }

        /// <summary>
        /// Copies the segment data into the receive buffer
        /// </summary>
        /// <param name="tcb"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="seq"></param>
        private static void RcvBuf(Tcb tcb, byte[] data, int offset, int length, int seq)
        {
            // The writer stops one slot before the reader, which keeps a full buffer from looking
            // empty. When the reader is at 0, the stop point is 11200.
            int ri = (tcb.rcvBuf.ri != 0) ? tcb.rcvBuf.ri - 1 : 11200;
            // Wi is write index
            int wi = tcb.rcvBuf.wi;		
            // Header length from the data offset field, in bytes
            int hdrLen = (data[offset + 12] & 0xF0) >> 2;
            // Payload length is the segment length minus the header. For example, an offset byte
            // of 0x50 gives (0x50 & 0xF0) >> 2 = 20. Header-only segments skip the copy but still
            // update the window below.
            if ((length -= hdrLen) > 0)
            {
                // index counts how many bytes of this segment are already stored. For example,
                // buffer seq 5000 and wi 200 expect 5200; a 100-byte segment at 5150 gives index
                // 50, so 50 bytes are skipped and 50 copied. A segment that starts ahead of 5200
                // (index < 0), or that is entirely old (index >= length), stores nothing.
                int index = tcb.rcvBuf.seq + wi - seq;
                int tmp = index;
                if ((tmp < length) && ((index >= 0)))
                {
                    length -= tmp;
                    offset += hdrLen + tmp;
                    // Copying stops at the reader's stop point. When wi wraps to 0, the buffer's
                    // base seq grows by BufSize, so seq + wi still names the next expected byte.
                    for (int i = 0; (i < length) && (wi != ri); i++)
                    {
                        tcb.rcvBuf.buffer[wi] = data[offset++];
                        wi++;
                        if (wi >= TcpBuf.BufSize)
                        {
                            wi = 0;
                            tcb.rcvBuf.seq += TcpBuf.BufSize;
                        }
                    }

                    tcb.rcvBuf.wi = wi;
                    tcb.rcvNxt = tcb.rcvBuf.seq + wi;
                }
            }
            // The advertised window is the free space between the writer and the reader.
            tcb.rcvWnd = (ri > wi) ? (ri - wi) : (TcpBuf.BufSize + ri - wi);
        }

        /// <summary>
        /// Initial sequence number: 32 random bytes' worth of value (four bytes) plus the current
        /// clock, added with wraparound.
        /// </summary>
        internal uint TcpGetIss()
        {
           byte[] rnd = new byte[4];
           using (System.Security.Cryptography.RNGCryptoServiceProvider rng =
             new System.Security.Cryptography.RNGCryptoServiceProvider())
           {
               rng.GetBytes(rnd);
           }
           return (uint)timeMs + BitConverter.ToUInt32(rnd, 0);
        }

        /// <summary>
        /// Upcall from IP
        /// </summary>
        /// <param name="iphdr">IP header</param>
        /// <param name="data">Data portion</param>
        /// <param name="offset">Start offset</param>
        /// <param name="length">Data length</param>
        internal unsafe void TcpSegmentArrives(IPv4Hdr iphdr, byte[] data, 
            int offset, int length)
        {
            // Incoming segment
            TcpHdr tcphdr = (TcpHdr)Utils.StructFromByteArray
                (typeof(TcpHdr), data, offset);
            TcpFlags segFlags = (TcpFlags)tcphdr.flags;

            // Get checksum into local var

            uint headerChecksum;
            unsafe
            {
                // The received checksum is read big-endian before the buffer copy is changed.
                byte* pb = (byte*)&tcphdr.chksum;
                headerChecksum = (((uint)pb[0] << 8) + pb[1]);
            }

            // clear checksum in buffer
            data[offset + TcpHdr.chksumPlace] = 0;
            // Both checksum bytes are zeroed in the caller's array, so the sum below covers the
            // header with a zero checksum field.
            data[offset + TcpHdr.chksumPlace + 1] = 0;

            uint calcChecksum = 0;
            unsafe
            {
                byte* s = iphdr.src.u8;
                calcChecksum += (((uint)s[0] << 8) + s[1] 
                  + ((uint)s[2] << 8) + s[3]);

                byte* d = iphdr.dst.u8;
                calcChecksum += (((uint)d[0] << 8) + d[1] 
                  + ((uint)d[2] << 8) + d[3]);

                calcChecksum += iphdr.proto + (uint)length;
            }

            // Same fold-and-complement method as in Send, run over the whole received segment.
            for (int i = 0; i < (length & ~1); i += 2)
                calcChecksum += (uint)((data[i + offset] << 8) 
                  + data[i + offset + 1]);
            if ((length & 1) != 0) calcChecksum += 
                (uint)data[(offset + length) - 1] << 8;
            while ((calcChecksum >> 16) != 0)
                calcChecksum = (calcChecksum >> 16) + (calcChecksum & 0xFFFF);
            calcChecksum = (ushort)~calcChecksum;

            
            int seq = (int)Utils.GetNUInt32(tcphdr.seqNumber.u8);
            int ack = (int)Utils.GetNUInt32(tcphdr.ackNumber.u8);

            if (calcChecksum == 0)
                log.DebugFormat("TCP checksums: calculated = 0x{0:X} received=0x{1}",
                  calcChecksum, headerChecksum);
            // A mismatch drops the segment, except when the computed value is 0 and the received
            // value is 0xFFFF; in ones'-complement arithmetic both mean zero.
            if ((calcChecksum != headerChecksum) && 
              !((calcChecksum == 0) && (headerChecksum == 0xffff)))
            {
                errorCount++;
                log.ErrorFormat("Calculated checksum {0:X} differs " +
                "from header checksum {1:X}, seg={2} ack={3}. Error # {4}", 
                  calcChecksum, headerChecksum, seq, ack, errorCount);
                return;
            }

            // Compared with the PPP layer's local address, not with the local field of this class.
            if (!iphdr.dst.IPAddress.Equals(ppp.Local))
            {
                errorCount += 100;
                log.ErrorFormat("Not local destination. Destination {0}, local {1}, seq={2} ack={3}. Error # {4}", 
                  iphdr.dst.IPAddress, ppp.Local, seq, ack, errorCount);
                return;
            }
            // The TCB is matched by destination port alone; the sender's address and port are not
            // checked.
            Tcb tcb = FindTcb(tcphdr.dstPort.u16);
            if (tcb == null)
            {
                errorCount += 1000;
                log.ErrorFormat("No tcb has port {0}, seq={1} ack={2}. Error # {3}", 
                  tcphdr.dstPort.u16, seq, ack, errorCount);
                return;
            }

            // Subscribers run synchronously on this thread before the state machine acts on the
            // segment.
            segmentCount ++;
            // Fire Received Tcp Segment
            TcpPacketReceived(this, EventArgs.Empty);

            log.DebugFormat("TcpSegmentArrives({0},{1},{2},{3}) tcb.State={4}; ",
              iphdr, data, offset, length, tcb.State);

            switch (tcb.State) 
            {
                case TcpState.Listen : 
                {
                    // Passive open: the SYN uses one sequence number, so rcvNxt = seq + 1. A
                    // SYN-ACK goes out carrying the new ISS, after which sndNxt moves to ISS + 1
                    // and sndUna stays at ISS until the peer acknowledges.
                    if ((segFlags & TcpFlags.TcpSyn) == TcpFlags.TcpSyn) //SYN-Passive
                    {
                        tcb.sndWnd = (tcphdr.window.u8[0] << 8) + tcphdr.window.u8[1];
                        tcb.rcvNxt = seq + 1;
                        tcb.sndNxt = tcb.sndIss = (int)TcpGetIss();
                        tcb.flags = TcpFlags.TcpAck | TcpFlags.TcpSyn;
                        Send(tcb, new Byte[] {}, 0); 
                        tcb.sndNxt = tcb.sndIss + 1;
                        tcb.sndUna = tcb.sndIss;
                        tcb.State = TcpState.SynReceived;
                    }
                    break;
                }

                case TcpState.SynSent: // SYN-Active (ref rfc 793)
                {
                    // An ACK here must satisfy sndIss < ack <= sndNxt. For example, with sndIss
                    // 1000 and sndNxt 1001, only 1001 passes. Any other value gets a reset, unless
                    // the segment itself is a reset.
                    if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck)
                    {
                        if ((ack <= tcb.sndIss) || (ack > tcb.sndNxt))
                        {
                            if ((segFlags & TcpFlags.TcpRst) != TcpFlags.TcpRst)
                            {
                                // The reset uses the unacceptable ack value as its sequence
                                // number.
                                tcb.sndNxt = ack;
                                tcb.flags = TcpFlags.TcpRst;
                                Send(tcb, new Byte[] {}, 0); 
                            }
                            break;
                        }
                        else if ((tcb.sndUna > ack) 
                            || (ack > tcb.sndNxt)) break;
                    }

                    // A reset that passed the ack check drops the connection attempt.
                    if ((segFlags & TcpFlags.TcpRst) == TcpFlags.TcpRst) 
                    {
                        TcbFree(tcb);
                    }
                    else if ((segFlags & TcpFlags.TcpSyn) == TcpFlags.TcpSyn)
                    {
                        tcb.rcvNxt = seq + 1;
                        if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck)
                            tcb.sndUna = ack;
                        // If our SYN was acknowledged, the connection is established and an ACK
                        // goes out through SendNxt. Otherwise this is a simultaneous open: the
                        // state moves to SynReceived and the SYN is sent again.
                        if (ack > tcb.sndIss) 
                        {
                            tcb.sndWnd = 
                              (tcphdr.window.u8[0] << 8) + tcphdr.window.u8[1];
                            tcb.State = TcpState.Established;
                            // Called after rcvNxt is set, because RcvBufInit takes the buffer's
                            // base sequence from rcvNxt.
                            RcvBufInit(tcb, seq);
                            RcvBuf(tcb, data, offset, length, seq);
                            tcb.flags = TcpFlags.TcpAck;
                            SendNxt(tcb);
                        }
                        else
                        {
                            // sndNxt is set back to the ISS for this send, so the repeated segment
                            // carries the same sequence number as the first SYN.
                            tcb.State = TcpState.SynReceived;
                            tcb.sndNxt = tcb.sndIss;
                            Send(tcb, new Byte[] {}, 0); 
                            tcb.sndNxt = tcb.sndIss + 1;
                        
                        }
                    }
                    else
                        log.Debug("Got ack but not syn ???");

                    break;
                }

                 case TcpState.SynReceived : 
                 {
                     
                     // Any ACK completes the handshake and resets the receive buffer; payload
                     // carried by this same segment is not copied.
                     if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck) 
                     {
                         tcb.sndWnd = (tcphdr.window.u8[0] << 8) + tcphdr.window.u8[1];
                         tcb.State = TcpState.Established;
                         RcvBufInit(tcb, seq);
                     }
                     break;
                 }

                case TcpState.Established : 
                {
                    // Segments without ACK are ignored. Otherwise the acknowledgement, window and
                    // data are applied. A FIN consumes one sequence number and moves the state to
                    // CloseWait. An ACK reply always goes out.
                    if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck) 
                    {
                        Ack(tcb, ack);
                        tcb.sndWnd = (tcphdr.window.u8[0] << 8) + tcphdr.window.u8[1];
                        RcvBuf(tcb, data, offset, length, seq);
                        if ((segFlags & TcpFlags.TcpFin) == TcpFlags.TcpFin) 
                        {
                            tcb.rcvNxt++;
                            tcb.State = TcpState.CloseWait;
                        }
                        tcb.flags = TcpFlags.TcpAck;
                        SendNxt(tcb);
                    }
                    break;
                }

                case TcpState.FinWait1 : 
                {
                    // A segment without ACK is handled as in FinWait2, so a bare FIN is still
                    // accepted. The state advances only when ack equals sndNxt + 1.
                    if ((segFlags & TcpFlags.TcpAck) != TcpFlags.TcpAck) goto case TcpState.FinWait2;
                    Ack(tcb, ack);
                    if (ack == tcb.sndNxt + 1) tcb.State = TcpState.FinWait2;

                    break;
                }

                case TcpState.FinWait2 : 
                {
                    // On FIN, the ACK for it is sent and TimeWait starts with a 200 ms deadline,
                    // which TcpTimerPoll enforces.
                    if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck) Ack(tcb, ack);
                    if ((segFlags & TcpFlags.TcpFin) == TcpFlags.TcpFin) 
                    {
                        tcb.rcvNxt = seq + 1;
                        tcb.flags = TcpFlags.TcpAck;
                        tcb.State = TcpState.TimeWait;
                        tcb.timeout = timeMs + 200;

                        Send(tcb, new Byte[] {}, 0); 
                    }
                    break;
                }
                
                case TcpState.Closing : 
                {
                    // Closing waits only for an ACK before entering TimeWait.
                    if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck)
                    {
                        tcb.State = TcpState.TimeWait;
                        tcb.timeout = timeMs + 200;

                    }

                    break;
                }

                case TcpState.LastAck :
                {
                    // The final ACK frees the TCB at once.
                    if ((segFlags & TcpFlags.TcpAck) == TcpFlags.TcpAck) TcbFree(tcb);

                    break;
                }

                // Segments for Closed and TimeWait connections are ignored after counting.
                case TcpState.Closed: 
                {
                    break;
                }

                case TcpState.TimeWait:
                {
                    break;
                }
                
            }

            log.DebugFormat("TcpSegmentArrives({0},{1},{2},{3}) END  tcb.State={4}; ", 
              iphdr, data, offset, length, tcb.State);
        }

        /// <summary>
        /// Poll Send
        /// </summary>
        internal void TcpPollSend()
        {

            // Tries each slot at most once, starting at pollIx. For example, pollIx 2 visits 2, 3,
            // 0, 1. It stops at the first connection whose SendNxt reports a send, so one call
            // sends for at most one connection.
            for (int i = 0; i < maxTcbCount; i++)
            {   
                Tcb tcb = tcbTable[pollIx];
                if (++pollIx >= maxTcbCount) pollIx = 0;
                if (tcb != null)
                {
                    switch (tcb.State)
                    {
                        case TcpState.Established:
                        case TcpState.CloseWait:
                        {
                            if (SendNxt(tcb)) return;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timer to fire is timeout ( retransmit )
        /// </summary>
        /// <param name="time">time tick values</param>
        public void TcpTimerPoll(int time)
        {
            // Needs ppp to be set, since the semaphore is taken from it. The wait has no timeout.
            try
            {
                ppp.WaitIpSemaphore();
                // Just increment timer var.
                timeMs += time;

                for (int i = 0; i < maxTcbCount; i++)
                {
                    Tcb tcb = tcbTable[i];
                    if (tcb != null)
                    {
                        switch(tcb.State)
                        {
                            case TcpState.FinWait1 : 
                            case TcpState.LastAck :
                            case TcpState.TimeWait :
                            {
                                // FinWait1, LastAck and TimeWait connections are freed once the
                                // clock passes tcb.timeout, whichever path set it last.
                                if ((timeMs - tcb.timeout) >= 0) TcbFree(tcb);
                                break;
                            }
                            case TcpState.SynSent : 
                            {
                                // The SYN is resent every 2000 ms. retryCnt is tested before it is
                                // incremented, so values 0 to 4 allow a resend and the sixth
                                // expiry frees the TCB. At that point about 12 s have passed since
                                // TcpOpen, given that the poll keeps up.
                                if ((timeMs - tcb.retrnMsTmr) >= 0)
                                {
                                    if (tcb.retryCnt++ < 5)
                                    {
                                        // sndNxt is set back to the ISS for the resend and then
                                        // restored.
                                        tcb.sndNxt = tcb.sndIss;
                                        Send(tcb, new Byte[] {}, 0);
                                        tcb.sndNxt = tcb.sndIss + 1;
                                        tcb.retrnMsTmr = timeMs + 2000;

                                        tcpSynSentRetryCnt++;
                                    }
                                    else 
                                        TcbFree(tcb);
                                }
                                break;
                            }
                            case TcpState.Established: 
                            case TcpState.CloseWait: 
                            {
                                // Go-back retransmit: if data is unacknowledged when the deadline
                                // passes, sndNxt rewinds to sndUna. For example, sndUna 5000 and
                                // sndNxt 5300 give df = -300, so SendNxt resends from 5000.
                                int df = tcb.sndUna - tcb.sndNxt;
                                if (df < 0)
                                    if ((timeMs - tcb.timeout) >= 0) 
                                    {
                                        tcb.sndNxt = tcb.sndUna;
                                        tcb.timeout = timeMs + 500;

                                        SendNxt(tcb);
                                    }
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The semaphore is released even if a TCB operation throws.
                ppp.ReleaseIpSemaphore();
            }
        }

        #endregion // Send

        #region Receive

        /// <summary>
        /// Already-closing states do nothing, and Listen or SynSent connections are freed at once.
        /// Connected states set applClose so that SendNxt sends a FIN. The semaphore is taken only
        /// while ppp is set.
        /// </summary>
        internal void TcpClose(Tcb tcb)
        {
            try
            {
                if (ppp != null) ppp.WaitIpSemaphore();
                if (tcb != null)
                {
                    switch (tcb.State) 
                    {
                        case TcpState.Closed:
                        case TcpState.FinWait1:
                        case TcpState.FinWait2:
                        case TcpState.Closing:
                        case TcpState.LastAck:
                        case TcpState.TimeWait:
                        {
                            break;
                        }
                        case TcpState.Listen :
                        case TcpState.SynSent :
                        {
                            TcbFree(tcb);
                            break;
                        }
                        case TcpState.SynReceived :
                        case TcpState.Established : 
                        case TcpState.CloseWait : 
                        {
                            tcb.applClose = true;
                            SendNxt(tcb);
                            break;
                        }
                    }
                }
            }
            finally
            {
                if (ppp != null) ppp.ReleaseIpSemaphore();
            }
        }

        /// <summary>
        /// Returns null on semaphore timeout, while the link is disabled, or when NewTcb refuses
        /// because the port is taken or the table is full.
        /// </summary>
        internal Tcb TcpOpen(Socket local, Socket remote, bool active, int timeout)
        {
            Tcb tcb;
            bool semaphoreTaken = false;
            try
            {
                if (!(semaphoreTaken = ppp.WaitIpSemaphore(timeout)))
                {
                    tcb = null;
                }
                else if (enabled && ((tcb = NewTcb(local.port, local.ip)) != null))
                {
                    // Empties the receive buffer; the real rcvNxt arrives with the peer's SYN.
                    RcvBufInit(tcb, 0);
                    tcb.sndNxt = tcb.sndIss = (int)TcpGetIss();
                    // The first data byte follows the SYN, so the buffer's base sequence is ISS +
                    // 1.
                    tcb.sndBuf.seq = tcb.sndIss + 1;
                    tcb.flags = TcpFlags.TcpSyn;
                    tcb.remoteSoc = remote;
                    // First SYN retransmit deadline, checked by TcpTimerPoll.
                    tcb.retrnMsTmr = timeMs + 2000;
                    tcb.retryCnt = 0;
                    // Active open sends the SYN now, leaving sndNxt at ISS + 1 and sndUna at ISS
                    // until it is acknowledged. Passive open only waits in Listen.
                    if (active) 
                    {
                        tcb.State = TcpState.SynSent;
                        Send(tcb, new Byte[] {}, 0);
                        tcb.sndNxt = tcb.sndIss + 1;
                        tcb.sndUna = tcb.sndIss;
                    }
                    else tcb.State = TcpState.Listen;
                }
                else tcb = null;
            }
            finally
            {
                // Released only when the wait succeeded, so a timeout does not release a semaphore
                // this call never took.
                if (semaphoreTaken) ppp.ReleaseIpSemaphore();
            }
            return tcb;
        }

        /// <summary>
        /// TCP Send
        /// </summary>
        /// <param name="tcb">tcb</param>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset into buffer</param>
        /// <param name="length">Length</param>
        /// <param name="opt">send options flags</param>
        /// <param name="timeout">Timeout</param>
        /// <returns>Bytes sendt</returns>
        public int TcpSend(Tcb tcb, Byte[] buffer, int offset, int length, 
            int opt, int timeout)
        {
            // Returns -1 for a null TCB, a semaphore timeout, or a listed state. It returns 0 when
            // the buffer has no room, and otherwise the number of bytes accepted. States not
            // listed, such as Established, SynSent and CloseWait, reach the default branch.
            int ret;
            bool semaphoreTaken = false;
            if (tcb == null)
            {
                log.Error("Empty tcb");
                return -1;
            }
            try
            {
                if (semaphoreTaken = ppp.WaitIpSemaphore(timeout))
                {
                    switch (tcb.State) 
                    {
                        case TcpState.Closed:
                        case TcpState.Listen:
                        case TcpState.SynReceived:
                        case TcpState.FinWait1:
                        case TcpState.FinWait2:
                        case TcpState.Closing:
                        case TcpState.LastAck:
                        case TcpState.TimeWait:
                        {
                            ret = -1;
                            break;
                        }
                        default:
                        {
                            // No of byte that is sent
                            ret = 0;
                            // Put data into send buffer
                            // Wi is write index
                            int wi = tcb.sndBuf.wi;	
                            // sqw0 is buffer start seq
                            int seqWI = tcb.sndBuf.seq + wi;
                            // 11200 is max data in sndBuf
                            int avail = (11200 - (seqWI - tcb.sndUna));
                            // Room is 11200 minus the bytes written but not yet acknowledged. For
                            // example, seqWI 6000 and sndUna 1000 leave 6200, so an 8000-byte
                            // write is trimmed to 6200.
                            if (length > avail) length = avail;
                            if (length <= 0) 
                            {
                                ret = 0;
                                break;
                            }
                            // wrap around is necessary
                            int copy;
                            // A write reaching or crossing the buffer end is split in two. For
                            // example, wi = BufSize - 10 with length 30 copies 10 bytes at the end
                            // and 20 at the start, leaving wi 20. On the wrap, the base seq grows
                            // by BufSize so that seq + wi stays correct.
                            if ((wi + length) >= TcpBuf.BufSize) 
                            {
                                copy = TcpBuf.BufSize - wi;
                                Array.Copy(buffer, offset,
                                  tcb.sndBuf.buffer, wi, copy);
                                wi = 0;
                                tcb.sndBuf.seq += TcpBuf.BufSize;
                            }
                            else copy = 0;
                            if (length > copy) 
                                Array.Copy(buffer, offset + copy,
                                  tcb.sndBuf.buffer, wi, length - copy);
                            // Update wi buffer index
                            tcb.sndBuf.wi = wi + length - copy;
                            // In SynSent the data only waits in the buffer; sending starts once
                            // the connection is established.
                            if ((tcb.State == TcpState.Established) || (tcb.State == TcpState.CloseWait))
                               {
                                if ((opt & TcpOptLazySend) == TcpOptLazySend)
                                {
                                    // Counts the bytes between the send read index and the write
                                    // index. For example, ri 100 and wi 400 give 300. Below
                                    // MaxLen, a lazy send holds the data for a later SendNxt call,
                                    // such as the one in TcpPollSend.
                                    int i = (tcb.sndBuf.wi - tcb.sndBuf.ri + TcpBuf.BufSize) % TcpBuf.BufSize;
                                    log.DebugFormat("TcpSend, tcb {0} LAZY SEND {1} bytes", tcb, i);
                                    
                                    if (i < TcpBuf.MaxLen){ ret = length; break; }
                                }
                                // Send if needed
                                SendNxt(tcb);
                            }
                            // Reports the number of bytes accepted into the buffer, not the number
                            // sent.
                            ret = length;
                            break;
                        }
                    }
                }
                else
                {
                    // A semaphore timeout reports -1, the same as an unusable state.
                    log.ErrorFormat("Timeout in {0} on TcpSend", timeout);
                    ret = -1;
                }
            }
            finally
            {
                if (semaphoreTaken) ppp.ReleaseIpSemaphore();
            }
            return ret;
        }

        /// <summary>
        /// TCP receive
        /// </summary>
        /// <param name="tcb">Tcb</param>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset into buffer</param>
        /// <param name="length">Length</param>
        /// <returns>Bytes received</returns>
        public int TcpReceive(Tcb tcb, Byte[] buffer, int offset, int length)
        {
            // Returns -1 for a null TCB, no PPP connection, or a Closed connection; 0 when nothing
            // is buffered; otherwise the number of bytes copied.
            if (tcb == null)
            {
                log.Error("Empty tcb");
                return -1;
            }
            int ret;
            try
            {
                if (ppp == null) return -1;
                // Waits without a timeout, unlike TcpSend and TcpOpen.
                ppp.WaitIpSemaphore();
                if (tcb.State == TcpState.Closed)
                {
                    ret = -1;
                }
                else
                {
                    // get rectv wi
                    int wi = tcb.rcvBuf.wi;	
                    // get rectv ri
                    int ri = tcb.rcvBuf.ri;	
                    // Readable bytes are (wi - ri) mod BufSize, capped at length. For example, ri
                    // 10 and wi 4 wrap to BufSize - 6.
                    int tmp = wi - ri;
                    if (tmp < 0) tmp += TcpBuf.BufSize;
                    if (tmp > length) tmp = length;
                    if (tmp <= 0)
                    {
                        ret = 0;
                    }
                    else
                    {
                        // The end index wraps, so the copy loop can cross the buffer end.
                        int last = (ri + tmp) % TcpBuf.BufSize;
                        while (ri != last)
                        {
                            buffer[offset++] = tcb.rcvBuf.buffer[ri];
                            ri++;
                            if (ri >= TcpBuf.BufSize) ri = 0;
                        }

                        tcb.rcvBuf.ri = ri;
                        // The new window is the free space minus the one slot kept empty. For
                        // example, ri 300 and wi 100 give 199.
                        int rvw = ((ri > wi) ? (ri - wi) : (TcpBuf.BufSize + ri - wi)) - 1;
                        int rcvw = tcb.rcvWnd;
                        tcb.rcvWnd = rvw;
                        // When a zero window reopens, an ACK carrying the new window goes out so
                        // the peer starts sending again.
                        if ((rcvw == 0) && (rvw != 0)) 
                        {
                            tcb.flags = TcpFlags.TcpAck;
                            Send(tcb, new Byte[] {}, 0);
                        }
                        ret = tmp;
                    }
                }
            }
            catch (Exception x)
            {
                // Logged with the TCB and rethrown; the finally block still releases the
                // semaphore.
                log.ErrorFormat("Error {0} on TcpReceive tcb:{1}", x, tcb);
                throw;
            }
            finally
            {
                if (ppp != null) ppp.ReleaseIpSemaphore();
            }
            return ret;
        }
        #endregion // Receive

    }
}
