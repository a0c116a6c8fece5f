// Stand-in for the MasterID unit behind the serial line: TCP server on port 80 over the PPP link,
// several connections at once, keyed by the client's port. Every segment has a 24-byte header
// (one option word of zeros); data segments carry at most 1400 bytes within the
// client's window; the FIN goes alone once the whole answer is acknowledged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace MasterId
{
    internal class Tcp
    {
        private const byte Fin = 0x01, Syn = 0x02, Psh = 0x08, Ack = 0x10;
        private const int HeaderLength = 24, MaxData = 1400, Window = 16384;
        private const int PaceMs = 80, RetransmitMs = 600;

        private class Conn
        {
            public ushort Port;
            public uint Irs, Iss, RcvNxt, SndUna, SndNxt;
            public int Wnd;
            public bool Established, FinSent, ClientFin, ClientClosedFirst;
            public MemoryStream Request = new MemoryStream();
            public byte[] Response;
            public DateTime LastSend, LastHeard;

            public int Acked { get { return (int)(SndUna - Iss - 1); } }
        }

        private readonly Line line;
        private readonly Web web;
        private readonly Random random = new Random();
        private readonly Dictionary<ushort, Conn> conns = new Dictionary<ushort, Conn>();

        public Tcp(Line line, Web web)
        {
            this.line = line;
            this.web = web;
        }

        /// <summary>The TCP segment from at to total in the IP packet p.</summary>
        public void Segment(byte[] p, int at, int total)
        {
            int len = total - at;
            int offset = len < 20 ? 0 : (p[at + 12] >> 4) * 4;
            if (offset < 20 || offset > len || Line.Checksum(p, at, len, Pseudo(p, 12, p, 16, len)) != 0)
            {
                Program.Log("TCP segment dropped: bad header or checksum");
                return;
            }
            ushort port = (ushort)((p[at] << 8) | p[at + 1]);
            uint seq = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(p, at + 4));
            uint ack = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(p, at + 8));
            byte flags = p[at + 13];
            int dataLen = len - offset;
            Conn c;
            conns.TryGetValue(port, out c);
            if (((p[at + 2] << 8) | p[at + 3]) != 80 || (c == null && (flags & Syn) == 0))
            {
                return;
            }
            if ((flags & Syn) != 0 && (c == null || c.Irs != seq))
            {
                // The client reuses ports 1024..1027: a SYN with a new sequence starts anew.
                c = new Conn { Port = port, Irs = seq, RcvNxt = seq + 1, Iss = (uint)random.Next() };
                c.SndUna = c.SndNxt = c.Iss + 1;
                conns[port] = c;
            }
            c.LastHeard = DateTime.Now;
            c.Wnd = (p[at + 14] << 8) | p[at + 15];
            if ((flags & Syn) != 0)
            {
                if (!c.Established)
                {
                    Send(c, Syn | Ack, c.Iss, null, 0, 0);
                }
                return;
            }
            if ((flags & Ack) != 0)
            {
                c.Established |= ack == c.Iss + 1;
                if ((int)(ack - c.SndUna) > 0 && (int)(ack - c.SndNxt) <= 0)
                {
                    c.SndUna = ack;
                    c.LastSend = DateTime.Now;
                }
            }
            if (!c.Established)
            {
                return;
            }
            bool ackNow = dataLen > 0 || (flags & Fin) != 0;
            int skip = (int)(c.RcvNxt - seq); // bytes already had
            if (skip >= 0 && skip < dataLen)
            {
                c.Request.Write(p, at + offset + skip, dataLen - skip);
                c.RcvNxt += (uint)(dataLen - skip);
            }
            if (c.Response == null)
            {
                c.Response = web.Answer(c.Request.GetBuffer(), (int)c.Request.Length);
            }
            if ((flags & Fin) != 0 && !c.ClientFin && seq + (uint)dataLen == c.RcvNxt)
            {
                c.ClientFin = true;
                c.ClientClosedFirst = !c.FinSent || c.SndUna != c.SndNxt; // our FIN not yet seen
                c.RcvNxt++;
                if (c.Response == null || c.Acked < c.Response.Length)
                {
                    // Closed by the client first: what it has not acknowledged is dropped.
                    byte[] part = new byte[c.Response == null ? 0 : c.Acked];
                    Array.Copy(c.Response ?? part, part, part.Length);
                    c.Response = part;
                    c.SndNxt = c.SndUna;
                }
                // Alone: in FIN-WAIT-1 the client ignores a FIN that comes with this ACK.
                Send(c, Ack, c.SndNxt, null, 0, 0);
                ackNow = false;
            }
            Pump(c, ackNow, false);
        }

        /// <summary>
        /// One segment in flight, sent PaceMs after the client's last segment: TcpIP.Send clears
        /// tcb.flags 50 ms after sending, so a segment arriving meanwhile would get no ACK. The
        /// FIN follows the acknowledged answer; an empty ACK if nothing else went.
        /// </summary>
        private void Pump(Conn c, bool ackNow, bool probe)
        {
            if (c.Response != null && c.SndNxt == c.SndUna && (DateTime.Now - c.LastHeard).TotalMilliseconds >= PaceMs)
            {
                int n = Math.Min(MaxData, c.Response.Length - c.Acked);
                n = probe ? n : Math.Min(n, c.Wnd);
                if (n > 0)
                {
                    Send(c, Ack | Psh, c.SndNxt, c.Response, c.Acked, n);
                    c.SndNxt += (uint)n;
                    ackNow = false;
                }
                else if (!c.FinSent && c.Acked >= c.Response.Length)
                {
                    Send(c, Fin | Ack, c.SndNxt, null, 0, 0);
                    c.SndNxt++;
                    c.FinSent = true;
                    ackNow = false;
                }
            }
            if (ackNow)
            {
                Send(c, Ack, c.SndNxt, null, 0, 0);
            }
            if (c.FinSent && c.ClientFin && c.SndUna == c.SndNxt)
            {
                if (c.ClientClosedFirst)
                {
                    Send(c, Ack, c.SndNxt, null, 0, 0); // once more; the client, in TIME-WAIT, ignores it
                }
                conns.Remove(c.Port);
            }
        }

        /// <summary>Paced sending, retransmission after RetransmitMs, dead connections dropped.</summary>
        public void Tick()
        {
            DateTime now = DateTime.Now;
            foreach (Conn c in new List<Conn>(conns.Values))
            {
                bool quiet = (now - c.LastSend).TotalMilliseconds >= RetransmitMs;
                if ((now - c.LastHeard).TotalSeconds > 30)
                {
                    conns.Remove(c.Port);
                }
                else if (!c.Established && quiet)
                {
                    Send(c, Syn | Ack, c.Iss, null, 0, 0);
                }
                else if (c.Established && c.Response != null)
                {
                    if (quiet && c.SndNxt != c.SndUna)
                    {
                        c.SndNxt = c.SndUna; // again
                        c.FinSent = c.Acked > c.Response.Length;
                    }
                    Pump(c, false, quiet);
                }
            }
        }

        private void Send(Conn c, byte flags, uint seq, byte[] data, int offset, int count)
        {
            byte[] s = new byte[HeaderLength + count];
            s[1] = 80;
            s[2] = (byte)(c.Port >> 8);
            s[3] = (byte)c.Port;
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)seq)).CopyTo(s, 4);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)c.RcvNxt)).CopyTo(s, 8);
            s[12] = HeaderLength / 4 << 4; // data offset 6: one option word of zeros
            s[13] = flags;
            s[14] = Window >> 8;
            s[15] = Window & 0xFF;
            if (count > 0)
            {
                Array.Copy(data, offset, s, HeaderLength, count);
            }
            ushort sum = Line.Checksum(s, 0, s.Length, Pseudo(line.DeviceIp, 0, line.ClientIp, 0, s.Length));
            s[16] = (byte)(sum >> 8);
            s[17] = (byte)sum;
            line.SendIp(6, s);
            c.LastSend = DateTime.Now;
        }

        /// <summary>Sum of the pseudo header: addresses, protocol 6 and TCP length.</summary>
        private static uint Pseudo(byte[] src, int srcAt, byte[] dst, int dstAt, int length)
        {
            return (uint)(((src[srcAt] << 8) | src[srcAt + 1]) + ((src[srcAt + 2] << 8) | src[srcAt + 3])
                + ((dst[dstAt] << 8) | dst[dstAt + 1]) + ((dst[dstAt + 2] << 8) | dst[dstAt + 3]) + 6 + length);
        }
    }
}
