/*
 * Holds per-connection TCP state for the stack: local and remote endpoints, send and receive
 * sequence and window counters, buffers, retransmission timer, retry count and a header string
 * used in logging. The stack reads and writes the internal fields directly. Each instance starts
 * Closed, with empty buffers and an unsignalled auto-reset event that Dispose closes.
 */
using System.Net.NetworkInformation;
using log4net;

namespace PppNet
{
    public class Tcb : System.IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Tcb));

        /// <summary>
        /// Identifier supplied by whoever creates the TCB, kept apart from the private id.
        /// </summary>
        internal int handle;

        TcpState state;
        internal bool applClose;
        internal Socket localSoc;
        internal Socket remoteSoc;
        internal int sndWnd;
        internal int sndUna;
        internal int sndNxt;
        internal int sndIss;       // initial send sequence number
        internal int rcvWnd;
        internal int rcvNxt;
        internal TcpFlags flags;
        internal TcpBuf rcvBuf;
        internal TcpBuf sndBuf;
        internal int timeout;
        internal int retrnMsTmr;   // retransmission time out timer
        internal int retryCnt;     // data delivery retry counter      
        string header;

        internal TcpState State
        {
            get 
            {
                return state; 
            }
            set 
            {
                state = value; 
            }
        }

        internal Tcb(ushort port, uint ip, int handle)
        {
            localSoc.port = port;
            localSoc.ip = ip;
            this.handle = handle;
            State = TcpState.Closed;
            rcvBuf = new TcpBuf();
            sndBuf = new TcpBuf();
            // Instance number shown by ToString, taken from a static counter shared by all TCBs.
            id = counter++;
            waitResult = new System.Threading.AutoResetEvent(false);
        }

        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                header = value;
            }
        }

        private int id;
        private static int counter;
        private System.Threading.EventWaitHandle waitResult;
        /// <summary>
        /// Returns null after Dispose.
        /// </summary>
        public System.Threading.EventWaitHandle WaitResult 
        {
            get
            {
                return waitResult;
            }
        }

        /// <summary>
        /// Calling this again is harmless, because the event field is nulled after the first close.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposing) {
                if(waitResult != null) {
                    waitResult.Close();
                    waitResult = null;
                }
            }
        }

        public override string ToString()
        {
            return string.Format(
               "Tcb port={0} state={1} id={2} header={3}",
               localSoc.port, state, id, header ?? "no header");
        }
   }

}
