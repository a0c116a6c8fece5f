/*
 * Runs TcpIP.Instance._SendNxt on one worker thread for each Tcb queued by EnqueueForSend, in
 * queue order, keeping the latest return value in Result. A null Tcb is the stop marker that
 * Dispose queues before joining the worker and closing the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;

namespace PppNet
{
    internal class SendNextQueue : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SendNextQueue));

        private EventWaitHandle wh;
        private Thread worker;
        private Object locker;
        private Queue<Tcb> sendQueue;
        private bool result;

        public bool Result
        {
            get { return result; }
        }

        public SendNextQueue()
        {
            this.wh = new AutoResetEvent(false);
            this.locker = new Object();
            this.sendQueue = new Queue<Tcb>();
            this.worker = new Thread(Work);
            this.worker.Name = "SendNextQueue:Work";
            this.worker.Start();
        }

        internal void EnqueueForSend(Tcb tcb)
        {
            lock (locker)
            {
                sendQueue.Enqueue(tcb);
            }
            wh.Set();
            // WaitResult is set as soon as the Tcb is queued, before the worker has sent it.
            if (tcb != null) tcb.WaitResult.Set();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                EnqueueForSend(null);
                // Tcbs queued before the marker are sent before the worker exits, and the event is
                // closed only after the join.
                this.worker.Join();
                this.worker = null;
                this.wh.Close();
                this.wh = null;
            }
        }

        private void Work()
        {
            while (true)
            {

                Tcb tcb = null;

                lock (locker)
                {
                    // An empty queue leaves tcb null, so the worker blocks on the AutoResetEvent
                    // until the next enqueue.
                    if (sendQueue.Count > 0)
                    {
                        tcb = sendQueue.Dequeue();
                        if (tcb == null)
                        {
                            break;
                        }
                    }
                }

                if (tcb != null)
                {
                    // Each send overwrites result, so Result reflects only the most recent Tcb.
                    result = TcpIP.Instance._SendNxt(tcb);
                    
                }
                else
                {
                    this.wh.WaitOne();
                }
            }
        }
    }
}
