/*
 * Drives a PPP link over a serial port to a device that answers AT-style commands, and runs a
 * small IPv4 layer on top of it. ConnectMasterID starts one detection thread per candidate port.
 * Each thread builds an instance, opens the port and puts the device into command mode. It then
 * checks the device with a scripted command exchange and dials into data mode, which opens the
 * Lcp. Serial event handlers wrap received bytes and errors in PppMCData items and enqueue them.
 * _comport_DataReceived copies bytes into a ring buffer that the response helpers poll, and in
 * Data state also feeds every byte to the Lcp. Writes are asynchronous and serialized by a
 * one-slot send semaphore that the completion callback releases. The IPv4 helpers parse the frame
 * in rxBuffer starting at rxData, answer IPCP and ICMP echo, and pass TCP segments to the shared
 * TcpIP instance.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;
using log4net;

namespace PppNet {
  /// <summary>
  /// This class implements PPP Multi Connection - IP over serial port
  /// connections
  /// </summary>
  public sealed class PppMC : IDisposable  {
    private static readonly ILog log = LogManager.GetLogger(typeof(PppMC));

    /// <summary>
    /// Static, so all instances share it. IPv4Send adds 10 before each packet and writes the low 16
    /// bits as the IPv4 identification field, high byte first. The first packet gets 110, sent as
    /// 0x00 0x6E.
    /// </summary>
    private static int sendId= 100;
    /// <summary>
    /// ConnectMasterID sets this to the detected port's name on success. getPortNameList puts it in
    /// place of any requested name that starts with "RECONNECT".
    /// </summary>
    public static string LastUsedCom = String.Empty;

    /// <summary>
    /// Returns true if the port is sending data
    /// </summary>
    private bool txBusy = false;

    /// <summary>
    /// Stays null until Init and is set back to null by DoClose or DoComportDispose. Event handlers
    /// and ToString check for null, because serial callbacks can still arrive after the port is
    /// gone.
    /// </summary>
    private SerialPort comPort = null;
    /// <summary>
    /// Every received byte lands here as well as in the Lcp path. getModemResponse and the power-up
    /// wait read AT replies from it, and the command helpers flush it before each command so that
    /// only the new reply is seen.
    /// </summary>
    private RingBuffer readBuffer;
    /// <summary>
    /// Created in the constructor, then disposed and nulled by Close, DoClose or Dispose. The
    /// serial handlers enqueue only while it is non-null, so events that fire after shutdown are
    /// dropped.
    /// </summary>
    private PppMCDataQueue receiveQueue = null;
    /// <summary>
    /// Initial count 1, maximum 1. Send takes it before BeginWrite and it is given back in
    /// comPort_DataSent (or in Send's catch), so at most one asynchronous write is outstanding per
    /// port.
    /// </summary>
    private System.Threading.Semaphore sendSemaphore;
    /// <summary>
    /// One-slot semaphore created in Init and closed on Close/Dispose. This class only exposes wait
    /// and release helpers for it and does not take it itself.
    /// </summary>
    private System.Threading.Semaphore ipSemaphore;
    private System.Threading.EventWaitHandle modemConnected;

    /// <summary>
    /// Static registry, keyed by port name, of instances created by detection threads.
    /// ConnectMasterID reads it to find each thread's result and removes entries once a thread has
    /// finished or been aborted. Every access shown here happens under lock on the dictionary.
    /// </summary>
    static Dictionary<String, PppMC> openPppMCDict = new Dictionary<string, PppMC>();
    /// <summary>
    /// Progress of the most recent ConnectMasterID call, readable through ComState. It is static,
    /// so concurrent calls overwrite each other's value.
    /// </summary>
    static PppState comState = PppState.Init;

    /// <summary>
    /// ConnectMasterID sets this once a device has been found on another port. The detection
    /// methods check it between steps and return false, so their threads end early.
    /// </summary>
    public bool TerminateMasterIdDetect {
      get { return terminateMasterIdDetect; }
      set { terminateMasterIdDetect = value; }
    }

    /// <summary>
    /// Counts ICMP echo replies received in IcmpV4Resp. The setter lets a caller reset it before a
    /// new ping run and compare afterwards.
    /// </summary>
    public int PingResponseCount {
      get { return ping; }
      set { ping = value; }
    }

    /// <summary>
    /// Contains local IP adress if established, otherwise null.
    /// </summary>
    public IPAddress Local {
      get { return local; }
      set { local = value; }
    }

    /// <summary>
    /// Contains remote IP adress if established, otherwise null.
    /// </summary>
    public IPAddress Remote {
      get { return remote; }
      set { remote = value; }
    }

    /// <summary>
    /// Holds the state of the established IP connection regarding data transfer.
    /// </summary>
    public bool Connected { get {return( state == PppState.Data);} }

    /// <summary>
    /// Per-instance link state. Init and detection move it to Command or Opened, then to Data, or
    /// to Closing after an error. Data is what makes incoming bytes go to the Lcp, what Connected
    /// reports, and what makes WaitSendSemaphore wait without a timeout.
    /// </summary>
    private PppState state;

    /// <summary>
    /// Created with this instance. It receives bytes one at a time in Data state, frames outgoing
    /// IPCP and IP packets through PppSendPacket, and owns the control-packet ID that
    /// IPv4IpcpConfigurationRequest increments.
    /// </summary>
    private Lcp lcp;
    private const int MaxSize = 1509;
    private const int MaxData = 1500;
    /// <summary>
    /// Frame buffer of PppMaxSize bytes. The buffer and its indices are exposed through public
    /// properties. rxData marks the start of the current payload and is -1 when there is none;
    /// rxDataEnd marks its end. The struct helpers and the IPCP/IPv4 parsers read at offsets from
    /// rxData.
    /// </summary>
    private byte[] rxBuffer;
    private int rxBufferWi;
    private bool rxEsc;
    private int rxData;
    private int rxDataEnd;
    private IPAddress local;
    private IPAddress remote;
    private TcpIP tcpip;
    private int ping;
    private int ping_tx;
    /// <summary>
    /// Minimum IPv4 header length in bytes. It serves both as the lower bound when validating
    /// received headers and as the fixed header size that IPv4Send writes (no options).
    /// </summary>
    private const int hdrlen = 20;
    /// <summary>
    /// Capacity of the ring buffer that collects text replies.
    /// </summary>
    private readonly int bufSize = 4096;
    /// <summary>
    /// Written by the DoHangup thread and read by ModemHangup after Join returns. If the thread is
    /// aborted, its value is ignored and false is returned.
    /// </summary>
    private bool hangupResult = false;
    private bool terminateMasterIdDetect = false;

    #region public constants

    /// <summary>
    /// Maximum "real" packet data size, actual datastream can be bigger due to escapes
    /// </summary>
    public const int PppMaxSize = 1509;
    public const int PppMaxData = 1500;

		public const int MaxRequestCount = 10;
		public const int MaxRejectCount = 10;
		public const int MaxNotAckCount = 10;

    /// <summary>
    /// Frame delimiter byte of PPP's HDLC-like framing.
    /// </summary>
    public const int PppFlag = 0x7e;
    //
    // Async control equates
    //
    public const int PppEsc = 0x7d;
    public const int PppXor = 0x20;

    public const int XOn = 0x11;
    public const int XOff = 0x13;

    public const int LcpReject = 0x08;
    public const int LcpNotAck = 0x07;

    /// <summary>
    /// Also used as a one-byte mask: IPv4IpcpConfigurationRequest ANDs the incremented ID with it,
    /// so the ID wraps from 255 to 0.
    /// </summary>
    public const int PppAddr = 0xff;
    public const int PppCtrl = 0x03;

    /// <summary>
    /// PPP protocol field values for LCP, PAP, IPCP and IP datagrams. They are passed to
    /// Lcp.PppSendPacket to tag outgoing packets.
    /// </summary>
    internal const ushort PppLcp = 0xc021;
    internal const ushort PppPap = 0xc023;
    internal const ushort PppIpcp = 0x8021;
    internal const ushort PppIp = 0x0021;

    // 2 byte CRC value
    internal const ushort CrcGood = 0xf0b8; // CRC value if CRC calc is good
    /// <summary>
    /// By the PPP 16-bit frame check convention, the FCS starts at CrcInit. Running it over a whole
    /// frame including its PppFcsSize trailing FCS bytes gives CrcGood when the frame arrived
    /// intact.
    /// </summary>
    internal const ushort CrcInit = 0xffff; // CRC init value
    internal const int PppFcsSize = 2; // FCS bytes at the end of a frame

    /// <summary>
    /// MasterID
    /// </summary>
    private const string MASTERID_OK_RSP = "\r\nOK\r\n";
    /// <summary>
    /// Compared exactly, or with EndsWith/Contains, against text collected by getModemResponse. The
    /// CR LF framing is part of the match, so a bare "OK" would not count.
    /// </summary>
    private const string MASTERID_ERROR_RSP = "\r\nERROR\r\n";
    private const string MASTERID_ATS0_RSP = "0\r\n";
    private const string MASTERID_MasterId_RSP = "MasterID";
    private const string MASTERID_CONNECT_RSP = "\r\nCONNECT\r\n";

    #endregion

    ///<summary>
    /// Event handler invoked upon TCP packet reception
    /// </summary>
    public event EventHandler TcpPacketReceived = delegate { } /* empty lambda */;

    /// <summary>
    /// Constructor for clients
    /// </summary>
    internal PppMC(){
			// Subscribes to the singleton TcpIP and sets up buffers, Lcp and receive queue.
			// comPort stays null, so nothing can be sent until Init opens a port. Because the
			// singleton's event holds a reference to this instance, Dispose must run to
			// unsubscribe it.
			log.Debug("PppMC: Constructing");

      tcpip = TcpIP.Instance;
			tcpip.TcpPacketReceived += OnTcpPacketReceived;

      readBuffer = new RingBuffer(bufSize);

      comPort = null;
      state = PppState.Init;

      rxBuffer = new byte[PppMaxSize];
      // -1 in both indices marks that no received payload is current yet.
      rxData = -1;
			rxDataEnd = -1;

      lcp = new Lcp (this);

      receiveQueue = new PppMCDataQueue(this);

			log.Debug("PppMC: Constructed");
    }

    private int tcpCnt;
    private void OnTcpReceived(object source, EventArgs args){
      tcpCnt++;
    }

    private void OnTcpPacketReceived(object sender, EventArgs e) {
      // The event was initialised with an empty delegate, so this call does not throw when no
      // outside handler is attached.
      TcpPacketReceived(sender, e);
    }

    public override string ToString(){
      // Used by almost every log line, including ones that run before Init and after the port is
      // disposed, hence the fallback text.
      if ( comPort == null ) {
        return "PppMC, not named";
      }
      return string.Format("PppMC {0} {1}",comPort.PortName, Connected ? "connected":"not connected");
    }

    #region Disposing

    #region IDisposable Members

    /// <summary>
    /// Disposes this instance and related resources.
    /// </summary>
    public void Dispose(){
      // Passing true makes Dispose(bool) also dispose the serial port on its bounded helper
      // thread.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// Disposes this instance and related resources.
    /// </summary>
    /// <param name="wasOpen">true if the com port was open and must be disposed too</param>
    public void Dispose(bool wasOpen){
      // Teardown order: unsubscribe from TcpIP, stop queueing serial events, detach the port
      // handlers, dispose the Lcp and close both semaphores. Only after that is the port itself
      // disposed. If the port disposal thread does not finish within PppMcComportDisposeMs, it is
      // aborted, the port is disposed directly and a TimeoutException is thrown. The remaining
      // steps, including closing modemConnected, are then skipped.
      if ( null != tcpip ) {
        tcpip.TcpPacketReceived -= OnTcpPacketReceived;
      }

      if ( receiveQueue != null ){
        receiveQueue.Dispose();
        receiveQueue = null;
      }

      if ( comPort != null ) {
        comPort.DataReceived -= comPort_DataReceived;
				log.DebugFormat("DataReceived event disconnected on {0}", this);
        comPort.ErrorReceived -= comPort_ErrorReceived;
				log.DebugFormat("ErrorReceived event disconnected on {0}", this);
			}

      if ( null != lcp ) {
        lcp.Dispose();
        lcp = null;
      }

      if (sendSemaphore != null) {
        log.DebugFormat("PppMC.Dispose():sendSemaphore {0:X} for '{1}' {2} close", sendSemaphore.GetHashCode(), this, comPort.PortName);
        sendSemaphore.Close();
        sendSemaphore = null;
        log.DebugFormat("PppMC.Dispose():SendSemaphore for '{0}' {1} closed", this, comPort.PortName);
      }

      if (ipSemaphore != null) {
        log.DebugFormat("PppMC.Dispose():ipSemaphore {0:X} for '{1}' {2} close", ipSemaphore.GetHashCode(), this, comPort.PortName);
        ipSemaphore.Close();
        ipSemaphore = null;
        log.DebugFormat("PppMC.Dispose():ipSemaphore for '{0}' {1} closed", this, comPort.PortName);
      }

      if (wasOpen && comPort != null) {
        // Disposing on a separate thread lets the caller bound the wait with Join instead of
        // blocking for as long as the driver takes.
        System.Threading.Thread t = new System.Threading.Thread(DoComportDispose);
        t.Name = "PppMC:DoComportDispose";
        t.Start();
        if (!t.Join(TimeParameter.UniqueInstance.PppMcComportDisposeMs)) {
          t.Abort();
          comPort.Dispose();
          comPort = null;
          throw new System.TimeoutException(string.Format("Timeout {0} ms on aborting comport", TimeParameter.UniqueInstance.PppMcComportDisposeMs));
        }
      }

      if (modemConnected != null) {
        modemConnected.Close();
        modemConnected = null;
      }
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs on the helper thread started by Dispose(bool). It reads comPort when it runs, so it
    /// does nothing if DoClose already cleared the field.
    /// </summary>
    private void DoComportDispose() {
      log.DebugFormat("DoComportDispose(): Disposing '{0}' Com port {1}", this, comPort != null ? comPort.PortName : "null");
      if (comPort != null) {
        comPort.Dispose();
        comPort = null;
      }
    }

    #endregion

    #region Open and Close connection

    /// <summary>
    /// Configures 8 data bits, one stop bit, no parity, with RTS raised. Of the two Handshake
    /// assignments, the last one (None) is in effect. The event handlers and both semaphores are
    /// set up before Open, so bytes arriving right after opening are queued and Send can acquire
    /// its slot. Open throws if the port cannot be opened, and DoMasterIDDetect's catch handles
    /// that.
    /// </summary>
    internal void Init(string portName, int baud){
      state = PppState.Init;
      comPort = new SerialPort(portName);
      comPort.BaudRate = baud;
      comPort.Handshake = Handshake.RequestToSend;
      comPort.Handshake = Handshake.None;
      comPort.RtsEnable = true;
      comPort.DataBits = 8;
      comPort.StopBits = StopBits.One;
      comPort.Parity = Parity.None;
      comPort.DiscardNull = false;
      // -1 equals SerialPort.InfiniteTimeout, so reads and writes on the port never time out by
      // themselves.
      comPort.ReadTimeout = -1;
      comPort.WriteTimeout =-1;
      comPort.PortName = portName;

      comPort_EventSetup();
      sendSemaphore = new Semaphore(1,1);
      ipSemaphore = new Semaphore(1, 1);
      comPort.Open();
    }

    /// <summary>
    /// Runs DoClose on its own thread and waits up to timeout ms. On timeout it aborts that thread,
    /// forces state to Closed, disposes the queue and semaphores itself and throws
    /// TimeoutException. The message names the last resource it still had to close. If both
    /// semaphores were still open, the text mentions the ipSemaphore step.
    /// </summary>
    internal void Close(int timeout){
      string cause = String.Empty;
      log.DebugFormat("Creating thread doclose on {0}", this);
      System.Threading.Thread t = new System.Threading.Thread(DoClose);
      t.Name = string.Format("PppMC:DoClose {0}", this);
      t.Start();
      if ( ! t.Join(timeout)){
        cause = string.Format("Timeout {0} ms on ppp.Close",timeout);
        t.Abort();
        state = PppState.Closed;

        if (receiveQueue != null) {
          receiveQueue.Dispose();
          receiveQueue = null;
        }

        if (sendSemaphore != null) {
          cause = string.Format("Timeout {0} ms on ppp.Close before sendHandle close", timeout);
          sendSemaphore.Close();
          sendSemaphore = null;
        }

        if (ipSemaphore != null) {
          cause = string.Format("Timeout {0} ms on ppp.Close before ipSemaphore close", timeout);
          ipSemaphore.Close();
          ipSemaphore = null;
        }
        throw new System.TimeoutException(cause);
      }
    }

    /// <summary>
    /// Closes semaphores and the receive queue before touching the port, so no new sends or queued
    /// events start while the port shuts down. The numbered log messages show how far it got if the
    /// thread hangs and Close aborts it.
    /// </summary>
    private void DoClose(){
      log.DebugFormat("DoClose() - 1: {0}", this);
      if (ipSemaphore != null) {
        ipSemaphore.Close();
        ipSemaphore = null;
      }

      log.DebugFormat("DoClose() - 2: {0}", this);
      if (sendSemaphore != null){
        sendSemaphore.Close();
        sendSemaphore = null;
      }

      log.DebugFormat("DoClose() - 3: {0}", this);
      if (receiveQueue != null) {
        receiveQueue.Dispose();
        receiveQueue = null;
      }

      log.DebugFormat("DoClose() - 4: {0}", this);
      if (comPort != null){
        log.DebugFormat("DoClose() - 4a: {0} {1}", this, comPort.IsOpen);
        comPort.Close();
        log.DebugFormat("DoClose() - 4b: {0} {1}", this, comPort.IsOpen);
        comPort.DataReceived -= comPort_DataReceived;
				log.DebugFormat("DataReceived event disconnected on {0}", this);
				comPort.ErrorReceived -= comPort_ErrorReceived;
				log.DebugFormat("ErrorReceived event disconnected on {0}", this);

				log.DebugFormat("DoClose() - 4c: {0}", this);
        comPort.Dispose();
				log.DebugFormat("DoClose() - 4d: {0}", this);
        comPort = null;
				log.DebugFormat("PppMC.DoClose(): '{0}' comport closed", this);
      }
			log.DebugFormat("DoClose() - 5: {0}", this);
    }
    #endregion

    #region Function to send data

    /// <summary>
    /// Sends data on com port
    /// </summary>
    /// <param name="cmd"></param>
    public int Send(string cmd){
      // Encodes with ASCII, where characters outside 0–127 become '?'. It returns whatever the
      // byte overload returns.
      byte[] cmdBytes = Encoding.ASCII.GetBytes(cmd);
      return Send(cmdBytes,0,cmdBytes.Length);
    }

    /// <summary>
    /// Send a buffer of bytes out the serial port
    /// </summary>
    /// <param name="buffer">
    /// Input buffer of bytes to send
    /// </param>
    public int Send(byte[] buffer, int offset, int length) {
      // Returns length once an asynchronous write has been started. It returns 0 for a negative
      // length, a semaphore timeout or any exception. A zero-length send also returns 0, which the
      // command helpers treat as a failed send.
      log.DebugFormat("Sending {0} bytes to {1}", length, this);
      if (length < 0) {
        log.ErrorFormat("Send size {0} on {1}", length, this);
        return 0;
      }

      bool semaphoreTaken = false;

      try {
        // acquire the semaphore
        if (!(semaphoreTaken = WaitSendSemaphore())){
          log.ErrorFormat("Error sending {0} bytes to {1}, timeout", length, this);
          return 0;
        }

        #region Debug text
        log.DebugFormat("Beginning to send to '{0}' : {1}",
                        this,
                        Utils.HexDump(buffer,offset,length)
                       );
        #endregion
        // The semaphore stays held after Send returns. comPort_DataSent releases it when the write
        // completes, which keeps writes strictly one after another. WriteInfo keeps a copy of the
        // bytes only for the completion log.
        IAsyncResult ar = comPort.BaseStream.BeginWrite(buffer, offset, length, new AsyncCallback(this.comPort_DataSent), new WriteInfo(buffer, offset, length));

        // True only while BeginWrite has not finished. The hangup and detection loops poll it in
        // 10 ms steps before writing.
        txBusy = !ar.IsCompleted;

        log.DebugFormat("Beginning to send to '{0}' result={1};{2}",
                        this,
                        ar.ToString(),
                        ar.IsCompleted
                       );

        return length;
      }
      catch (Exception e) {
        log.ErrorFormat("Send() '{0}' Error {1}\n{2}", this, e.Message, e.StackTrace);
        // release semaphore
        if (semaphoreTaken) {
          ReleaseSendSemaphore();
        }
      }
      return 0;
    }

    /// <summary>
    /// Packs init and timeout into one string for the thread start, for example init false and
    /// timeout 500 give "no/500". The join waits PppMcModemHangupMs, not the timeout argument,
    /// which DoHangup uses only for its tx-idle wait. On failure or time-out, both serial buffers
    /// are discarded so leftover bytes don't confuse later replies.
    /// </summary>
    internal bool ModemHangup(bool init, int timeout){
      System.Threading.Thread t = new System.Threading.Thread(DoHangup);
      log.DebugFormat("Creating dohangup thread on {0}", this);

      hangupResult = false;
      t.Start(String.Format("{0}/{1}",init ? "yes" : "no",timeout));
      if (t.Join(TimeParameter.UniqueInstance.PppMcModemHangupMs)) {
        // ensure that buffer data is removed
        if (!hangupResult && comPort != null && comPort.IsOpen) {
          comPort.DiscardOutBuffer();
          comPort.DiscardInBuffer();
        }
        return hangupResult;
      }
      // timeout - abort the thread
      log.DebugFormat("Hangup on {0} failed", this);
      t.Abort();
      // ensure that buffer data is removed
      if (comPort != null && comPort.IsOpen) {
        comPort.DiscardOutBuffer();
        comPort.DiscardInBuffer();
      }
      return false; // timed out!
    }

    /// <summary>
    /// Takes the Lcp down first. When not in init mode, it then blocks until TcpIP signals
    /// TcpIpDown and fails if TcpIP is still enabled. It then makes up to two rounds: escape to
    /// command mode with guard-timed "+++", send "\rATH\r" and, if needed, a second "ATH\r".
    /// Success is a reply ending in the OK text. Any failed Send ends the attempt with false.
    /// </summary>
    internal void DoHangup(object data) {
      string[] portString = ((string)data).Split(new char[] { '/' });
      bool init = portString[0] == "yes";
      int timeout = Int32.Parse(portString[1]);
      int hangupTest = 0;
      log.DebugFormat("DoHangup(): ModemHangup on {0}, timeout {1}, lcp state {2}, init {3}",
                       this, timeout, lcp.State, init);
      lcp.ProcessCode(LcpCode.PPP_eDown);
      log.DebugFormat("DoHangup(): Waiting ppp_edown for {0}", this);
      //If NOT init mode, start hangup while in connected mode.
      //Idle until MC modem is shut down (to prevent TCP/IP exit events polluting the ModemHangup sequence)
      if (!init) {
        TcpIP.Instance.TcpIpDown.WaitOne();
        if (TcpIP.Instance.Enabled) {
          log.ErrorFormat("DoHangup(): Modem hangup did not work on {0}", this);
          hangupResult = false;
          return;
        }
      }
      try {
        while (!hangupResult && hangupTest < 2) {
          hangupTest++;
          log.DebugFormat("DoHangup(): Continuing modem hangup on '{0}' try {1}", this, hangupTest);
          // Flush garbage from buffr so we can wait for response text
          this.readBuffer.ReadIndex = readBuffer.WriteIndex;

          // Waits for an unfinished write in 10 ms steps, up to timeout ms. With timeout 500 that
          // is at most 50 sleeps.
          for (int i = 0; txBusy && i < timeout; i += 10) {
            Thread.Sleep(10);
          }

          if (Send("\r") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          // The Hayes-style escape needs a quiet guard period before and after the three '+'
          // characters, or the device treats them as data.
          Thread.Sleep(TimeParameter.UniqueInstance.PppModemEscGuardMs);
          if (Send("+") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          Thread.Sleep(50);
          if (Send("+") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          Thread.Sleep(50);
          if (Send("+") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          Thread.Sleep(TimeParameter.UniqueInstance.PppModemEscGuardMs);
          if (Send("\rATH\r") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          string rsp = getModemResponse();
          log.DebugFormat("DoHangup(): Port {0} ATH cmd response = '{1}'", this, rsp);
          // EndsWith is used because the reply can carry echo or leftover text before the final
          // OK.
          if (rsp.EndsWith(MASTERID_OK_RSP)) {
            log.DebugFormat("Modem hangup ok on {0}", this);
            hangupResult = true;
            return; // we're ok
          }

          Thread.Sleep(50);
          if (Send("ATH\r") == 0) {
            hangupResult = false;
            break; // nothing to do anymore we need to HW reset modem
          }
          rsp = getModemResponse();
          log.DebugFormat("DoHangup(): Port {0} ATH cmd response = '{1}'", this, rsp);
          if (rsp.EndsWith(MASTERID_OK_RSP)) {
            log.DebugFormat("Modem hangup ok on {0}", this);
            hangupResult = true;
            return; // we're ok
          }
        } // while
        log.DebugFormat("Modem hangup FAILED on {0}", this);
        hangupResult = false;
      }
      // Catch port close while trying to hangup... Yippee ki yay!
      catch (InvalidOperationException e) {
        if (e.Message == "The port is closed!") {
          hangupResult = true;
        }
        hangupResult = true;
      }
    }

    /// <summary>
    /// Polls every 50 ms. It stops once some data has arrived and the byte count stayed the same
    /// for one poll, or once PppModemCmdResponseMs has passed. Example: a 6-byte reply lands during
    /// the first sleep, so the first poll records 6 and the second sees 6 again and stops after
    /// about 100 ms. With no reply, it waits the full time.
    /// </summary>
    private string getModemResponse() {
      int dataRx =0;
      DateTime now = DateTime.Now;
      now = now.AddMilliseconds(TimeParameter.UniqueInstance.PppModemCmdResponseMs);
      while (now.CompareTo(DateTime.Now) >= 0) {
        Thread.Sleep(50);
        if (dataRx > 0 && dataRx == readBuffer.BytesInBuffer ) // no more comming
          break;
        dataRx = readBuffer.BytesInBuffer;
      }
    
      return readBuffer.Read(true);
    }

    #endregion

    #region com port events

    /// <summary>
    /// setup this peoples port to handle data and error events! :)
    /// </summary>
    private void comPort_EventSetup(){
      // Attached in Init and detached in DoClose and Dispose. Both handlers only enqueue work, so
      // processing runs outside the serial event thread.
      comPort.DataReceived += comPort_DataReceived;
			log.DebugFormat("DataReceived event connected on {0}", this);
			comPort.ErrorReceived += comPort_ErrorReceived;
			log.DebugFormat("ErrorReceived event connected on {0}", this);
    }

    /// <summary>
    /// Runs on the serial port's event thread. It reads exactly the bytes reported as available and
    /// wraps them in a PppMCData marked as data, stamped with the current state. It does nothing
    /// once the port is closed or the queue is gone.
    /// </summary>
    private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e){
			log.DebugFormat("compPort_DataReceived '{0}' port={1} open={2}",
                      this, 
                      comPort, 
                      comPort != null ? comPort.IsOpen : false
                     );
      if (comPort == null || (false == comPort.IsOpen)) {
        return;
      }
      int dataToRead = comPort.BytesToRead;

      log.DebugFormat("comport_DataReceived '{0}' : {1} bytes",
                      comPort.PortName, 
                      dataToRead
                     );
        byte[] buffer = new byte[dataToRead];
        int bytesRead = comPort.Read(buffer, 0, dataToRead);
        // Read may return fewer bytes than BytesToRead reported. The array is trimmed so that no
        // trailing zero bytes are passed on as received data.
        if (bytesRead != dataToRead) {
          log.ErrorFormat("ComPort read returned {0} bytes but {1} bytes was expected!", bytesRead, dataToRead);
          byte[] tmpBuffer = new byte[bytesRead];
          Array.Copy(buffer, tmpBuffer, bytesRead);
          buffer = tmpBuffer;
        }
        PppMCData data = new PppMCData(true, SerialError.Frame, buffer, this.state);
        if (null != receiveQueue) {
          receiveQueue.EnqueueData(data);
        }
    }

    /// <summary>
    /// Every byte goes into the ring buffer in every state, so AT replies remain readable. In Data
    /// state, the same bytes are also fed one at a time to the Lcp, which assembles PPP frames from
    /// them.
    /// </summary>
    internal void _comport_DataReceived(PppMCData data){
      log.DebugFormat("_comport_DataReceived({2} {3}): State {0} {1} read", state, Utils.HexDump(data.Buffer, 0, data.Buffer.Length), comPort.PortName, data);
      // append data to buffer
      for (int i = 0; i < data.Buffer.Length; i += 1) {
        readBuffer.SetValue(data.Buffer[i]);
      }
      readBuffer.SetValue(0x00,false);
      if (state == PppState.Data) {
        for (int i = 0; i < data.Buffer.Length; i += 1) {
          lcp.PppReceive(data.Buffer[i]);
        }
      }
    }

    /// <summary>
    /// Errors travel through the same queue as data, with a null buffer and the state at the time
    /// of the error.
    /// </summary>
    private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e){
			log.DebugFormat("comPort_ErrorReceived '{0}'", this);
      PppMCData data = new PppMCData(false, e.EventType, null, state);
			log.DebugFormat("comPort_ErrorReceived '{0}': data={1}", this, data);
      if (null != receiveQueue) {
        receiveQueue.EnqueueData(data);
      }
    }

    /// <summary>
    /// Only logs the error type with the state recorded when it occurred; neither the link state
    /// nor the buffers are changed.
    /// </summary>
    internal void _comport_ErrorReceived(PppMCData data) {
      switch (data.Error) {
        case SerialError.Frame: {
          log.ErrorFormat("Frame error on {0}, state {1}", this, data.State); break;
        }
        case SerialError.Overrun: {
          log.ErrorFormat("Overrun on {0}, state {1}", this, data.State); break;
        }
        case SerialError.RXOver: {
          log.ErrorFormat("RX Over on {0}, state {1}", this, data.State); break;
        }
        case SerialError.RXParity: {
          log.ErrorFormat("RX Parity on {0}, state {1}", this, data.State); break;
        }
        case SerialError.TXFull: {
          log.ErrorFormat("TX Full on {0}, state {1}", this, data.State); break;
        }
        default: break;
      }
    }

    /// <summary>
    /// Called when the last group of data has been sent.
    /// </summary>
    /// <param name="ar"></param>
    private void comPort_DataSent(IAsyncResult ar){
      // Completion callback for BeginWrite. EndWrite finishes the write, txBusy is cleared and the
      // send slot is released, so the next Send can proceed. An IOException moves the link to
      // Closing but still releases the slot, so waiting senders are not stuck.
      WriteInfo info = ar.AsyncState as WriteInfo;
      log.DebugFormat("comPort_DataSent(): '{0}' Packet sent: {1}",this,info);
      if (comPort == null || (false == comPort.IsOpen)) {
        return;
      }
      log.DebugFormat("comPort_DataSent(): '{0}' state={1}; comPort={2}",
                        this,
                        state,
                        comPort
                      );
      try {
        comPort.BaseStream.EndWrite(ar);
        txBusy = false;
        ReleaseSendSemaphore();
      }
      catch (System.IO.IOException e){
        log.ErrorFormat("Error finishing writing of packet: {0}",e.Message);
        state = PppState.Closing;
        ReleaseSendSemaphore();
      }
    }
    #endregion

    /// <summary>
    /// Returns the byte after rxData, which in a control-packet header laid out as code,
    /// identifier, length is the identifier.
    /// </summary>
    public byte RxDataAsId() {
      return rxBuffer[ rxData + 1 ];
    }

    public byte[] RxBuffer {
      get { return rxBuffer; }
    }

    public int RxData {
      get { return rxData; }
      set { rxData = value; }
    }

    public int RxDataEnd {
      get { return rxDataEnd; }
      set { rxDataEnd = value; }
    }

    public int RxBufferWi {
      get { return rxBufferWi; }
      set { rxBufferWi = value; }
    }

    public bool RxEsc {
      get { return rxEsc; }
      set { rxEsc = value; }
    }

    /// <summary>
    /// Copies length bytes starting at rxData+offset into a new array. A zero length gives an empty
    /// array, and Array.Copy throws if the range runs past rxBuffer.
    /// </summary>
    public byte[] GetSliceFromRxData(int offset, int length) {
      byte[] dest = new byte[length];
      if ( length > 0 ) {
        Array.Copy(rxBuffer, rxData+offset, dest, 0, length);
      }
      return dest;
    }

    /// <summary>
    /// Marshals a structure of the given type from rxBuffer, starting at rxData.
    /// </summary>
    public object RxDataAsStruct(Type type) {
      return Utils.StructFromByteArray(type, rxBuffer, rxData);
    }

    /// <summary>
    /// Returns false both when the semaphore is already gone and when the wait times out, so
    /// callers cannot tell the two apart from the result.
    /// </summary>
    internal bool WaitIpSemaphore(int timeout) {
      bool res;
      if (ipSemaphore == null) {
        log.ErrorFormat("Waiting missing ipSemaphore for '{0}' {1} - timeout {2} ms", this, comPort != null ? comPort.PortName : "", timeout);
        return false;
      }
      log.DebugFormat("ipSemaphore {0:X} for '{1}' {2} WaitOne() - timeout {3} ms",
                      ipSemaphore.GetHashCode(), this, comPort.PortName, timeout);
      res = ipSemaphore.WaitOne(timeout, false);
      log.DebugFormat("ipSemaphore {0:X} for '{1}' {2} WaitOne() done {3} - timeout {4} ms",
                      ipSemaphore.GetHashCode(), this, comPort.PortName, res, timeout);
      return res;
    }

    /// <summary>
    /// Waits without limit. A ThreadAbortException is only logged here; the runtime raises it again
    /// at the end of the catch block, so an aborted thread still ends.
    /// </summary>
    internal void WaitIpSemaphore() {
      if (ipSemaphore != null) {
        try {
          ipSemaphore.WaitOne();
        }
        catch (ThreadAbortException) {
          log.DebugFormat("ipSemaphore for '{0}' {1} WaitOne() Thread Aborted!", this, comPort.PortName);
        }
      } else {
        log.ErrorFormat("Waiting missing ipSemaphore for '{0}' {1}", this, comPort != null ? comPort.PortName : "");
      }
    }

    /// <summary>
    /// The semaphore's maximum count is 1, so releasing it when it is not held throws
    /// SemaphoreFullException. Calls must pair one-to-one with a successful wait.
    /// </summary>
    internal void ReleaseIpSemaphore() {
      if (ipSemaphore != null) {
        ipSemaphore.Release();
      } else {
        log.ErrorFormat("ipSemaphore MISSING for '{0}' {1} Release() - Not possible", this, comPort.PortName);
      }
    }

    /// <summary>
    /// In Data state, it waits without limit and returns true even when the semaphore is missing.
    /// Otherwise, it waits at most PppWaitSendMs and returns false on timeout or when the semaphore
    /// is missing.
    /// </summary>
    internal bool WaitSendSemaphore() {
      if (Connected) {
        if (sendSemaphore != null) {
          sendSemaphore.WaitOne();
        } else {
          log.ErrorFormat("Waiting missing send semaphore for '{0}' {1} - connected", this, comPort != null ? comPort.PortName : "");
        }
        return true;
      }
      if (sendSemaphore != null) {
        return sendSemaphore.WaitOne(TimeParameter.UniqueInstance.PppWaitSendMs, false);
      } else {
        log.ErrorFormat("Waiting missing send semaphore for '{0}' {1} - !connected", this, comPort != null ? comPort.PortName : "");
        return false;
      }
    }

    /// <summary>
    /// Called once per successful wait, from comPort_DataSent or from Send's error path.
    /// </summary>
    internal void ReleaseSendSemaphore() {
        if (sendSemaphore != null) {
          sendSemaphore.Release();
        } else {
          log.ErrorFormat("Trying to release non existing sendSemaphore {0}", this );
        }
    }

    /// <summary>
    /// Sorts the system port names, then upper-cases them and drops duplicates. For example,
    /// "com3", "COM1" and "COM3" give COM1 and COM3.
    /// </summary>
    public static List<string> GetComPortList() {
      List<string> comPortList = new List<string>(SerialPort.GetPortNames());

      comPortList.Sort();
      List<string> res = new List<string>();

      foreach (string item in comPortList) {
        string upperItem = item.ToUpper();
        if( ! res.Contains(upperItem)){
          res.Add(upperItem);
        }
      }
      return res;
    }

    public string PortName { get { return (null != comPort) ? comPort.PortName : null; } }
      
    /// <summary>
    /// Puts the requested port first and adds the others only when autodetect is set. Names are
    /// compared exactly against upper-cased entries. Example: ports COM1 and COM3, com "COM3",
    /// autodetect true: COM1 is added, then COM3 is inserted in front, giving [COM3, COM1]. With
    /// autodetect false the list is [COM3]; if the requested port is absent, it is empty.
    /// </summary>
    private static List<String> getPortNameList(String com, bool autodetect) {
      if ( com.StartsWith("RECONNECT")) {
        com = LastUsedCom;
      }
      List<String> comPortList = GetComPortList();
      List<String> portNameList = new List<String>();
      foreach (string item in comPortList) {
        if (!portNameList.Contains(item)) {
          if (item == com) {
            portNameList.Insert(0, com);
          } else if( autodetect ) {
            portNameList.Add(item);
          }
        }
      }
      comPortList.Clear();
      return portNameList;
    }

    /// <summary>
    /// Try to put device in command mode.
    /// Ending state of this function:
    /// MasterID not detected        => PppState.Opened
    /// MasterID in command mode     => PppState.Command
    /// </summary>
    private bool MasterIDToCommandMode() {
      // Makes up to two rounds. Each round flushes with a CR, then tries "\rATH\r"; a reply ending
      // in OK means the device is already in command mode. Otherwise it sends the guarded "+++"
      // escape and ATH again, and a third ATH if that reply is not exactly OK. The return value is
      // true only when the last reply read equals the OK text exactly. commandMode only ends the
      // loop and feeds the log. Handshake is off while probing and set back to RequestToSend
      // afterwards.
      log.DebugFormat("MasterIDToCommandMode(): {0}", this);
      bool commandMode = false;
      bool isMasterID = true;
      int commandModeTest = 0;
      string rsp = string.Empty;
      comPort.Handshake = Handshake.None;

      while (!commandMode && commandModeTest < 2 && !terminateMasterIdDetect) {
        commandModeTest++;
        log.DebugFormat("MasterIDToCommandMode(): Escape string send on '{0}' try {1}", this, commandModeTest);
        // Waits up to PppModemCmdResponseMs, in 10 ms steps, for an earlier write to complete
        // before starting the escape sequence.
        for (int i = 0; txBusy && i < TimeParameter.UniqueInstance.PppModemCmdResponseMs && !terminateMasterIdDetect; i += 10) {
         Thread.Sleep(10);
        }
        if (Send("\r") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        // The reply to the bare CR is read only to empty the buffer; its contents are not checked.
        rsp = getModemResponse(); // just flush text in buffer
        if (terminateMasterIdDetect) {
          return false;
        }
        // Flush garbage from buffer so we can wait for response text
        readBuffer.Flush();
        if (Send("\rATH\r") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        rsp = getModemResponse();
        log.DebugFormat("MasterIDToCommandMode(): Port {0} ATH 1 cmd response = '{1}'; try {2}", this, rsp, commandModeTest);
        if (rsp.EndsWith(MASTERID_OK_RSP)) {
          commandMode = true;
          break; // we already are in command mode
        }
        Thread.Sleep(TimeParameter.UniqueInstance.PppModemEscGuardMs);
        if (terminateMasterIdDetect) {
          return false;
        }
        if (Send("+") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        Thread.Sleep(50);
        if (Send("+") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        Thread.Sleep(50);
        if (Send("+") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        Thread.Sleep(TimeParameter.UniqueInstance.PppModemEscGuardMs);
        if (terminateMasterIdDetect) {
          return false;
        }
        log.DebugFormat("MasterIDToCommandMode(): ATH string send on '{0}'; try {1}", this, commandModeTest);
        readBuffer.Flush(); // Flush garbage from buffer so we can wait for response text
        if (Send("\rATH\r") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        rsp = getModemResponse();
        log.DebugFormat("MasterIDToCommandMode(): Port {0} ATH cmd 2 response = '{1}'; try {2}", this, rsp, commandModeTest);
        if (rsp.EndsWith(MASTERID_OK_RSP)) {
          commandMode = true;
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        // Exact comparison here, unlike the EndsWith above. Any extra text in the reply triggers
        // one more ATH and a fresh reply.
        if( rsp != MASTERID_OK_RSP ) {
          if( Send("\rATH\r") == 0) {
            commandMode = false;
            break; // nothing to do anymore we need to power cycle modem
          }
        if (terminateMasterIdDetect) {
          return false;
        }
        rsp = getModemResponse();
        log.DebugFormat("MasterIDToCommandMode(): Port {0} ATH cmd 3 response = '{1}'; try {2}", this, rsp, commandModeTest);
        }
      }
      // The outcome rests only on the last reply read, whichever step produced it.
      if (rsp != MASTERID_OK_RSP) {
        isMasterID = false;
      }
      log.DebugFormat("MasterIDToCommandMode(): '{0}' commandMode={1}; isMasterID={2}", this, commandMode, isMasterID);
      comPort.Handshake = Handshake.RequestToSend;
      return isMasterID;
    }

    /// <summary>
    /// Wait for peirferial device to report that its port is initialized and enter Command Mode.
    /// Ending state of this function:
    /// MasterID failed to come out of reset       => PppState.Opened
    /// MasterID detected in command mode          => PppState.Command
    /// </summary>
    private bool MasterIDWaitPowerUpAndEnterCommandMode() {
      // Works in three phases under one deadline of PppWaitPowerUpMs, set once at the start. First
      // it collects boot text until it contains the MasterID marker. Next it sends Esc twice, 50
      // ms apart, and waits for "HTTP SERVER RUNNING". Last it runs up to two CR/ATH rounds. A
      // missing marker in either of the first two phases returns false at once. The final result
      // again requires the last reply to equal the OK text exactly.
      log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): {0}", this);
      bool commandMode = false;
      bool isMasterID = false;
      int commandModeTest = 0;
      string rsp = string.Empty;
      comPort.Handshake = Handshake.None; // MasterID pulses RTS low for ~100ms after power up and we need to avoid being asleep under it

      // Lets any write still in progress finish, bounded by PppModemCmdResponseMs, before flushing
      // and listening for boot text.
      for (int i = 0; txBusy && i < TimeParameter.UniqueInstance.PppModemCmdResponseMs && !terminateMasterIdDetect; i += 10) {
        Thread.Sleep(10);
      }

      DateTime now = DateTime.Now;
      now = now.AddMilliseconds(TimeParameter.UniqueInstance.PppWaitPowerUpMs);
      log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): Waiting '{0}' from '{1}'", MASTERID_MasterId_RSP, this);
      StringBuilder bootStr = new StringBuilder();
      // Tracks the collected length only so a log line is written when new text arrives, not on
      // every 50 ms poll.
      int bootDataReceived = bootStr.Length;
      readBuffer.Flush(); // Flush garbage from buffr so we can wait for response text
      while (!isMasterID && (now.CompareTo(DateTime.Now) >= 0) &&  ! terminateMasterIdDetect) {
        Thread.Sleep(50);
        bootStr.Append(readBuffer.Read(true));
        if( bootDataReceived != bootStr.Length ) {
          bootDataReceived = bootStr.Length;
          log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' bootStr = '{1}'", this, bootStr.ToString());
        }
        // Searching the accumulated text, not each read on its own, finds the marker even when it
        // arrives split across two reads.
        if (bootStr.ToString().Contains(MASTERID_MasterId_RSP)) {
          isMasterID = true;
          log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' isMasterID = {1}", this, isMasterID);
        }
      }
      bootStr.Clear();
      if( ! isMasterID ) { // NO MasterID found
        log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' MasterID NOT FOUND! isMasterID = {1}", this, isMasterID);
        return isMasterID;
      }
      log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' Send ESC to MasterID", this);
      // we have now detected the MasterID on this port, so we send an escape
      rsp = "\x1B"; // Esc
      // The Send results are not checked here; the following wait for the server text decides
      // whether the escape worked.
      Send(rsp);
      Thread.Sleep(50);
      Send(rsp);
      log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): Wait HTTP SERVER RUNNING from '{0}' try {1}", this, commandModeTest);
      bootStr = new StringBuilder();
      bootDataReceived = bootStr.Length;
      isMasterID = false;
      // This wait reuses the same deadline as the boot wait, so whatever time phase one used is
      // not available here.
      while (!isMasterID && (now.CompareTo(DateTime.Now) >= 0) &&  ! terminateMasterIdDetect) {
        bootStr.Append(readBuffer.Read(true));
        if (bootDataReceived != bootStr.Length) {
          bootDataReceived = bootStr.Length;
          log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' bootStr = '{1}'", this, bootStr.ToString());
        }
        if (bootStr.ToString().Contains("HTTP SERVER RUNNING")) {
          isMasterID = true;
          log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' \"HTTP SERVER RUNNING\" found!", this, isMasterID);
        }
        Thread.Sleep(50);
      }
      bootStr.Clear();
      if (!isMasterID) { // NO MasterID found
        log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' \"HTTP SERVER\" text NOT FOUND! isMasterID = {1}", this, isMasterID);
        return isMasterID;
      }
      while (!commandMode && commandModeTest < 2 && ! terminateMasterIdDetect) {
        commandModeTest++;
        if (Send("\r") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        rsp = getModemResponse(); // just flush text in buffer
        if (terminateMasterIdDetect) {
          return false;
        }
        if (Send("\rATH\r") == 0) {
          commandMode = false;
          break; // nothing to do anymore we need to power cycle modem
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        rsp = getModemResponse();
        log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): Port {0} ATH cmd response = '{1}'", this, rsp);
        if (rsp.EndsWith(MASTERID_OK_RSP)) {
          commandMode = true;
        }
        if (terminateMasterIdDetect) {
          return false;
        }
        // As in MasterIDToCommandMode, a reply that is not exactly OK gets one more ATH and a
        // fresh reply.
        if ( rsp != MASTERID_OK_RSP ) {
          if( Send("\rATH\r") == 0) {
            commandMode = false;
            break; // nothing to do anymore we need to power cycle modem
          }
        if (terminateMasterIdDetect) {
          return false;
        }
        rsp = getModemResponse();
        log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): Port {0} ATH cmd response 2 = '{1}'", this, rsp);
        }
      }
      if (rsp != MASTERID_OK_RSP) {
        isMasterID = false;
      }
      log.DebugFormat("MasterIDWaitPowerUpAndEnterCommandMode(): '{0}' commandMode={1}; isMasterID={2}", this, commandMode, isMasterID);
      comPort.Handshake = Handshake.RequestToSend;
      return isMasterID;
    }

    /// <summary>
    /// Try to put device in data mode. if fails, state = PppState.Opened
    /// </summary>
    private bool MasterIDToDataMode() {
      // Works only from Command state, which DoMasterIDDetect sets just before calling this. It
      // sends the dial command, and only a reply equal to the CONNECT text moves the instance to
      // Data and opens the Lcp. The local bool of the same name hides the field inside this
      // method.
      log.DebugFormat("MasterIDToDataMode(): {0}", this);
      string rsp = string.Empty;
      if( state != PppState.Command ) {
        log.DebugFormat("MasterIDToDataMode(): MasterID not in command mode on '{0}'", this);
        return false;
      }
      if( Send("ATDT42\r") == 0) {
        log.DebugFormat("MasterIDToDataMode(): ATDT42 command send failed on '{0}'", this);
        return false;
      }
      rsp = getModemResponse();
      bool modemConnected = (rsp == MASTERID_CONNECT_RSP);
      log.DebugFormat("MasterIDToDataMode(): {0} ATDT42 cmd response {1} = '{2}'",this,modemConnected ? "OK" : "FAIL", rsp );
      if (modemConnected) {
        state = PppState.Data;
        lcp.Open();
      }
      return modemConnected;
    }

    /// <summary>
    /// Verify that its a MasterID we are connected to (in command mode)
    /// </summary>
    private bool MasterIDCommandModeVerify() {
      // Runs a fixed script in which every step must match, or the result is false. ATI and then
      // ATI0 each return true at once if the reply contains the MasterID marker, continue if it is
      // exactly OK, and fail otherwise. After that, an unknown command must give exactly ERROR,
      // "ATS2?" and "ATS0=0" must give exactly OK, and "ATS0?" must give exactly "0\r\n". A failed
      // send, or a termination request between steps, returns false.
      string rsp = string.Empty;
      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("ATI\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI cmd send failed", this);
        return false;
      }
      if (terminateMasterIdDetect) {
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI cmd response = '{1}'", this, rsp);
      if (rsp.Contains(MASTERID_MasterId_RSP)) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI cmd response is from MasterID", this);
        return true;
      } else if (rsp != MASTERID_OK_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI cmd response is NOT from MasterID", this, rsp);
        return false;
      }

      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("ATI0\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI0 cmd send failed", this);
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI0 cmd response = '{1}'", this, rsp);
      if (rsp.Contains(MASTERID_MasterId_RSP)) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI0 cmd response is from MasterID", this);
        return true;
      } else if (rsp != MASTERID_OK_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATI0 cmd response is NOT from MasterID", this);
        return false;
      }

      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("FOO\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} FOO cmd send failed", this);
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} FOO cmd response = '{1}'", this, rsp);
      if (rsp != MASTERID_ERROR_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} FOO cmd response is NOT from MasterID", this);
        return false;
      }

      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("ATS2?\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS2? cmd send failed", this);
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS2? cmd response = '{1}'", this, rsp);
      if (rsp != MASTERID_OK_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS2? cmd response is NOT from MasterID", this);
        return false;
      }

      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("ATS0=0\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0=0 cmd send failed", this);
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0=0 cmd response = '{1}'", this, rsp);
      if (rsp != MASTERID_OK_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0=0 cmd response is NOT from MasterID", this);
        return false;
      }

      if (terminateMasterIdDetect) {
        return false;
      }
      if (Send("ATS0?\r") == 0) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0? cmd send failed", this);
        return false;
      }
      rsp = getModemResponse();
      log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0? cmd response = '{1}'", this, rsp);
      if (rsp != MASTERID_ATS0_RSP) {
        log.DebugFormat("MasterIDCommandModeVerify(): Port {0} ATS0? cmd response is NOT from MasterID", this);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Thread body. It parses "port/speed/autodetect/powerup"; String.Format writes bools as
    /// "True"/"False", hence the lower-case compare. The instance is registered before Init, so
    /// ConnectMasterID can find and close it even when opening the port throws. The instance ends
    /// in Data when dialled, in Command when verified but not dialled, in Opened when not
    /// recognised, or in Closing after an exception.
    /// </summary>
    static void DoMasterIDDetect(object data) {
      string[] portString = ((string)data).Split(new char[]{'/'});
      string port = portString[0];
      int speed = Int32.Parse(portString[1]);
      bool autodetect = portString[2].ToLower() == "true";
      bool powerup = portString[3].ToLower() == "true";
      try {
        log.DebugFormat("PppMC.DoMasterIDDetect() thread START - port='{0}'; speed={1}; autod={2}; powerup={3}", port, speed, autodetect, powerup);
        PppMC newDevice = new PppMC();
        lock (openPppMCDict) {
          // If an entry for this port already exists, Add throws, and the catch then marks that
          // existing instance as Closing.
          openPppMCDict.Add(port, newDevice);
        }
        newDevice.Init(port, speed);
        bool masterIdFound;

        log.DebugFormat("PppMC.DoMasterIDDetect() Enter to command mode - port='{0}'; speed={1}; autod={2}; powerup={3}", port, speed, autodetect, powerup);
        masterIdFound = powerup ? newDevice.MasterIDWaitPowerUpAndEnterCommandMode() : newDevice.MasterIDToCommandMode();

        if (masterIdFound) {
          log.DebugFormat("PppMC.DoMasterIDDetect() Verify command mode - port='{0}'; speed={1}; autod={2}; powerup={3}", port, speed, autodetect, powerup);
          masterIdFound = newDevice.MasterIDCommandModeVerify();
        }
        // And go to Command (port detected) or Opened (port failed to be recognized)
        newDevice.state = masterIdFound ? PppState.Command : PppState.Opened;

        if (masterIdFound) {
          log.DebugFormat("PppMC.DoMasterIDDetect() Enter to data mode - port='{0}'; speed={1}; autod={2}; powerup={3}", port, speed, autodetect, powerup);
          masterIdFound = newDevice.MasterIDToDataMode();
        }
        log.DebugFormat("PppMC.DoMasterIDDetect() thread END port='{0}'; speed={1}; autod={2}; powerup={3}; cmdMode={4}", port, speed, autodetect, powerup, masterIdFound);
      }
      catch (Exception e) {
        lock (openPppMCDict) {
          if (openPppMCDict.ContainsKey(port)) {
            openPppMCDict[port].state = PppState.Closing;
          }
        }
        log.DebugFormat("DoMasterIDDetect Problem opening port {0}: {1}\n\r{2}", port, e.Message, e.StackTrace);
      }
    }

    public static PppState ComState { get { return comState; } }

    /// <summary>
    /// Detect MasterID on COM ports and put them in command mode
    /// @param portName The desired port to connect
    /// @param speed The port speed
    /// @param autodetect Whether or not to attempt "detection" on other serial ports.
    /// @param powerup If true for modem to powerup and initialize before comm.
    /// </summary>
    public static PppMC ConnectMasterID(string portName, int speed, bool autodetect, bool powerup) {
      // Builds the port list and starts one detection thread per port. It then polls every thread
      // with 20 ms joins, pausing 50 ms between passes, until no threads are left. A finished
      // thread whose instance is connected becomes the result, and other finished instances are
      // closed and disposed. Once a result exists, pending threads are told to stop. Threads still
      // running after the deadline are aborted and their instances closed. Close and Dispose can
      // throw TimeoutException, which leaves this method.
      comState = PppState.Init;
      log.DebugFormat("PppMC.ConnectMasterID('{0}', {1}, {2}, {3}) started", portName, speed, autodetect, powerup);
      List<String> portNameList = getPortNameList(portName, autodetect);
      if (portNameList.Count == 0) {
        comState = PppState.NoDevice;
      }

      Dictionary<String, Thread> threadDict = new Dictionary<string, Thread>();
      foreach (string port in portNameList) {
        comState = PppState.Opening;
        threadDict.Add(port, new Thread(PppMC.DoMasterIDDetect));
        threadDict[port].Start(String.Format("{0}/{1}/{2}/{3}", port, speed, autodetect, powerup));
      }
      // Both operands are plain bools, so the non-short-circuit & gives the same result as &&.
      if ((comState == PppState.Opening) & powerup) {
        comState = PppState.PowerUp;
      }

      PppMC detectedMasterID = null;
      // Deadline for each detection thread. For example, with PppPortOpenMs 5000 and
      // PppWaitPowerUpMs 10000 and powerup set, threads not finished after 15 s are aborted.
      DateTime timeToError = DateTime.Now;
      log.DebugFormat("ConnectMasterID 1:t0 = {0}; Now={1}; compare = {2}", timeToError, DateTime.Now, timeToError.CompareTo(DateTime.Now));
      timeToError = timeToError.AddMilliseconds(TimeParameter.UniqueInstance.PppPortOpenMs);
      log.DebugFormat("ConnectMasterID 2:t0 = {0}; Now={1}; compare = {2}", timeToError, DateTime.Now, timeToError.CompareTo(DateTime.Now));
      // in case the device is powered up, we need to wait a bit too
      if (powerup) {
        timeToError = timeToError.AddMilliseconds(TimeParameter.UniqueInstance.PppWaitPowerUpMs);
      }
      log.DebugFormat("ConnectMasterID 3:t0 = {0}; Now={1}; compare = {2}", timeToError, DateTime.Now, timeToError.CompareTo(DateTime.Now));

      while( threadDict.Count > 0) {
        foreach (string port in portNameList) {
          if (threadDict.ContainsKey(port)) {
            // We have found a device - terminate all other ports, please
            if( null != detectedMasterID) {
              lock(openPppMCDict) {
                openPppMCDict[port].TerminateMasterIdDetect = true;
              }
            }
            // A short join keeps the loop cycling through all ports, so one slow port does not
            // delay collecting results from the others.
            if (threadDict[port].Join(20)) {
              log.DebugFormat("PppMC.ConnectMasterID('{0}') DoMasterIDDetect completed,", portName, port);
              // the thread terminated correctly
              lock (openPppMCDict) {
                if (openPppMCDict.ContainsKey(port)) {
                  PppMC device = openPppMCDict[port];
					      		if( null != device ) {
                    if (device.Connected) {
                      log.DebugFormat("PppMC.ConnectMasterID('{0}') DoMasterIDDetect completed, MasterID FOUND from port {1}", portName, port);
                      detectedMasterID = device;
                    } else {
                      log.DebugFormat("PppMC.ConnectMasterID('{0}') DoMasterIDDetect completed, closing port {1}", portName, port);
                      if (device.state == PppState.Closing) {
                        comState = PppState.Closing;
                      }
                      device.Close(TimeParameter.UniqueInstance.TcpIpClosePppTimeoutMs);
                      device.Dispose();
                    }
                  }
                  // The entry is cleared and removed while the lock is held, so a later pass does
                  // not find the same port again.
                  openPppMCDict[port] = null;
                  openPppMCDict.Remove(port);
                  threadDict.Remove(port);
                }
              }
            } else {
              log.DebugFormat("ConnectMasterID 4:t0 = {0}; Now={1}; compare = {2}", timeToError, DateTime.Now, timeToError.CompareTo(DateTime.Now));
              // timed out, abort thread
              if (timeToError.CompareTo(DateTime.Now) < 0) {
                log.DebugFormat("PppMC.ConnectMasterID('{0}') DoMasterIDDetect timed out, Aborting and closing port {1}", portName, port);
                log.DebugFormat("ConnectMasterID 5:t0 = {0}; Now={1}; compare = {2}", timeToError, DateTime.Now, timeToError.CompareTo(DateTime.Now));
                threadDict[port].Abort();
                lock (openPppMCDict) {
                  if (openPppMCDict.ContainsKey(port)) {
                    openPppMCDict[port].Close(TimeParameter.UniqueInstance.TcpIpClosePppTimeoutMs);
                    openPppMCDict[port].Dispose();
                    openPppMCDict[port] = null;
                    openPppMCDict.Remove(port);
                  }
                }
                if (threadDict.ContainsKey(port)) {
                  threadDict.Remove(port);
                }
              }
            }
          }
        }
        Thread.Sleep(50);
      }
      log.DebugFormat("PppMC.ConnectMasterID('{0}') Completed {1}", portName, null == detectedMasterID ? "MasterID not found" : detectedMasterID.ToString());
      if (null != detectedMasterID) {
        // LastUsedCom lets a later call with a name starting "RECONNECT" try this port first.
        comState = PppState.Data;
        LastUsedCom = detectedMasterID.comPort.PortName;
      }
      return detectedMasterID;
    }

    /// <summary>
    /// These helpers marshal structures to or from rxBuffer, starting at rxData plus an optional
    /// offset.
    /// </summary>
    private void StructToBuffer(object aStruct) {
      Utils.StructureToByteArray(aStruct, rxBuffer, rxData);
    }

    private void StructToBuffer(object aStruct, int offset) {
      Utils.StructureToByteArray(aStruct, rxBuffer, rxData+offset);
    }

    private object StructFromBuffer(Type structType) {
      return Utils.StructFromByteArray(structType,rxBuffer,rxData);
    }

    private object StructFromBuffer(Type structType, int offset) {
      return Utils.StructFromByteArray(structType,rxBuffer,rxData+offset);
    }

    /// <summary>
    /// Reads the control header at rxData. A Configure-Request carries the peer's address, which is
    /// stored as remote and acknowledged. A Configure-Nak carries the address the peer suggests for
    /// this side, which is stored as local and requested again. A Configure-Ack needs no action
    /// here, and any other code is only logged.
    /// </summary>
    public void IpV4ProcessIpcp() {
      XcpHdr hdr = (XcpHdr)StructFromBuffer(typeof(XcpHdr));
      switch ((LcpCode)hdr.code) {
        case LcpCode.ConfigureRequest: {
          IPv4IpcpConfiguration(hdr.id, true);
          break;
        }
        case LcpCode.ConfigureNak: {
          IPv4IpcpConfiguration(hdr.id, false);
          break;
        }
        case LcpCode.ConfigureAck: {
          break;
        }
        default: {
          log.DebugFormat("IPv4ProcessIpcp cannot process {0} ({1})",(LcpCode)hdr.code,hdr.code);
          break;
        }
      }
    }

    /// <summary>
    /// Walks the options after the header by each option's own length. It continues only while a
    /// whole Ipcp structure still fits before rxDataEnd, and stops at a length below 2, so the loop
    /// always advances. Example, assuming a 4-byte header and 6-byte option: with rxDataEnd -
    /// rxData = 10, i = 4 passes the test, the option has length 6, i becomes 10 and the loop ends.
    /// </summary>
    private unsafe void IPv4IpcpConfiguration(byte id, bool remote) {
      int optionLength;
      // Options are walked by their length byte, so bytes inside an option are never taken as a type
      for(int i = Marshal.SizeOf(typeof(XcpHdr)); i <= rxDataEnd - rxData - Marshal.SizeOf(typeof(Ipcp)); i+= optionLength) {
        Ipcp conf = (Ipcp)StructFromBuffer(typeof(Ipcp), i);
        optionLength = conf.length;
        if (optionLength < 2) {
          break;
        }
        // Option type 3 is the IPCP IP-Address option, whose four address bytes follow the type
        // and length.
        if (conf.type == 0x03) {
          byte[] ipBuffer = new byte[4];
          for(int b = 0; b < 4; b+= 1) {
            ipBuffer[b] = conf.ipAddr[b];
          }
          if (remote) {
            this.remote = new IPAddress(ipBuffer);
          } else {
            local = new IPAddress(ipBuffer);
          }
        }
      }
      // The Ack is built from the stored address as a single address option, rather than by
      // echoing the peer's option list.
      if (remote) {
        IPV4IpcpSendConfiguration(LcpCode.ConfigureAck, id, remote);
      }else {
        IPv4IpcpConfigurationRequest();
      }
      // Once both addresses are known, TCP/IP is brought up with them. Later requests or Naks call
      // LayerUp again with the addresses current then.
      if ((local != null) && (this.remote != null)) {
        tcpip.LayerUp(local, this.remote);
      }
    }

    internal void IPv4Down() {
      tcpip.LayerDown();
    }

    internal void IPv4PollSend() {
      tcpip.TcpPollSend();
    }

    /// <summary>
    /// Validates, in order: the header fits in rxBuffer, IHL is at least 20 bytes, the header
    /// checksum matches and the total length covers the header and fits the buffer. Example: verLen
    /// 0x45 gives (5 &amp; 0xf) &lt;&lt; 2 = 20 bytes. ICMP is handled only when its length is no
    /// larger than IcmpV4Hdr, TCP goes to TcpIP, and other protocols are dropped.
    /// </summary>
    internal unsafe void IPv4Response(){
      if (rxData < 0 || rxData + hdrlen > rxBuffer.Length) {
        log.ErrorFormat("IPv4 packet at offset {0} exceeds receive buffer", rxData);
        return;
      }
      IPv4Hdr ipv4 = (IPv4Hdr)RxDataAsStruct(typeof(IPv4Hdr));
      int ipv4Length = (ipv4.verLen & 0xf) << 2;
      if (ipv4Length < hdrlen || rxData + ipv4Length > rxBuffer.Length) {
        log.ErrorFormat("IPv4 header length {0} invalid", ipv4Length);
        return;
      }
      // Multi-byte fields are read byte by byte, high byte first, to get network byte order
      // whatever the host order is.
      ushort chkSum = (ushort)((ipv4.chkSum.u8[0] << 8) + ipv4.chkSum.u8[1]);
      // Checksum bytes 10 and 11 are zeroed in place before recomputing, so rxBuffer keeps the
      // zeroed field after this call.
      rxBuffer[rxData+10] = 0;
      rxBuffer[rxData+11] = 0;
      ushort calcChecksum = InChksum(rxBuffer, rxData, ipv4Length);
      if(calcChecksum != chkSum){
        log.ErrorFormat("checksum {0:X} differ from calculated {1:X}",chkSum, calcChecksum);
        return;
      }
      ushort len = (ushort)((ipv4.lenTot.u8[0] << 8) + ipv4.lenTot.u8[1]);
      if (len < ipv4Length || rxData + len > rxBuffer.Length) {
        log.ErrorFormat("IPv4 total length {0} invalid", len);
        return;
      }
      switch ((IPProtocolId)ipv4.proto) {
        case IPProtocolId.IcmpV4: {
          // The ICMP data is copied into a fixed-size structure, so longer ICMP packets are logged
          // and dropped instead of being read past it.
          if (len - ipv4Length > Marshal.SizeOf(typeof(IcmpV4Hdr))) {
            log.ErrorFormat("IcmpV4 length {0} exceeds header size", len - ipv4Length);
            break;
          }
          IcmpV4Hdr icmpv = (IcmpV4Hdr)Utils.StructFromByteArray(typeof(IcmpV4Hdr), rxBuffer, rxData + ipv4Length);
          IcmpV4Resp(icmpv, len - ipv4Length);
          break;
        }
        case IPProtocolId.Tcp: {
          tcpip.TcpSegmentArrives(ipv4, rxBuffer, rxData+ipv4Length, len-ipv4Length );
          break;
        }
      }
    }

    /// <summary>
    /// Recomputes the checksum over the first length bytes of the structure with its checksum field
    /// zeroed, and drops the packet on mismatch. An echo request (type 8, code 0) is turned into a
    /// reply (type 0), given a new checksum and sent back from local to remote. An echo reply only
    /// increments the ping counter.
    /// </summary>
    private unsafe void IcmpV4Resp(IcmpV4Hdr icmpv, int length){
      MPData mpData = new MPData();
      ushort chksum = (ushort)((icmpv.chksum.u8[0] << 8) + icmpv.chksum.u8[1]);
      icmpv.chksum.u8[1] = icmpv.chksum.u8[0] = 0;
      ushort calcChksum = InChksum(icmpv, length);
      if (chksum != calcChksum) {
        log.ErrorFormat("Checksum error: in packet {0:X}, {1:X} calculated", chksum, calcChksum);
        return;
      }
      if(icmpv.type == 8 && icmpv.code == 0){
        icmpv.type = 0;
        chksum = InChksum(icmpv, length);
        icmpv.chksum.u8[0] = (byte)(chksum >> 8);
        icmpv.chksum.u8[1] = (byte)(chksum & 0xff);
        mpData.Add(icmpv);
        log.DebugFormat("IcmpV4Resp - IcmpV4 Package {0}",mpData);
        IPv4Send(IPProtocolId.IcmpV4, local, remote, mpData);
      }else if(icmpv.type == 0 && icmpv.code == 0){
        ping++;
        log.DebugFormat("IcmpV4Resp - Ping cnt tx={0} rx={1}", ping_tx, ping);
      }
    }

    /// <summary>
    /// Sends an echo request made of the bare ICMP header. The checksum covers the whole serialized
    /// structure with the field zeroed. ping_tx counts sent requests, so comparing it with ping
    /// shows lost replies.
    /// </summary>
    public unsafe void IcmpV4SendPing(){
      IcmpV4Hdr icmpv = new IcmpV4Hdr();
      MPData mpData = new MPData();
      icmpv.type = 8;
      icmpv.code = 0;
      icmpv.chksum.u16 = 0;
      ushort chksum = InChksum(icmpv);
      icmpv.chksum.u8[0] = (byte)(chksum >> 8);
      icmpv.chksum.u8[1] = (byte)(chksum & 0xff);
      mpData.Add(icmpv);
      ping_tx++;
      log.DebugFormat("IcmpV4SendPing - Ping cnt tx={0} rx={1}", ping_tx, ping);
      IPv4Send(IPProtocolId.IcmpV4, local, remote, mpData);
    }

    /// <summary>
    /// Increments the Lcp's shared ID and wraps it to one byte: an ID of 255 becomes 0.
    /// </summary>
    internal void IPv4IpcpConfigurationRequest() {
      int id = lcp.ID = (lcp.ID + 1) & PppAddr;
      IPV4IpcpSendConfiguration(LcpCode.ConfigureRequest,id,false);
    }

    /// <summary>
    /// Builds a header and one IP-Address option of length 6. The header length field is the size
    /// of both, high byte first. The address is this side's or the peer's, chosen by the flag, and
    /// is four zero bytes while still unknown. The packet is framed and sent by the Lcp under the
    /// IPCP protocol number.
    /// </summary>
    private unsafe void IPV4IpcpSendConfiguration(LcpCode code,int id, bool remote) {
      XcpHdr xhdr = new XcpHdr();
      Ipcp ipcp = new Ipcp();
      MPData mpData = new MPData();
      xhdr.code = (byte)code;
      xhdr.id = (byte)id;
      ipcp.type = 0x03;
      ipcp.length = 0x06;
      int length = Marshal.SizeOf(xhdr) + Marshal.SizeOf(ipcp);
      xhdr.length[0] = (byte)(length >> 8);
      xhdr.length[1] = (byte)(length & 0xff);
      IPAddress address = remote ? this.remote : local;
      byte[] ipAddrBytes;
      if(address == null){
        ipAddrBytes = new byte[4];
      }else{
        ipAddrBytes = address.GetAddressBytes();
      }
      for (int i = 0; i < 4; i += 1) {
        ipcp.ipAddr[i] = ipAddrBytes[i];
      }
      mpData.Add(xhdr);
      mpData.Add(ipcp);
      lcp.PppSendPacket(PppIpcp, mpData);
    }

    /// <summary>
    /// Builds a 20-byte header without options: version 4, IHL 5, total length = payload + 20,
    /// identification from sendId, TTL 0x10, and the checksum computed with its field zeroed.
    /// Example: a 40-byte payload gives total 60, written as 0x00 0x3C. The header is put in front
    /// of the payload and handed to the Lcp as an IP packet.
    /// </summary>
    internal unsafe void IPv4Send(IPProtocolId protocol, IPAddress src, IPAddress dst, MPData mpData) {
      IPv4Hdr ipv4 = new IPv4Hdr();
      ipv4.verLen = 0x40; // version 4
      ipv4.verLen |= 0x5; // header size
      ipv4.srvcTyp = 0; // normal service
      int length = mpData.TotalLength + hdrlen;
      ipv4.lenTot.u8[0] = (byte)(length >> 8);
      ipv4.lenTot.u8[1] = (byte)(length & 0xff);
      sendId += 10;
      ipv4.ident.u8[0] = (byte)(sendId >> 8);
      ipv4.ident.u8[1] = (byte)(sendId & 0xff);
      // 0x40 in the first flags byte sets Don't Fragment, with a fragment offset of zero.
      ipv4.flgOfs.u8[0] = 0x40;
      ipv4.flgOfs.u8[1] = 0x00;
      ipv4.ttl = 0x10;
      ipv4.proto = (byte)protocol;
      ipv4.src.IPAddress = src;
      ipv4.dst.IPAddress = dst;
      ipv4.chkSum.u16 = 0;
      ushort internetHeaderChksum = InChksum(ipv4, hdrlen);
      ipv4.chkSum.u8[0] = (byte)(internetHeaderChksum >> 8);
      ipv4.chkSum.u8[1] = (byte)(internetHeaderChksum & 0xff);
      mpData.Insert(ipv4);
      lcp.PppSendPacket(PppIp, mpData);
    }


    [System.CLSCompliant(false)]
    public static UInt16 InChksum(byte[] buffer, int offset, int len) {
      uint sum = 0;
      int dataLen = len & -2;
      int i = 0;
      while (i < dataLen){
        sum += ((uint)buffer[i+offset] << 8) + buffer[i+offset+1];
        i += 2;
      }
      if (len % 2 == 1){
        sum += (uint)buffer[offset + len - 1] << 8;
      }
      while (sum >> 16 != 0){
        sum = (sum >> 16) + (sum & 0x00ffff);
      }
      return (ushort)~sum;
    }

    [System.CLSCompliant(false)]
    public static UInt16 InChksum(object obj, int length) {
      return InChksum(Utils.ByteArrayFromStructure(obj), 0, length);
    }

    [System.CLSCompliant(false)]
    public static UInt16 InChksum(object obj) {
      // Checksums the entire serialized structure.
      var tmp = Utils.ByteArrayFromStructure(obj);
      return InChksum(tmp, 0, tmp.Length);
    }

    /// <summary>
    /// State attached to each asynchronous write, used only to describe the packet in the
    /// completion log. It copies the sent bytes, so later changes to the caller's buffer do not
    /// affect what gets logged.
    /// </summary>
    private class WriteInfo{
      private byte[] buffer;
      private int offset;
      private int length;
      private int packet;
      private static int packetCount = 0;

      public WriteInfo(byte[] buffer, int offset, int length){
        this.buffer = new byte[length];
        Array.Copy(buffer, offset, this.buffer, 0, length);
        this.offset = offset;
        this.length = length;
        packet = packetCount++;
      }

      public override string ToString(){
        return string.Format("Packet #{0}, offset={1} length={2}\r\n{3}",
                packet,
                offset,
                length,
                Utils.HexDump(this.buffer,0,length)
              );
      }
    }

  }
}
