// Stand-in for the MasterID unit behind the serial line: one opening of the port, with the
// power-up text, the Hayes command mode and PPP in HDLC-like framing (LCP, IPCP, IPv4, ICMP
// echo). TCP and HTTP are in Tcp.cs and Web.cs.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace MasterId
{
    /// <summary>
    /// Run polls the client socket every 20 ms and passes each received byte to Input, which acts
    /// according to mode: Off turns into WaitEsc with the boot text once PowerUpMs has passed (a
    /// negative value starts straight in Command), ESC then enters Command, and ATDT42 answers
    /// CONNECT and enters Data with a new random magic number and a new Tcp. In Data, bytes between
    /// 0x7E flags are unescaped into frame and handed to Frame only when Fcs16 over them gives
    /// 0xF0B8. Frame strips address, control, protocol and FCS, and routes the payload to LCP or
    /// IPCP negotiation or to Ip, which answers ICMP echo itself and passes TCP segments to Tcp.
    /// Replies go out through Raw, which adds header and FCS, and then WriteFrame, which adds flags
    /// and escapes. Three '+' outside a frame drop Tcp and return to Command, and Tcp.Tick runs on
    /// each pass of the loop while in Data.
    /// </summary>
    internal class Line
    {
        private enum Mode { Off, WaitEsc, Command, Data }

        private const ushort LcpProtocol = 0xC021, IpcpProtocol = 0x8021, IpProtocol = 0x0021;

        public readonly byte[] ClientIp;
        public readonly byte[] DeviceIp;
        private readonly Socket socket;
        private readonly Options options;
        private readonly Web web;
        private readonly StringBuilder command = new StringBuilder();
        private readonly List<byte> frame = new List<byte>();
        private readonly byte[] magic = new byte[4];
        private Mode mode;
        private DateTime bootAt;
        private bool escaped;
        private int plusCount;
        private byte lcpId, ipcpId;
        private bool lcpRequestSent, ipcpRequestSent;
        private ushort ipIdent;
        private Tcp tcp;

        public Line(Socket socket, Options options, Web web)
        {
            this.socket = socket;
            this.options = options;
            this.web = web;
            ClientIp = options.ClientIp.GetAddressBytes();
            DeviceIp = options.DeviceIp.GetAddressBytes();
        }

        /// <summary>Serves the opened port until the client closes it.</summary>
        public void Run()
        {
            mode = options.PowerUpMs >= 0 ? Mode.Off : Mode.Command;
            bootAt = DateTime.Now.AddMilliseconds(Math.Max(0, options.PowerUpMs));
            byte[] buffer = new byte[4096];
            try
            {
                while (true)
                {
                    if (socket.Poll(20000, SelectMode.SelectRead))
                    {
                        int n = socket.Receive(buffer);
                        if (n <= 0)
                        {
                            return;
                        }
                        for (int i = 0; i < n; i++)
                        {
                            Input(buffer[i]);
                        }
                    }
                    if (mode == Mode.Off && DateTime.Now >= bootAt)
                    {
                        Program.Log("power up: boot text, waiting for ESC");
                        Write("\r\nMasterID boot loader\r\nPress ESC to start the HTTP server\r\n");
                        mode = Mode.WaitEsc;
                    }
                    if (mode == Mode.Data)
                    {
                        tcp.Tick();
                    }
                }
            }
            catch (SocketException)
            {
                // port closed
            }
        }

        private void Input(byte b)
        {
            if (mode == Mode.WaitEsc && b == 0x1B)
            {
                Write("\r\nHTTP SERVER RUNNING\r\n");
                mode = Mode.Command;
            }
            else if (mode == Mode.Command && b == '\r')
            {
                string line = command.ToString().Trim().ToUpperInvariant();
                command.Length = 0;
                Answer(line);
            }
            else if (mode == Mode.Command && b >= 0x20 && b < 0x7F && command.Length < 256)
            {
                command.Append((char)b);
            }
            else if (mode == Mode.Data)
            {
                DataByte(b);
            }
        }

        /// <summary>Hayes command mode: no echo, an empty line gets no answer.</summary>
        private void Answer(string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            Program.Log("command {0}", line);
            Write(line == "ATDT42" ? "\r\nCONNECT\r\n" : line == "ATI" || line == "ATI0" ? "\r\nMasterID\r\n"
                : line == "ATS0?" ? "0\r\n" : line.StartsWith("AT") ? "\r\nOK\r\n" : "\r\nERROR\r\n");
            if (line == "ATDT42")
            {
                mode = Mode.Data;
                frame.Clear();
                escaped = false;
                plusCount = 0;
                lcpRequestSent = ipcpRequestSent = false;
                new Random().NextBytes(magic);
                magic[0] |= 0x80;
                tcp = new Tcp(this, web);
            }
        }

        /// <summary>Unframes data mode bytes; three '+' outside a frame hang up.</summary>
        private void DataByte(byte b)
        {
            if (b == 0x7E)
            {
                try
                {
                    if (frame.Count >= 4 && Fcs16(frame.ToArray(), frame.Count) == 0xF0B8)
                    {
                        Frame(frame.ToArray());
                    }
                }
                catch (Exception e) when (!(e is SocketException))
                {
                    Program.Log("frame not handled: {0}", e);
                }
                frame.Clear();
                escaped = false;
                plusCount = 0;
                return;
            }
            // Frames start with address FF; anything else between flags is line text.
            if (frame.Count == 0 || frame[0] != 0xFF)
            {
                plusCount = b == '+' ? plusCount + 1 : 0;
                if (plusCount == 3)
                {
                    Program.Log("+++: back to command mode");
                    mode = Mode.Command;
                    command.Length = 0;
                    tcp = null;
                    return;
                }
            }
            if (b == 0x7D)
            {
                escaped = true;
            }
            else if (frame.Count < 2048)
            {
                frame.Add(escaped ? (byte)(b ^ 0x20) : b);
                escaped = false;
            }
        }

        private void Frame(byte[] f)
        {
            int i = f[0] == 0xFF && f[1] == 0x03 ? 2 : 0;
            int protocol = f[i++];
            if ((protocol & 1) == 0)
            {
                protocol = (protocol << 8) | f[i++];
            }
            byte[] p = new byte[Math.Max(0, f.Length - 2 - i)];
            Array.Copy(f, i, p, 0, p.Length);
            if (protocol == IpProtocol)
            {
                Ip(p);
            }
            else if ((protocol == LcpProtocol || protocol == IpcpProtocol) && p.Length >= 4 && p[0] == 1)
            {
                ConfigureRequest(protocol == LcpProtocol, p, Math.Min(p.Length, (p[2] << 8) | p[3]));
            }
            else if (protocol == LcpProtocol && p.Length >= 4 && p[0] == 2 && p[1] == lcpId)
            {
                Program.Log("LCP opened");
            }
            else if (protocol == IpcpProtocol && p.Length >= 4 && p[0] == 2)
            {
                Program.Log("IPCP opened: device {0}, client {1}", options.DeviceIp, options.ClientIp);
            }
        }

        /// <summary>
        /// LCP: ack all, then our request with a magic number only. The client parses that later
        /// from its receive buffer, so nothing more goes until its Configure-Ack. IPCP: a Nak with
        /// the client's address until it asks for it, then ack and our request.
        /// </summary>
        private void ConfigureRequest(bool lcp, byte[] p, int length)
        {
            byte[] ack = new byte[Math.Max(4, length)];
            Array.Copy(p, ack, ack.Length);
            ack[0] = 2;
            ack[2] = (byte)(ack.Length >> 8);
            ack[3] = (byte)ack.Length;
            if (lcp)
            {
                WriteFrame(Raw(LcpProtocol, ack));
                if (!lcpRequestSent)
                {
                    lcpRequestSent = true;
                    lcpId++;
                    WriteFrame(Raw(LcpProtocol, new byte[] { 1, lcpId, 0, 10, 5, 6, magic[0], magic[1], magic[2], magic[3] }));
                }
                return;
            }
            bool asksClientIp = false;
            for (int i = 4; i + 6 <= length; i += Math.Max(2, (int)p[i + 1]))
            {
                asksClientIp |= p[i] == 3 && p[i + 1] == 6 && p[i + 2] == ClientIp[0] && p[i + 3] == ClientIp[1]
                    && p[i + 4] == ClientIp[2] && p[i + 5] == ClientIp[3];
            }
            if (!asksClientIp)
            {
                SendIpcp(3, p[1], ClientIp);
                return;
            }
            WriteFrame(Raw(IpcpProtocol, ack));
            if (!ipcpRequestSent)
            {
                ipcpRequestSent = true;
                SendIpcp(1, ++ipcpId, DeviceIp);
            }
        }

        /// <summary>An IPCP packet with one address option.</summary>
        private void SendIpcp(byte code, byte id, byte[] address)
        {
            WriteFrame(Raw(IpcpProtocol, new byte[] { code, id, 0, 10, 3, 6, address[0], address[1], address[2], address[3] }));
        }

        private void Ip(byte[] p)
        {
            int headerLength = p.Length < 20 ? 0 : (p[0] & 0x0F) * 4;
            int total = p.Length < 20 ? 0 : (p[2] << 8) | p[3];
            if ((p.Length > 0 && p[0] >> 4 != 4) || headerLength < 20 || total < headerLength || total > p.Length
                || Checksum(p, 0, headerLength, 0) != 0)
            {
                Program.Log("IP packet dropped: bad header");
            }
            else if (p[9] == 1 && total - headerLength >= 4 && p[headerLength] == 8)
            {
                // Echo reply of the same bytes (the client pings with 4 bytes, no id or sequence)
                byte[] icmp = new byte[total - headerLength];
                Array.Copy(p, headerLength, icmp, 0, icmp.Length);
                icmp[0] = icmp[2] = icmp[3] = 0;
                ushort sum = Checksum(icmp, 0, icmp.Length, 0);
                icmp[2] = (byte)(sum >> 8);
                icmp[3] = (byte)sum;
                SendIp(1, icmp);
            }
            else if (p[9] == 6)
            {
                tcp.Segment(p, headerLength, total);
            }
        }

        public void SendIp(byte protocol, byte[] payload)
        {
            byte[] packet = new byte[20 + payload.Length];
            ipIdent++;
            packet[0] = 0x45;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[4] = (byte)(ipIdent >> 8);
            packet[5] = (byte)ipIdent;
            packet[6] = 0x40; // don't fragment
            packet[8] = 64;
            packet[9] = protocol;
            Array.Copy(DeviceIp, 0, packet, 12, 4);
            Array.Copy(ClientIp, 0, packet, 16, 4);
            ushort sum = Checksum(packet, 0, 20, 0);
            packet[10] = (byte)(sum >> 8);
            packet[11] = (byte)sum;
            Array.Copy(payload, 0, packet, 20, payload.Length);
            WriteFrame(Raw(IpProtocol, packet));
        }

        /// <summary>Address, control, protocol, payload and FCS, not yet escaped.</summary>
        private static byte[] Raw(ushort protocol, byte[] payload)
        {
            byte[] raw = new byte[payload.Length + 6];
            raw[0] = 0xFF;
            raw[1] = 0x03;
            raw[2] = (byte)(protocol >> 8);
            raw[3] = (byte)protocol;
            Array.Copy(payload, 0, raw, 4, payload.Length);
            ushort fcs = (ushort)(Fcs16(raw, raw.Length - 2) ^ 0xFFFF);
            raw[raw.Length - 2] = (byte)fcs;
            raw[raw.Length - 1] = (byte)(fcs >> 8);
            return raw;
        }

        /// <summary>Flags around, flag, escape and control bytes escaped.</summary>
        private void WriteFrame(byte[] raw)
        {
            List<byte> output = new List<byte>(raw.Length * 2 + 2) { 0x7E };
            foreach (byte b in raw)
            {
                bool escape = b == 0x7E || b == 0x7D || b < 0x20;
                if (escape)
                {
                    output.Add(0x7D);
                }
                output.Add(escape ? (byte)(b ^ 0x20) : b);
            }
            output.Add(0x7E);
            socket.Send(output.ToArray());
        }

        private void Write(string text)
        {
            socket.Send(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>Internet checksum of len bytes, added to sum (a pseudo header).</summary>
        public static ushort Checksum(byte[] b, int offset, int len, uint sum)
        {
            for (int i = 0; i + 1 < len; i += 2)
            {
                sum += (uint)((b[offset + i] << 8) | b[offset + i + 1]);
            }
            if ((len & 1) != 0)
            {
                sum += (uint)b[offset + len - 1] << 8;
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (ushort)~sum;
        }

        /// <summary>FCS-16 of RFC 1662; over a frame with its FCS it gives 0xF0B8.</summary>
        private static ushort Fcs16(byte[] data, int len)
        {
            int fcs = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                fcs ^= data[i];
                for (int k = 0; k < 8; k++)
                {
                    fcs = (fcs & 1) != 0 ? (fcs >> 1) ^ 0x8408 : fcs >> 1;
                }
            }
            return (ushort)fcs;
        }
    }
}
