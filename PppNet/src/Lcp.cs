/*
 * Runs a PPP Link Control Protocol state machine on top of flag-delimited, escaped byte framing.
 * PppReceive unescapes incoming bytes into the shared receive buffer of the PppMC object. On a
 * closing flag with a good FCS it dispatches the frame by protocol, and LCP frames, like the local
 * open and up events, become LcpCode values. These are queued and handled one at a time on the
 * worker thread of LcpCodeQueue. That thread maps each code to an LcpEvent, looks up a Transition
 * in the static table by event and current state, stores the next state and runs its actions,
 * which build replies as MPData and send them through PppSendPacket.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

using log4net;

namespace PppNet
{
	/// <summary>
	/// Moves LCP code handling onto one dedicated worker thread: producers enqueue under a lock and
	/// signal an auto-reset event, and the worker drains the queue, calling Lcp._ProcessCode for
	/// each code until it dequeues a null, which ends the loop.
	/// </summary>
	internal class LcpCodeQueue: IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(LcpCodeQueue));


		/// <summary>
		/// Auto-reset event that wakes the worker; a Set made while the worker is not waiting stays
		/// signalled, so an enqueue between the worker's empty check and its WaitOne is not lost.
		/// </summary>
		private EventWaitHandle wh;
		private Thread worker;
		private object locker;
		/// <summary>
		/// Pending codes, guarded by locker; a null entry is the stop request queued by Dispose.
		/// </summary>
		private Queue<LcpCode?> tasks;

		private Lcp lcp;


		internal LcpCodeQueue(Lcp lcp)
		{
			wh = new AutoResetEvent(false);
			locker = new Object();
			tasks = new Queue<LcpCode?>();

			this.lcp = lcp;
			worker = new Thread(Work);
			worker.Name = "LcpCodeQueue:Work";
			worker.Start();
		}


		/// <summary>
		/// Signals after releasing the lock; the worker rechecks the count under the lock and keeps
		/// dequeuing until empty, so one pending signal covers several codes queued before it
		/// wakes.
		/// </summary>
		internal void EnqueueTask(LcpCode? code)
		{	lock (locker)
			{	tasks.Enqueue(code);
			}
			wh.Set();
		}


		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Queues the null stop marker behind any pending codes, so those are processed first, then
		/// waits in Join for the worker to exit before closing the event; this must not run on the
		/// worker thread, since Join would then wait on itself.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{	if (disposing)
			{// Release managed resources
				// Stop our so busy thread ;)
				EnqueueTask(null);
				worker.Join();
				worker = null;
				
				wh.Close();
				wh = null;
			}
		}

		#endregion

		// Loop takes tasks off the queue and executes them.
		void Work()
		{	while(true)
			{	LcpCode? code = null;
				// Only the dequeue happens under the lock; the code is processed outside it, so
				// producers are not held up while a transition runs.
				lock (locker)
				{	if (tasks.Count > 0)
					{	// Retrieve the task.
						code = tasks.Dequeue();
						if (code == null)
						{	// We're being told to exit.
							break;
						}
					}
				}
				// A null here means the queue was empty, because a dequeued null already left the
				// loop, so the thread sleeps until the next signal.
				if (code != null)
				{	lcp._ProcessCode((LcpCode)code);
				}
				else
				{
					wh.WaitOne();
				}
			}
		}
	}


	/// <summary>
	/// One cell of the LCP state table: either no transition (built with state -1) or a next state
	/// plus the actions to run in order. The integer is cast straight to LcpState, so it must equal
	/// that enum's numeric value.
	/// </summary>
	internal class Transition
	{
		private bool				transition;
		private LcpState				nextState;
		private LcpAction[]				actions;


		public Transition(int state)
		{
			if (state == -1)
			{
				transition = false;
			}
			else
			{
				transition = true;
				nextState = (LcpState)state;
				actions = new LcpAction[0];
			}
		}

		/// <summary>
		/// Parses comma-separated LcpAction names with Enum.Parse, which matches case exactly and
		/// throws for a name the enum lacks; spaces are not trimmed, so "irc, scr" or an empty
		/// string also throws, and because the table is static, such a throw surfaces when
		/// TransitionTable is first used.
		/// </summary>
		public Transition(int state, string parameterString)
		{
			if (state == -1)
			{	transition = false;
			}
			else
			{	transition = true;
				nextState = (LcpState)state;

				string[] paramStrings = parameterString.Split(new char[] { ',' });
				actions = new LcpAction[paramStrings.Length];
				for (int i = 0; i < paramStrings.Length; ++i)
				{	actions[i] = (LcpAction)Enum.Parse(typeof(LcpAction), paramStrings[i]);
				}
			}
		}

		internal Transition(int state, params LcpAction[] acts)
		{
			if (state == -1)
			{
				transition = false;
			}
			else
			{
				transition = true;
				nextState = (LcpState)state;
	
				// Cloned so that later changes to the caller's array cannot alter this transition.
				actions = (LcpAction[])acts.Clone();
			}
		}


		/// <summary>
		/// Always has a next state; an enum argument has no -1 sentinel.
		/// </summary>
		internal Transition(LcpState state, params LcpAction[] acts)
		{
			transition = true;
			nextState = state;

			actions = (LcpAction[])acts.Clone();
		}

		internal bool HasNextState
		{
			get
			{
				return transition;
			}
		}


		/// <summary>
		/// Throws when HasNextState is false, so callers test HasNextState first, as _ProcessCode
		/// does.
		/// </summary>
		internal LcpState NextState
		{
			get
			{
				if (transition)
				{
					return nextState;
				}
				throw new ArgumentException("The transition has no next state");
			}
		}


		internal LcpAction[] Actions
		{
			get
			{
				if (transition)
				{
					return actions;
				}
				throw new ArgumentException("The transition has no actions");
			}
		}


		/// <summary>
		/// For next state S with actions irc,scr this gives "Next state S,action 0: irc,action 1:
		/// scr".
		/// </summary>
		public override string ToString()
		{
			if (transition == false)
			{
				return "No transition";
			}
	
			StringWriter sw = new StringWriter();
			sw.Write("Next state {0}", nextState);
			for (int i = 0; i < actions.Length; ++i)
			{
				sw.Write(",action {0}: {1}", i, actions[i]);
			}
			return sw.ToString();
		}
	}


	/// <summary>
	/// Holds one link's LCP state and negotiated framing options, and performs both the
	/// state-machine actions and the low-level frame receive, escape and send on the PppMC buffers.
	/// </summary>
	internal class Lcp: IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Lcp));


		/// <summary>
		/// Instance field, but it only wraps the static array, so every Lcp uses the same
		/// transitions.
		/// </summary>
		private TransitionTable			stateTransition = new TransitionTable();
		private PppMC			ppp;
		private LcpState				state;
		/// <summary>
		/// Identifier put in the next outgoing LCP header: new requests advance it modulo 256,
		/// while replies copy the identifier of the received packet.
		/// </summary>
		private int						id;
		/// <summary>
		/// Read by PppEscape together with accmTmp_JUST_A_CONSTANT to decide whether bytes below
		/// 0x20 are escaped; Open clears both.
		/// </summary>
		private bool					configuring_JUST_A_CONSTANT;
		private bool					accmTmp_JUST_A_CONSTANT;
		/// <summary>
		/// Set when the peer's Configure-Request carries option 8 or 7 respectively; PppSendPacket
		/// then drops the address/control bytes or the protocol high byte for frames where it
		/// allows that.
		/// </summary>
		private bool					addressCtrlFieldCompression;
		private bool					protocolFieldCompression;

		/// <summary>
		/// Four bytes sent as the payload of each Echo-Reply.
		/// </summary>
		private byte[]					magicNr;
		/// <summary>
		/// Option bytes copied from the last Configure-Request and replayed by SendConfigureAck;
		/// confLen counts the valid bytes and is capped at 255, inside the 256-byte array.
		/// </summary>
		private byte[]					confAck;
		private int						confLen;

		private LcpCodeQueue queue;

		/// <summary>
		/// Taken around the write of state in _ProcessCode.
		/// </summary>
		private object locker;


		/// <summary>
		/// Creating the queue starts its worker thread at once.
		/// </summary>
		public Lcp(PppMC ppp)
		{
			this.ppp = ppp;
			state = LcpState.Initial;
			magicNr = new byte[4];
			confAck = new byte[256];

			queue = new LcpCodeQueue(this);

			locker = new Object();

			log.DebugFormat("new Lcp(ppp={1})={0} state={2}", this, ppp, state);
		}


		public int ID
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		/// <summary>
		/// Same as Dispose: stops the worker, after which ProcessCode drops codes because queue is
		/// null.
		/// </summary>
		public void Close()
		{
			Dispose();
		}

		public LcpState State
		{
			get
			{
				return state;
			}
		}


		#region IDisposable Members

		public void Dispose()
		{	Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;
		/// <summary>
		/// Only the queue is released; the disposed flag turns repeat calls into no-ops, while a
		/// call with disposing false does nothing and leaves the flag unset.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{	// Free other managed objects that implement
					// IDisposable only
					if (queue != null)
					{	queue.Dispose();
						queue = null;
					}

					disposed = true;
				}
			}
		}

		#endregion


		public override string ToString()
		{
			return String.Format("Lcp {0} on {1}", id, ppp);
		}

		/// <summary>
		/// Runs one table action; any LcpAction value without a case here does nothing.
		/// </summary>
		private void Action(LcpAction action)
		{
			switch(action)
			{
				case LcpAction.tlu:
					ThisLayerUp();
					break;
				case LcpAction.tld:
					ThisLayerDown();
					break;
				case LcpAction.tls:
					ThisLayerStarted();
					break;
				case LcpAction.tlf:
					ThisLayerFinished();
					break;
				case LcpAction.irc:
					InitializeRestartCount();
					break;
				case LcpAction.zrc:
					ZeroRestartCount();
					break;
				case LcpAction.scr:
					SendConfigureRequest();
					break;
				case LcpAction.sca:
					SendConfigureAck();
					break;
				case LcpAction.scn:
					SendConfigureNak();
					break;
				case LcpAction.str:
					SendTerminateRequest();
					break;
				case LcpAction.sta:
					SendTerminateAck();
					break;
				case LcpAction.scj:
					SendCodeReject();
					break;
				case LcpAction.ser:
					SendEchoReply();
					break;
			}
		}

		/// <summary>
		/// Entry point for codes from packet receive, Open and ThisLayerStarted; it only enqueues,
		/// so the transition runs later on the worker thread and State does not change before this
		/// returns.
		/// </summary>
		internal void ProcessCode(LcpCode code)
		{
			if (queue != null)
			{
				queue.EnqueueTask(code);
			}
		}

		// WARNING! _ProcessCode is executed on a
		// seperate thread
		// so remember to make proper locking of shared variables
		internal void _ProcessCode(LcpCode code)
		{
			// Convert into an LCP event
			LcpEvent			eventMessage;

			// Local PPP_e* codes and received packet codes both become LCP events. Only
			// Configure-Request needs the packet to choose RCR+ or RCR-. Nak and Reject share RCN,
			// and Echo-Request, Echo-Reply and Discard-Request all map to RXR, whose Opened cell
			// sends an Echo-Reply.
			switch(code)
			{
				case LcpCode.PPP_eUp:
					eventMessage = LcpEvent.Up;
					break;
				case LcpCode.PPP_eDown:
					eventMessage = LcpEvent.Down;
					break;
				case LcpCode.PPP_eOpen:
					eventMessage = LcpEvent.Open;
					break;
				case LcpCode.PPP_eClose:
					eventMessage = LcpEvent.Close;
					break;
				case LcpCode.PPP_eTOpl:
					eventMessage = LcpEvent.TOpl;
					break;
				case LcpCode.PPP_eTOmi:
					eventMessage = LcpEvent.TOmi;
					break;
				case LcpCode.ConfigureRequest:
					// Parses the options from the PppMC receive buffer as it stands when this code
					// is dequeued, not when it was enqueued.
					eventMessage = PppConfigureRequest();
					break;
				case LcpCode.ConfigureAck:
					eventMessage = LcpEvent.RCA;
					break;
				case LcpCode.ConfigureNak:
				case LcpCode.ConfigureReject:
					eventMessage = LcpEvent.RCN;
					break;
				case LcpCode.TerminateRequest:
					eventMessage = LcpEvent.RTR;
					break;
				case LcpCode.TerminateAck:
					eventMessage = LcpEvent.RTA;
					break;
				case LcpCode.CodeReject:
					eventMessage = LcpEvent.RXJpl;
					break;
				case LcpCode.ProtocolReject:
					eventMessage = LcpEvent.RXJmi;
					break;
				case LcpCode.EchoRequest:
				case LcpCode.EchoReply:
				case LcpCode.DiscardRequest:
					eventMessage = LcpEvent.RXR;
					break;
				default:
					eventMessage = LcpEvent.RUC;
					break;
			}


			// State Variables
			LcpState			currentState;

			// Snapshot used both for the table lookup and in the log line after the state has
			// changed.
			currentState = state;


			// Get the transition based on event and current state
			Transition			transition;
			// The integer values of LcpEvent and LcpState must match the table's row and column
			// order; for example, Open in Closed gives next state 6 with irc,scr.
			transition = stateTransition[eventMessage, currentState];


			if (transition.HasNextState)
			{	// Set new state
				lock (locker)
				{	state = transition.NextState;
				}

				log.DebugFormat("Lcp'{0}'._ProcessCode({1}){1} state:{2} -> {3}", this, code, currentState, state);

				// Find and execute actions for transition
				foreach (LcpAction action in transition.Actions)
				{
					// Actions run in table order after the state is updated, so a code queued by
					// an action, such as tls, is handled against the new state.
					Action(action);
				}
			}
			else
			{
				// A -1 cell means the event is not expected in that state; the code is logged and
				// the state stays unchanged.
				log.ErrorFormat("Invalid transition, code={0}, currentState={1}, eve={2}", code, currentState, eventMessage);
			}
		}


		/// <summary>
		/// Reached on entry to state 9 (Opened) through the tlu action, and starts IPCP negotiation
		/// on the PppMC object.
		/// </summary>
		private void ThisLayerUp()
		{
			ppp.IPv4IpcpConfigurationRequest();
		}

		private void ThisLayerDown()
		{
			ppp.IPv4Down();
		}

		/// <summary>
		/// Feeds PPP_eUp back through the queue: after Open in Initial moves to Starting with tls,
		/// this Up moves Starting to state 6 with irc,scr.
		/// </summary>
		private void ThisLayerStarted()
		{	// Tell our self that we're Lowerlayers are Up
			ProcessCode(LcpCode.PPP_eUp);
		}

		private void ThisLayerFinished()
		{
		}

		private void InitializeRestartCount()
		{
		}


		private void ZeroRestartCount()
		{
		}


		private void SendConfigureRequest()
		{
			MPData mpData = new MPData();

			// Copy the packet to the new packet
			byte[] copy = ppp.GetSliceFromRxData(0, 0);

			mpData.Add(copy);

			// New request, so the identifier advances and wraps to one byte; for example, 255
			// becomes 0.
			id = (id+1) & 0x0ff;
			Send(LcpCode.ConfigureRequest, mpData);
		}

		/// <summary>
		/// Echoes the option bytes saved by PppConfigureRequest and reuses the received packet's
		/// identifier, so the Ack matches its request.
		/// </summary>
		private void SendConfigureAck()
		{	MPData mpData = new MPData();

			// Copy the packet to the new packet
			byte[] copy = new byte[confLen];
			Array.Copy(confAck, 0, copy, 0, confLen);

			mpData.Add(copy);

			id = ppp.RxDataAsId();
			Send(LcpCode.ConfigureAck, mpData);
		}

		private void SendConfigureNak()
		{
		}

		private void SendTerminateRequest()
		{
			MPData mpData = new MPData();

			// Copy the packet to the new packet
			byte[] data = ppp.GetSliceFromRxData(0, 0);

			mpData.Add(data);

			// New request, so the identifier advances modulo 256.
			id = (id+1) & 0x0ff;
			Send(LcpCode.TerminateRequest, mpData);
		}

		private void SendTerminateAck()
		{
			MPData mpData = new MPData();

			// Copy the packet to the new packet
			byte[] data = ppp.GetSliceFromRxData(0,0);

			mpData.Add(data);

			// Reply, so it carries the identifier of the received Terminate-Request.
			id = ppp.RxDataAsId();
			Send(LcpCode.TerminateAck, mpData);
		}

		private void SendCodeReject()
		{	MPData mpData = new MPData();

			// Copy the packet to the new packet
			int length = ppp.RxDataEnd - ppp.RxData;
			// From RxData, which PppProtocol set just past the protocol field, to RxDataEnd, which
			// excludes the FCS; this is the received LCP packet sent back as the reject body.
			byte[] copy = ppp.GetSliceFromRxData(0, length);

			mpData.Add(copy);

			id = (id+1) & 0x0ff;
			Send(LcpCode.CodeReject, mpData);
		}

		private void SendEchoReply()
		{	MPData mpData = new MPData();

			// Copy the packet to the new packet
			byte[] copy = new byte[4];
			Array.Copy(magicNr, 0, copy, 0, 4);

			mpData.Add(copy);

			// Reply, so it takes the received packet's identifier.
			id = ppp.RxDataAsId();
			Send(LcpCode.EchoReply, mpData);
		}

		/// <summary>
		/// Sent directly as an LCP Protocol-Reject from the receive path, bypassing the queue and
		/// the state machine.
		/// </summary>
		internal void PppSendProtocolReject(int protocol)
		{
			MPData mpData = new MPData();

			// Construct the rejected protocol part
			byte[] rejectedProtocol = new byte[2];
			// The rejected protocol goes first, big-endian; for example, 0x8057 gives 0x80 then
			// 0x57, followed by the rejected packet's data.
			rejectedProtocol[0] = (byte)(protocol >> 8);
			rejectedProtocol[1] = (byte)protocol;

			mpData.Add(rejectedProtocol);


			// Copy the rejected packet to the new packet
			int length = ppp.RxDataEnd - ppp.RxData;
			byte[] copy = ppp.GetSliceFromRxData(0, length);

			mpData.Add(copy);

			id = (id+1) & 0x0ff;
			Send(LcpCode.ProtocolReject, mpData);
		}


		/// <summary>
		/// Walks the option list of the received Configure-Request and returns RCR+ only if every
		/// option passes, copying each option's bytes into confAck. An MRU option, a magic number
		/// that is short or zero, an unknown type or a bad length makes it RCR-. Options 2, 3 and 4
		/// pass unchecked. Options 7 and 8 switch on compression even if another option rejects the
		/// request.
		/// </summary>
		LcpEvent PppConfigureRequest()
		{
			LcpEvent lcpEvent = LcpEvent.RCRpl;	// RCR+ until proven otherwise
			// Reset for each request, so confAck holds only this request's options.
			confLen = 0;

			// Options processing starts here.
			// 0 -> Reserved
			// 1 -> Max Receive Unit
			// 2 -> Async Control Character Map
			// 3 -> Authentication Protocol
			// 4 -> Quality protocol
			// 5 -> Magic number
			// 7 -> Protocol field compression
			// 8 -> Address and control field compression

			int rxDataBegin = ppp.RxData;

			// Needs at least the 4-byte code, identifier and length header; anything shorter is
			// RCR-.
			if (rxDataBegin < 0 || rxDataBegin + 4 > ppp.RxDataEnd)
			{	return LcpEvent.RCRmi;
			}

			// Big-endian length of the whole LCP packet including its header; for example, 0x00
			// 0x0E gives 14, leaving 10 option bytes after the header.
			int cfgLen = (ppp.RxBuffer[rxDataBegin+2] << 8) + ppp.RxBuffer[rxDataBegin+3];

			// A declared length past the received data is clipped to what was received.
			int rxDataEnd = rxDataBegin + cfgLen;
			if (rxDataEnd > ppp.RxDataEnd)
			{	rxDataEnd = ppp.RxDataEnd;
			}

			rxDataBegin += 4; //Skip LCP preamble

			// Each option needs at least its type and length bytes.
			while(rxDataBegin + 2 <= rxDataEnd)
			{
				//4.2 Configuration Option Format

				int optCode	= ppp.RxBuffer[rxDataBegin];
				// The option length includes its own type and length bytes.
				int optLen	= ppp.RxBuffer[rxDataBegin+1];

				// A length below 2 would stall or step backwards, and one past the end would read
				// beyond the packet; either ends parsing as RCR-.
				if (optLen < 2 || rxDataBegin + optLen > rxDataEnd)
				{	lcpEvent = LcpEvent.RCRmi;  // RCR-
					break;
				}


				switch(optCode)
				{
					case 1:	// MRU... Why should we care?
						lcpEvent = LcpEvent.RCRmi;  // RCR-
						break;

					case 5: // Magic Number
						// BitConverter reads the four value bytes in host byte order, which does
						// not affect the test against zero.
						if (optLen >= 6 && BitConverter.ToInt32(ppp.RxBuffer, rxDataBegin+2) != 0)
						{	break;
						}

						lcpEvent = LcpEvent.RCRmi;  // RCR-
						break;

					case 7:	// Protocol Field compression
						protocolFieldCompression = true;
						break;

					case 8: // Address and control field compress
						addressCtrlFieldCompression = true;
						break;


					default:// We simply don't understand this protocol
							// so we should send the CONFIGURE-ACK negating
							// this... Muhaha!
						lcpEvent = LcpEvent.RCRmi;  // RCR-
						break;

					case 2: // ACCM
						break;
					case 3: // AUTH
						break;
					case 4: // QUALITY
						break;
				}

				// Copies the option even when it made the request RCR-, stopping once confLen
				// reaches 255.
				for(int count = 0; (count < optLen && confLen < 255); ++count)
				{
					confAck[confLen++] = ppp.RxBuffer[rxDataBegin + count];
				}


				// Skip to next LCP
				rxDataBegin += optLen;
			}

			return lcpEvent;
		}

		/// <summary>
		/// Resets the identifier, state, negotiated options and buffers, and clears Local and
		/// Remote on the PppMC object before queuing PPP_eOpen, which in Initial runs tls and moves
		/// to Starting.
		/// </summary>
		internal void Open()
		{
			ID = 0;

			state = LcpState.Initial;

			configuring_JUST_A_CONSTANT = false;
			accmTmp_JUST_A_CONSTANT = false;
			addressCtrlFieldCompression = false;
			protocolFieldCompression = false;

			magicNr = new byte[4];
			confAck = new byte[256];
			confLen = 0;

			ppp.Local = null;
			ppp.Remote = null;

			ProcessCode(LcpCode.PPP_eOpen);
		}

		// note: returns bool; true means we have a whole new packet ready for inspection.
		internal bool PppReceive(byte ch)   /* Character received */
		{
			/*
			 * Assume chars are received in order, so unframe them.
			 */

			if (ch == PppMC.PppFlag)
			{
				// The byte count is taken and the write index reset first, so the next frame
				// starts at 0 whatever happens below.
				int cnt = ppp.RxBufferWi;
				ppp.RxBufferWi = 0;
				if (cnt > 3)
				{	ppp.RxDataEnd = cnt - PppMC.PppFcsSize;

					ushort recdFcs;
					// An FCS run over the data plus its two received FCS bytes yields the fixed
					// good value when the frame is intact; RxDataEnd above already excludes those
					// two bytes.
					if ((recdFcs = Crc102.PppFcs16(PppMC.CrcInit, ppp.RxBuffer, 0, cnt)) == PppMC.CrcGood)
					{
						PppPacketProcess();				/* Process it */
					}
					else
					{
						log.ErrorFormat("Packet built, not right fcs16: is {0:x}, should be {1:x}", recdFcs, PppMC.CrcGood);
					}

					// True for every frame longer than 3 bytes, including one dropped for a bad
					// FCS.
					return true;
				}
				else
				{
					// stays silent!
					// because... in Linux sync mode : "It is quite common to get a bunch of IDLE-FLAG bytes receieved at the same time".
					// Particularily on openSUSE 11.3 and Ubuntu 10.04
					// dont want log files filled up with errors.
				}
			}
			else if (ch == PppMC.PppEsc)
			{
				// The escape byte itself is not stored; it only marks the next byte to be XORed.
				ppp.RxEsc = true;
			}
			else 
			{
				if (ppp.RxEsc)
				{
					ppp.RxEsc = false;
					ch ^= PppMC.PppXor;
				}
				// Bytes beyond the buffer's capacity are dropped without notice.
				if  (ppp.RxBufferWi < ppp.RxBuffer.Length)
				{   ppp.RxBuffer[ppp.RxBufferWi++] = ch;
				}
			}

			return false;
		}

		/// <summary>
		/// Writes ch at txBufferWi, or an escape byte then ch XOR PppXor for flag and escape bytes,
		/// and for control bytes when either ACCM flag is set; txBufferWi advances by one or two,
		/// so the buffer needs room for two bytes per input byte.
		/// </summary>
		internal void PppEscape(byte ch, byte[] buffer, ref int txBufferWi)
		{	if (ch == PppMC.PppFlag || ch == PppMC.PppEsc ||
			    (ch < 0x20 && (configuring_JUST_A_CONSTANT || accmTmp_JUST_A_CONSTANT)))
			{	buffer[txBufferWi++] = PppMC.PppEsc;
				buffer[txBufferWi] = (byte)(ch ^ PppMC.PppXor);
			}
			else
			{	buffer[txBufferWi] = ch;
			}
			txBufferWi++;
		}

		internal void PppSendPacket(int protocol, MPData mpData)
		{
			// Calculate some lengths
            ushort			fcs = PppMC.CrcInit;

			byte[] outgoingBuffer = new byte[3018];
			
			// txBufferWi keeps track of which index to write to
			int txBufferWi = 4;	// Add some space for the sending thread
			// localLength counts the unescaped address/control and protocol bytes written after
			// the opening flag.
			int localLength = 0;
			int mpLength = 0;

			// The opening flag sits at index 3; indices 0 to 2 are never sent, because the send
			// starts at txBufferWi-1.
			outgoingBuffer[txBufferWi-1] = PppMC.PppFlag;

			/* Check address/control compression */
			if (addressCtrlFieldCompression == false || protocol == (int)PppMC.PppLcp)
			{
				// LCP frames always carry address and control bytes, even after compression was
				// negotiated.
				outgoingBuffer[txBufferWi]   = PppMC.PppAddr;
				outgoingBuffer[txBufferWi+1] = PppMC.PppCtrl;
				localLength += 2;
			}
		
			/* Check protocol compression */
			if (protocolFieldCompression == false || (protocol == (int)PppMC.PppLcp) || (protocol == (int)PppMC.PppIpcp))
			{
				// The high byte is omitted only with protocol compression on and for protocols
				// other than LCP and IPCP; 0x0021 then goes out as the single byte 0x21.
				outgoingBuffer[txBufferWi+localLength++] = (byte)(protocol >> 8);
			}
			outgoingBuffer[txBufferWi+localLength++] = (byte)(protocol);


			// Calc the fcs
			fcs = Crc102.PppFcs16(fcs, outgoingBuffer, txBufferWi, localLength);
			
			// foreach next part of mpData
			foreach(byte[] part in mpData.Multipart)
			{	fcs = Crc102.PppFcs16(fcs, part, 0, part.Length);
				mpLength += part.Length;
			}

			// Complete fcs
			fcs ^= 0xFFFF;

			/* Send the packet */
			int mru = PppMC.PppMaxData;

			// The payload starts right after the header; escaping makes index run ahead of the
			// unescaped byte count.
			int index = txBufferWi + localLength;

			foreach(byte[] part in mpData.Multipart)
			{	// Copy, but take MRU into account
				int length = part.Length;
				if (length > mru)
				{	length = mru;
				}

				// mru is one payload budget shared by all parts; for example, parts of 4 and 10
				// bytes with a budget of 12 send 4, then 8.
				mru -= length;

				// For all the characters that make up the packet
				for(int i = 0; i < length; ++i)
				{	// Translate specialcharacters
					PppEscape(part[i], outgoingBuffer, ref index);
				}
			}

			// The FCS goes out low byte first and is escaped like the payload.
			PppEscape((byte)(fcs & 0x00ff), outgoingBuffer, ref index);
			PppEscape((byte)(fcs >> 8), outgoingBuffer, ref index);


			outgoingBuffer[index] = PppMC.PppFlag;


			// The length index - txBufferWi + 2 counts the opening flag at 3, the bytes from 4 to
			// index-1 and the closing flag at index.
			ppp.Send(outgoingBuffer, txBufferWi-1, index - txBufferWi + 2);
		}


		/// <summary>
		/// Runs on the receiving thread with the PppMC IP semaphore held, released in finally even
		/// if a handler throws. PppProtocol runs first because it sets ppp.RxData past the protocol
		/// field, where the handlers and rejects start reading.
		/// </summary>
		internal void PppPacketProcess()
		{	try
			{	
				ppp.WaitIpSemaphore();

				ushort protocol = (ushort)PppProtocol();

				switch (protocol)
				{
					case PppMC.PppIpcp:
						ppp.IpV4ProcessIpcp();
						break;

					case PppMC.PppIp:
						ppp.IPv4Response();
						break;

					case PppMC.PppLcp:
						PppProcessLcp();
						break;

					default:
						// Reject the protocol..
						PppSendProtocolReject(protocol);
						break;
				}
			}
			finally
			{	ppp.ReleaseIpSemaphore();
			}
		}


		/// <summary>
		/// Only the code byte is used here; the worker reads the packet again when the queued code
		/// is handled.
		/// </summary>
		private void PppProcessLcp()
		{
			LcpHdr hdr = (LcpHdr)ppp.RxDataAsStruct(typeof(LcpHdr));

			ProcessCode((LcpCode)hdr.code);
		}


		private void Send(LcpCode code, MPData mpData)
		{	// calc total length of message
			// The header length counts the marshalled header plus all parts and is split
			// big-endian into two bytes.
			int length = mpData.TotalLength;

			// Create packet hdr
			LcpHdr hdr = new LcpHdr();
			hdr.code = (byte)code;
			hdr.id = (byte)id;

			length += Marshal.SizeOf(hdr);

			hdr.lengthMsb = (byte)(length >> 8);
			hdr.lengthLsb = (byte)(length & 0x00ff);

			byte[] hdrAsByteArray = Utils.ByteArrayFromStructure(hdr);

			// Prepended so the header comes first in both the FCS and the byte stream.
			mpData.InsertAtFirst(hdrAsByteArray);


			// And send the package
			PppSendPacket((int)PppMC.PppLcp, mpData);
		}


		/// <summary>
		/// Skips the address/control bytes when present and reads the protocol field. An odd first
		/// byte is a whole compressed protocol (0x21 gives 0x21), while 0xC0 0x21 is read
		/// big-endian as a short, negative above 0x7FFF until PppPacketProcess casts it to ushort.
		/// ppp.RxData is set to the byte after the field.
		/// </summary>
		internal short PppProtocol()
		{
			short proto = 0;

			int n;

			// Check for address and control field
			if ((ppp.RxBuffer[0] == PppMC.PppAddr) && (ppp.RxBuffer[1] == PppMC.PppCtrl))
			{
				n = 2;
			}
			else
			{
				n = 0;
			}

			if ((ppp.RxBuffer[n] & 1) == 1)
			{	// Protocol field compression
				proto = ppp.RxBuffer[n];

				// Move up rxDataBegin so that it points to the first
				// data after the protocol field
				ppp.RxData = n+1;
			}
			else
			{
				proto = IPAddress.NetworkToHostOrder((short)Utils.StructFromByteArray(typeof(Int16), ppp.RxBuffer, n));

				// Move rxDataBegin past the protocol field
				ppp.RxData = n+2;
			}

			return proto;
		}


		/// <summary>
		/// IPv4 polling sends only while LCP is in Opened; otherwise this does nothing.
		/// </summary>
		internal void PppPollSend()
		{
			if (state == LcpState.Opened)
			{
				ppp.IPv4PollSend();
			}
		}
	}

	/// <summary>
	/// Read-only lookup over a static 16 by 10 array of Transition cells, built once per process.
	/// </summary>
	internal class TransitionTable
	{

		public TransitionTable()
		{
		}

		/// <summary>
		/// Event or state values outside the array's range throw IndexOutOfRangeException.
		/// </summary>
		public Transition this[LcpEvent eve, LcpState state]
		{
			get
			{
				return table[(int)eve, (int)state];
			}
		}


		//The table is simply copied from the RFC
		// Rows are events, columns are states:
		// Initial, Starting, Closed, Stopped, Closing, Stopping, Req-Sent, Ack-Rcvd, Ack-Sent, Opened
		private static Transition[,]	table = {

		// Up
		{ new Transition(2), new Transition(6, "irc,scr"), new Transition(-1), new Transition(-1), new Transition(-1)
		, new Transition(-1), new Transition(-1), new Transition(-1), new Transition(-1), new Transition(-1)
		},

		// Down
		{ new Transition(-1), new Transition(-1), new Transition(0), new Transition(1, "tls"), new Transition(0)
		, new Transition(1), new Transition(1), new Transition(1), new Transition(1), new Transition(1, "tld")
		},

		// Open
		{ new Transition(1, "tls"), new Transition(1), new Transition(6, "irc,scr"), new Transition(3, "Res"), new Transition(5, "Res")
		, new Transition(5, "Res"), new Transition(6), new Transition(7), new Transition(8), new Transition(9, "Res")
		},

		// Close
		{ new Transition(0), new Transition(0, "tlf"), new Transition(2), new Transition(2), new Transition(4)
		, new Transition(4), new Transition(4, "irc,str"), new Transition(4, "irc,str"), new Transition(4, "irc,str"), new Transition(4, "tld,irc,str")
		},

		// TO+
		{ new Transition(-1), new Transition(-1), new Transition(-1), new Transition(-1), new Transition(4, "str")
		, new Transition(5, "str"), new Transition(6, "scr"), new Transition(6, "scr"), new Transition(8, "scr"), new Transition(-1)
		},

		// TO-
		{ new Transition(-1), new Transition(-1), new Transition(-1), new Transition(-1), new Transition(2, "tlf")
		, new Transition(3, "tlf"), new Transition(3, "tlf,Pas"), new Transition(3, "tlf,Pas"), new Transition(3, "tlf,Pas"), new Transition(-1)
		},

		// RCR+
		{ new Transition(-1), new Transition(-1), new Transition(2, "sta"), new Transition(8, "irc,scr,sca"), new Transition(4)
		, new Transition(5), new Transition(8, "sca"), new Transition(9, "sca,tlu"), new Transition(8, "sca"), new Transition(8, "tld,scr,sca")
		},

		// RCR-
		{ new Transition(-1), new Transition(-1), new Transition(2, "sta"), new Transition(6, "irc,scr,scn"), new Transition(4)
		, new Transition(5), new Transition(6, "scn"), new Transition(7, "scn"), new Transition(6, "scn"), new Transition(6, "tld,scr,scn")
		},

		// RCA
		{ new Transition(-1), new Transition(-1), new Transition(2, "sta"), new Transition(3, "sta"), new Transition(4)
		, new Transition(5), new Transition(7, "irc"), new Transition(6, "scr,Cro"), new Transition(9, "irc,tlu"), new Transition(6, "tld,scr,Cro")
		},

		// RCN
		{ new Transition(-1), new Transition(-1), new Transition(2, "sta"), new Transition(3, "sta"), new Transition(4)
		, new Transition(5), new Transition(6, "irc,scr"), new Transition(6, "scr,Cro"), new Transition(8, "irc,scr"), new Transition(6, "tld,scr,Cro")
		},

		// RTR
		{ new Transition(-1), new Transition(-1), new Transition(2, "sta"), new Transition(3, "sta"), new Transition(4, "sta")
		, new Transition(5, "sta"), new Transition(6, "sta"), new Transition(6, "sta"), new Transition(6, "sta"), new Transition(5, "tld,zrc,sta")
		},

		// RTA
		{ new Transition(-1), new Transition(-1), new Transition(2), new Transition(3), new Transition(2, "tlf")
		, new Transition(3, "tlf"), new Transition(6), new Transition(6), new Transition(8), new Transition(6, "tld,scr")
		},

		// RUC
		{ new Transition(-1), new Transition(-1), new Transition(2, "scj"), new Transition(3, "scj"), new Transition(4, "scj")
		, new Transition(5, "scj"), new Transition(6, "scj"), new Transition(7, "scj"), new Transition(8, "scj"), new Transition(9, "scj")
		},

		// RXJ+
		{ new Transition(-1), new Transition(-1), new Transition(2), new Transition(3), new Transition(4)
		, new Transition(5), new Transition(6), new Transition(6), new Transition(8), new Transition(9)
		},

		// RXJ-
		{ new Transition(-1), new Transition(-1), new Transition(2, "tlf"), new Transition(3, "tlf"), new Transition(2, "tlf")
		, new Transition(3, "tlf"), new Transition(3, "tlf"), new Transition(3, "tlf"), new Transition(3, "tlf"), new Transition(5, "tld,irc,str")
		},

		// RXR
		{ new Transition(-1), new Transition(-1), new Transition(2), new Transition(3), new Transition(4)
		, new Transition(5), new Transition(6), new Transition(7), new Transition(8), new Transition(9, "ser")
		},

		};
	}
}
