/*
 * Hands serial-port data and error events from the caller's thread to one worker thread, which
 * feeds them in arrival order to the PppMC handlers. Each PppMCData carries one event and a
 * sequence id, shared across all instances, that is used in ToString. EnqueueData appends under a
 * shared lock and signals an AutoResetEvent; the worker dequeues under that lock and runs the
 * handler outside it. Dispose queues a null item as a stop marker, then joins the worker before
 * closing the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using log4net;

namespace PppNet
{
    internal class PppMCData
    {
        static int ixCounter = 0;
        static object locker = new Object();

        private bool isData;
        private System.IO.Ports.SerialError error;
        private byte[] buffer;
        private PppState state;
        private int id;

        internal PppMCData(bool isData, SerialError error, byte[] buffer, PppState state)
        {
            this.isData = isData;
            this.error = error;
            this.buffer = buffer;
            this.state = state;

            lock (locker)
            {
                // The static counter is shared by every instance, so the increment is locked to
                // give each item a distinct id.
                this.id = ixCounter++;
            }

        }

        internal System.IO.Ports.SerialError Error
        {
            get { return error; }
        }

        internal byte[] Buffer
        {
            get { return buffer; }
        }

        internal PppState State
        {
            get { return state; }
        }

        internal bool IsData
        {
            get { return isData; }
        }

        public override string ToString()
        {
            return "PppMCData#" + id + "[" + (Buffer != null ? Buffer.Length.ToString() : "null") + "]";
        }
    }

    internal class PppMCDataQueue : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PppMCDataQueue));

        private EventWaitHandle wh;
        /// <summary>
        /// Starts true so EnqueueData drops items until the constructor has started the worker and
        /// cleared it.
        /// </summary>
        private bool disposed = true;
        private Thread worker;
        private Object locker;
        private Queue<PppMCData> buffers;
        private PppMC pppMC;

        internal PppMCDataQueue(PppMC pppMC)
        {
            this.wh = new AutoResetEvent(false);
            this.locker = new Object();
            this.buffers = new Queue<PppMCData>();
            this.pppMC = pppMC;
            this.worker = new Thread(Work);
            this.worker.Name = "PppMCDataQueue:Work";
            this.worker.Start();
            this.disposed = false;
        }

        internal void EnqueueData(PppMCData data)
        {
            DateTime s = DateTime.Now;
            log.DebugFormat("EnqueueData lock {0} dosposed={1}", this, disposed);
            lock (locker)
            {
                if (disposed)
                {
                    return;
                }
                buffers.Enqueue(data);
                // Set inside the lock, which Dispose takes to set disposed, so the handle is not
                // closed between the check and the Set; an AutoResetEvent left set only causes one
                // extra pass of the loop.
                wh.Set();
            }
            log.DebugFormat("EnqueueData lock release '{0}', took {1}", this, DateTime.Now - s);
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
                lock (locker)
                {
                    // Monitor locks are reentrant, so the nested lock in EnqueueData succeeds; the
                    // null marker must be queued before disposed is set, because EnqueueData
                    // returns without queueing once disposed is true.
                    EnqueueData(null);
                    this.disposed = true;
                }
                // The worker handles every item queued ahead of the marker before it exits, and
                // the event is closed only after this, so WaitOne never runs on a closed handle.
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

                PppMCData data = null;

                DateTime s = DateTime.Now;

                log.DebugFormat("Work lock '{0}'", this);
                lock (locker)
                {
                    // An empty queue leaves data null, which sends the loop to WaitOne below; a
                    // dequeued null is the stop marker.
                    if (buffers.Count > 0)
                    {
                        data = buffers.Dequeue();
                        if (data == null)
                        {
                            break;
                        }
                    }
                }
                log.DebugFormat("Work release '{0}', took {1}", this, DateTime.Now - s);

                // Handlers run outside the lock so a slow handler does not hold up EnqueueData.
                if (data != null)
                {
                    if (data.IsData)
                    {
                        pppMC._comport_DataReceived(data);
                    }
                    else
                    {
                        pppMC._comport_ErrorReceived(data);
                    }
                }
                else
                {
                    this.wh.WaitOne();
                }
            }
        }
    }
}
