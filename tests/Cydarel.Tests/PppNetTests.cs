/*
 * Tests drive the PppNet stack byte by byte: each PPP frame is built by Frame, which appends the
 * FCS and escapes bytes, and is fed one byte at a time to Lcp.PppReceive. What the stack transmits
 * is read back from the connection that a loopback listener accepts. OpenPpp points COM9 at that
 * listener through an environment variable before PppMC.Init, so each test that uses the port
 * depends on that order. The TCP tests share the TcpIP singleton: OpenTcp gives it a Ppp and
 * raises the layer, Arrive builds one checksummed IP/TCP segment from the unit, and SentFlags
 * reads back the flags of the segments sent. Other tests cover TimeParameter XML reading, gzip
 * unpacking, IPv4Adr byte order and FileWithoutHeader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using PppNet;
using Xunit;

namespace Cydarel.Tests
{
    public class PppNetTests
    {
        /// <summary>Escapes payload with Lcp's own PppEscape and adds the FCS as PppSendPacket does.</summary>
        static byte[] Frame(Lcp lcp, byte[] payload)
        {
            // The FCS-16 runs from CrcInit over the unescaped payload and is then complemented. It
            // is stored low byte first, after the payload, and is escaped with it.
            ushort fcs = (ushort)(Crc102.PppFcs16(PppMC.CrcInit, payload, 0, payload.Length) ^ 0xffff);
            byte[] data = new byte[payload.Length + 2];
            payload.CopyTo(data, 0);
            data[payload.Length] = (byte)fcs;
            data[payload.Length + 1] = (byte)(fcs >> 8);
            // Worst case: every byte of payload plus FCS is escaped into two bytes, plus the
            // opening and closing flags. For the 8-byte payload below that is 2*10+2 = 22 bytes.
            byte[] frame = new byte[2 * data.Length + 2];
            int wi = 0;
            frame[wi++] = PppMC.PppFlag;
            foreach (byte b in data)
                lcp.PppEscape(b, frame, ref wi);
            frame[wi++] = PppMC.PppFlag;
            // Trims the frame to the bytes actually written, so its length shows how many escapes
            // were needed.
            Array.Resize(ref frame, wi);
            return frame;
        }

        /// <summary>A PppMC on an opened port (the serial stand-in, to a listener that takes what is sent).</summary>
        static PppMC OpenPpp(out TcpListener device)
        {
            device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            Environment.SetEnvironmentVariable("CYDAREL_SERIAL_PORTS", "COM9=" + ((IPEndPoint)device.LocalEndpoint).Port);
            var ppp = new PppMC();
            ppp.Init("COM9", 115200);
            return ppp;
        }

        [Fact]
        public void FramesAreUnescapedAndCheckedByFcs()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            var lcp = new Lcp(ppp);
            // address, control, a protocol nobody knows, then bytes that need escaping
            byte[] payload = { 0xff, 0x03, 0x12, 0x34, 0x7e, 0x7d, 0x01, 0x20 };
            byte[] frame = Frame(lcp, payload);
            Assert.Contains((byte)0x5e, frame); // 0x7e sent as 7d 5e
            // 8 payload bytes, 2 FCS bytes and 2 escape bytes, for 0x7e and 0x7d, give 12 between
            // the flags. So the FCS bytes and 0x01 must go out unescaped with this Lcp's settings.
            Assert.Equal(payload.Length + 2 + 2, frame.Length - 2); // FCS and two escapes between the flags

            byte[] bad = (byte[])frame.Clone();
            // Flips one bit of a byte between the flags, so the received FCS no longer matches and
            // the frame must be dropped.
            bad[3] ^= 0x01;
            foreach (byte b in bad)
                lcp.PppReceive(b);
            Assert.Equal(-1, ppp.RxData); // FCS wrong: not processed

            foreach (byte b in frame)
                lcp.PppReceive(b);
            // With payload ff 03 12 34 …, the data begins at index 4, and RxDataEnd equals the 8
            // bytes of the payload, so the FCS is not counted.
            Assert.Equal(4, ppp.RxData); // processed: data starts after address, control, protocol
            Assert.Equal(payload.Length, ppp.RxDataEnd);
            // Reading from 4 bytes before RxData recovers the whole payload, header included.
            Assert.Equal(payload, ppp.GetSliceFromRxData(-4, payload.Length));
            lcp.Dispose();
            device.Stop();
        }

        [Fact]
        public void IpcpNakGivesTheLocalAddressWhateverTheFcs()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            var lcp = new Lcp(ppp);
            // Each id changes the FCS, so across 40 ids some frames carry a 3 in an FCS byte. The
            // address must still come only from the option, never from a stray byte.
            for (byte id = 0; id < 40; id++)
            {
                // Configure-Nak with the address option 127.0.1.2; some ids give an FCS byte 3
                byte[] payload = { 0xff, 0x03, 0x80, 0x21, 3, id, 0, 10, 3, 6, 127, 0, 1, 2 };
                foreach (byte b in Frame(lcp, payload))
                    lcp.PppReceive(b);
                Assert.Equal(IPAddress.Parse("127.0.1.2"), ppp.Local);
            }
            lcp.Dispose();
            device.Stop();
        }

        [Fact]
        public void InternalLcpEventsTakeNoWireCode()
        {
            // Every possible wire code, 0 to 255, is cast. None may name an internal event, whose
            // names start with PPP_e. Undefined values print as digits, so they pass.
            for (int code = 0; code < 256; code++)
                Assert.False(((LcpCode)code).ToString().StartsWith("PPP_e"));
            // Code 11 is Discard-Request in the LCP standard.
            Assert.Equal(LcpCode.DiscardRequest, (LcpCode)11);
        }

        [Fact]
        public unsafe void IPv4AdrKeepsNetworkOrder()
        {
            var adr = new IPv4Adr();
            adr.IPAddress = IPAddress.Parse("127.0.1.2");
            // The first octet written, 127, lands in u8[0] and the last, 2, in u8[3], so the bytes
            // keep network order whatever the host order.
            Assert.Equal(127, adr.u8[0]);
            Assert.Equal(2, adr.u8[3]);
            Assert.Equal(IPAddress.Parse("127.0.1.2"), adr.IPAddress);
        }

        [Fact]
        public void GzipBodiesAreUnpacked()
        {
            byte[] svg = System.Text.Encoding.UTF8.GetBytes("<svg width=\"3\"/>");
            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionMode.Compress))
                gz.Write(svg, 0, svg.Length);
            // Round trip: what GZipStream packs must come back byte for byte.
            Assert.Equal(svg, ZipCompression.Decompress(packed.ToArray()));
        }

        /// <summary>A TimeParameter read from timeparameter.xml in dir, as the program reads it at start.</summary>
        static TimeParameter ReadTimeParameters(string dir)
        {
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                // Passing true lets Activator use the non-public constructor, which reads the file
                // from the current directory. The finally block restores that directory even when
                // the constructor throws.
                return (TimeParameter)Activator.CreateInstance(typeof(TimeParameter), true);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void TimeParametersAreReadCheckedAndCreated()
        {
            // A fresh directory for each run, so an earlier timeparameter.xml can't affect the
            // result.
            string dir = Path.Combine(Path.GetTempPath(), "tp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, TimeParameter.TimeParameterFile);
            try
            {
                // missing file: read problem, built-in values
                TimeParameter missing = ReadTimeParameters(dir);
                Assert.True(missing.HadReadProblems);
                Assert.Contains("File not found", missing.ReadProblems);
                // With no file, the built-in 1500 is kept.
                Assert.Equal(1500, missing.PppModemEscGuardMs);

                // the current class overrides the default; a bad value is listed and keeps the earlier one
                File.WriteAllText(file,
                    "<time_parameters current_class=\"u\">" +
                    "<time_parameter class=\"default\"><ppp><dial_timeout_ms>7000</dial_timeout_ms></ppp></time_parameter>" +
                    "<time_parameter class=\"u\"><ppp><modem_esc_guard_ms>-5</modem_esc_guard_ms></ppp>" +
                    "<monitor><interval_ms>900</interval_ms><bogus>1</bogus></monitor></time_parameter>" +
                    "</time_parameters>");
                TimeParameter parsed = ReadTimeParameters(dir);
                Assert.False(parsed.HadReadProblems);
                Assert.Equal(7000, parsed.PppDialTimeoutMs);
                Assert.Equal(900, parsed.MonitorIntervalMs);
                Assert.Equal(1500, parsed.PppModemEscGuardMs);
                Assert.Contains("Illegal modem_esc_guard_ms value -5", parsed.ParseProblems);
                Assert.Contains("Unknown monitor element", parsed.ParseProblems);

                // broken XML: line and position reported
                File.WriteAllText(file, "<time_parameters current_class=\"u\">\n<oops></time_parameters>");
                TimeParameter broken = ReadTimeParameters(dir);
                Assert.True(broken.HadReadProblems);
                Assert.Contains("Problem is on line 2", broken.ReadProblems);

                // "create default" writes every value and the comment text; it reads back cleanly
                Assert.True(broken.CreateXml(file));
                XElement root = XElement.Load(file);
                XElement def = root.Element("time_parameter");
                Assert.Equal("default", (string)def.Attribute("class"));
                Assert.Contains("current_class", def.Element("comment").Value);
                Assert.Equal("1500", def.Element("ppp").Element("modem_esc_guard_ms").Value);
                Assert.Equal("15000", def.Element("thread").Element("wait_power_up_ms").Value);
                TimeParameter created = ReadTimeParameters(dir);
                Assert.False(created.HadReadProblems);
                Assert.False(created.HadParseProblems);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GetRequestLineKeepsTheQuery()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            // TcpIP is process-wide, so the finally block lowers the layer and clears Ppp for the
            // tests that follow.
            TcpIP.Instance.Ppp = ppp;
            TcpIP.Instance.LayerUp(IPAddress.Parse("127.0.1.2"), IPAddress.Parse("127.0.1.1"));
            try
            {
                // Constructing the client already queues the request. No peer answers, so it stays
                // in the Tcb's send buffer, which is read here through the private tcb field.
                var http = new HttpClient(new Uri("http://127.0.1.1/mid.html?id=7"), "GET", new Dictionary<string, string>(), TcpIP.Instance);
                // the link is not up, so the request waits in the send buffer
                var tcb = (Tcb)typeof(HttpClient).GetField("tcb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(http);
                // The request line must keep the query string ?id=7 after the path.
                Assert.StartsWith("GET /mid.html?id=7 HTTP/1.1\r\n", Encoding.ASCII.GetString(tcb.sndBuf.buffer, 0, tcb.sndBuf.wi));
            }
            finally
            {
                TcpIP.Instance.LayerDown();
                TcpIP.Instance.Ppp = null;
                device.Stop();
            }
        }

        [Fact]
        public void LcpConfigureRejectIsTakenAsNak()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            var lcp = new Lcp(ppp);
            // Open sends a Configure-Request, which moves the state to Req-Sent.
            lcp.Open();
            ProgramFixture.WaitFor(() => lcp.State == LcpState.ReqSent, 5000, "Req-Sent");
            // the peer's request (a magic number) is acked
            foreach (byte b in Frame(lcp, new byte[] { 0xff, 0x03, 0xc0, 0x21, 1, 1, 0, 10, 5, 6, 1, 2, 3, 4 }))
                lcp.PppReceive(b);
            ProgramFixture.WaitFor(() => lcp.State == LcpState.AckSent, 5000, "Ack-Sent");
            // the peer rejects an option: a new request and still Ack-Sent, where a Terminate-Request gives Req-Sent
            foreach (byte b in Frame(lcp, new byte[] { 0xff, 0x03, 0xc0, 0x21, 4, 1, 0, 6, 7, 2 }))
                lcp.PppReceive(b);
            lcp.Dispose(); // runs what is queued
            Assert.Equal(LcpState.AckSent, lcp.State);
            device.Stop();
        }

        [Fact]
        public void ProtocolRejectNamesTheProtocol()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            var lcp = new Lcp(ppp);
            // The PppMC side connected during Init, and what it transmits arrives on this accepted
            // client. The 5-second timeout turns a missing reply into an IOException instead of a
            // hang.
            using (var port = device.AcceptTcpClient())
            {
                port.ReceiveTimeout = 5000;
                foreach (byte b in Frame(lcp, new byte[] { 0xff, 0x03, 0x80, 0x57, 1, 1, 0, 4 })) // IPv6CP
                    lcp.PppReceive(b);
                byte[] f;
                // ReadFrame returns an empty array for the opening flag, and short pieces are
                // skipped until a frame of at least 10 bytes arrives.
                do
                    f = ReadFrame(port.GetStream());
                while (f.Length < 10);
                // Bytes 2 and 3 are the LCP protocol and byte 4 is code 8, Protocol-Reject. After
                // the id and 2-byte length, bytes 8 and 9 repeat the rejected protocol number.
                Assert.Equal(new byte[] { 0xc0, 0x21, 8 }, new[] { f[2], f[3], f[4] });
                Assert.Equal(new byte[] { 0x80, 0x57 }, new[] { f[8], f[9] });
            }
            lcp.Dispose();
            device.Stop();
        }

        [Fact]
        public void IpcpOptionsAreWalkedByTheirLength()
        {
            TcpListener device;
            var ppp = OpenPpp(out device);
            var lcp = new Lcp(ppp);
            // Configure-Request: address 127.0.1.1, then two DNS options, the first holding a byte 3
            byte[] payload = { 0xff, 0x03, 0x80, 0x21, 1, 1, 0, 22, 3, 6, 127, 0, 1, 1, 0x81, 6, 10, 3, 6, 1, 0x83, 6, 10, 0, 0, 2 };
            foreach (byte b in Frame(lcp, payload))
                lcp.PppReceive(b);
            Assert.Equal(IPAddress.Parse("127.0.1.1"), ppp.Remote);
            lcp.Dispose();
            device.Stop();
        }

        [Fact]
        public void FileWithoutHeaderSearchesOnlyTheLength()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                // The first 14 bytes are exactly "no header here", so the \r\n\r\n separator lies
                // outside the length searched.
                byte[] buffer = Encoding.ASCII.GetBytes("no header here\r\n\r\nnext");
                Utils.FileWithoutHeader(buffer, 0, 14);
                // no separator within the 14 bytes: dumped whole
                Assert.Equal("no header here", File.ReadAllText(Directory.GetFiles(dir)[0]));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SerialItemsWhileTheQueueIsDisposedAreDropped()
        {
            var ppp = new PppMC();
            Exception seen = null;
            // 300 rounds give the race many chances, and the loop stops at the first exception
            // seen.
            for (int n = 0; n < 300 && seen == null; n++)
            {
                var queue = new PppMCDataQueue(ppp);
                bool stop = false;
                var serial = new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (!stop)
                            queue.EnqueueData(new PppMCData(false, System.IO.Ports.SerialError.TXFull, null, PppState.Init));
                    }
                    catch (Exception e)
                    {
                        seen = e;
                    }
                });
                serial.Start();
                // Lets the producer thread get going, so Dispose happens while EnqueueData calls
                // are in flight. Enqueuing then continues until stop is set.
                System.Threading.Thread.Sleep(1);
                queue.Dispose();
                stop = true;
                serial.Join();
            }
            ppp.Dispose();
            Assert.Null(seen);
        }

        static readonly IPAddress Pc = IPAddress.Parse("10.0.0.2"), Unit = IPAddress.Parse("10.0.0.1");

        /// <summary>An active open to port 80 of the unit; the test is the unit, wire has what the PC sends.</summary>
        static Tcb OpenTcp(out Lcp lcp, out NetworkStream wire)
        {
            TcpListener device;
            PppMC ppp = OpenPpp(out device);
            // The single connection the PppMC made is kept as wire, and the listener is stopped
            // because no further connection is needed.
            wire = device.AcceptTcpClient().GetStream();
            device.Stop();
            lcp = new Lcp(ppp);
            ppp.Local = Pc;
            TcpIP.Instance.Ppp = ppp;
            TcpIP.Instance.LayerUp(Pc, Unit);
            // BitConverter keeps the address bytes in their memory order, so ip holds the
            // network-order bytes.
            var local = new PppNet.Socket { ip = BitConverter.ToUInt32(Pc.GetAddressBytes(), 0) };
            // Ports are stored as their network-order bytes: on a little-endian host, 0x5000 is
            // laid out as 00 50, which is port 80.
            var remote = new PppNet.Socket { ip = BitConverter.ToUInt32(Unit.GetAddressBytes(), 0), port = 0x5000 };
            return TcpIP.Instance.TcpOpen(local, remote, true, 1000);
        }

        /// <summary>OpenTcp, then the unit's SYN-ACK with sequence 5000.</summary>
        static Tcb Established(out Lcp lcp, out NetworkStream wire)
        {
            Tcb tcb = OpenTcp(out lcp, out wire);
            // SYN and ACK (0x12) with the unit's sequence 5000. The ack sndIss+1 covers the SYN
            // the PC sent.
            Arrive(lcp, tcb, 5000, tcb.sndIss + 1, 0x12, "");
            return tcb;
        }

        /// <summary>Hands the PC one segment from the unit, in an IP packet in a PPP frame.</summary>
        static void Arrive(Lcp lcp, Tcb tcb, int seq, int ack, byte flags, string text, int headerLength = 20)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            // 4 PPP bytes (ff 03 and protocol 0x0021), a 20-byte IP header, the TCP header and the
            // data.
            byte[] p = new byte[24 + headerLength + data.Length];
            // IPv4 with a 5-word header, total length excluding the 4 PPP bytes, don't-fragment
            // set, TTL 64 and protocol 6 (TCP).
            new byte[] { 0xff, 0x03, 0x00, 0x21, 0x45, 0, (byte)((p.Length - 4) >> 8), (byte)(p.Length - 4), 0, 0, 0x40, 0, 64, 6 }.CopyTo(p, 0);
            Unit.GetAddressBytes().CopyTo(p, 16);
            Pc.GetAddressBytes().CopyTo(p, 20);
            // The IP header checksum is computed over p[4..24) while its own field is still zero,
            // then stored big-endian at IP offset 10.
            ushort sum = PppMC.InChksum(p, 4, 20);
            p[14] = (byte)(sum >> 8);
            p[15] = (byte)sum;
            // The ports are copied as stored, so they are already in network order. Source and
            // destination are swapped because the segment comes from the remote end.
            BitConverter.GetBytes(tcb.remoteSoc.port).CopyTo(p, 24);
            BitConverter.GetBytes(tcb.localSoc.port).CopyTo(p, 26);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seq)).CopyTo(p, 28);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ack)).CopyTo(p, 32);
            // The data offset counts 4-byte words in the high nibble: 20 gives 0x50 and 24 gives
            // 0x60. The 4 option bytes of a 24-byte header stay zero.
            p[36] = (byte)(headerLength << 2);
            p[37] = flags;
            p[38] = 0x40; // window 16384
            data.CopyTo(p, 24 + headerLength);
            // the checksum covers the pseudo header: addresses, protocol and TCP length
            byte[] s = new byte[p.Length - 12];
            Array.Copy(p, 16, s, 0, 8);
            s[9] = 6;
            s[10] = (byte)((p.Length - 24) >> 8);
            s[11] = (byte)(p.Length - 24);
            Array.Copy(p, 24, s, 12, p.Length - 24);
            // The TCP checksum field p[40..41] is still zero when the sum is taken.
            sum = PppMC.InChksum(s, 0, s.Length);
            p[40] = (byte)(sum >> 8);
            p[41] = (byte)sum;
            foreach (byte b in Frame(lcp, p))
                lcp.PppReceive(b);
        }

        /// <summary>The bytes up to the next flag, unescaped; null at the end of the stream.</summary>
        static byte[] ReadFrame(Stream wire)
        {
            var frame = new MemoryStream();
            for (int b; (b = wire.ReadByte()) != PppMC.PppFlag; )
            {
                if (b < 0)
                    return null;
                // An escaped byte is the next byte XORed with PppXor. The returned frame still
                // starts with the address and control bytes.
                frame.WriteByte((byte)(b == PppMC.PppEsc ? wire.ReadByte() ^ PppMC.PppXor : b));
            }
            return frame.ToArray();
        }

        /// <summary>The TCP flags of the segments the PC sent, read until the wire is quiet.</summary>
        static List<int> SentFlags(NetworkStream wire)
        {
            var flags = new List<int>();
            // After 500 ms with no data, the read throws an IOException, which ends the loop and
            // counts as the wire being quiet.
            wire.ReadTimeout = 500;
            try
            {
                for (byte[] frame; (frame = ReadFrame(wire)) != null; )
                    if (frame.Length > 37 && frame[13] == 6) // ff 03 00 21, IP header, TCP header
                        flags.Add(frame[37]);
            }
            catch (IOException)
            {
            }
            return flags;
        }

        [Fact]
        public void ActiveOpenAcknowledgesTheSynAck()
        {
            Lcp lcp;
            NetworkStream wire;
            Established(out lcp, out wire);
            Assert.Equal(new List<int> { 0x02, 0x10 }, SentFlags(wire)); // SYN, then the handshake's ACK
        }

        [Fact]
        public void ResetAnsweringTheSynClosesTheConnection()
        {
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = OpenTcp(out lcp, out wire);
            // RST and ACK (0x14) acknowledging the SYN. Sequence 0 is allowed here because the ack
            // itself makes the reset acceptable in SYN-SENT.
            Arrive(lcp, tcb, 0, tcb.sndIss + 1, 0x14, ""); // RST, ACK: port closed
            Assert.Equal(TcpState.Closed, tcb.State);
        }

        [Fact]
        public void DataAfterATwentyByteHeaderIsReceivedWhole()
        {
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = Established(out lcp, out wire);
            // Sequence 5001 follows the SYN's 5000. 0x18 is PSH and ACK.
            Arrive(lcp, tcb, 5001, tcb.sndIss + 1, 0x18, "hello");
            byte[] buffer = new byte[16];
            int n = TcpIP.Instance.TcpReceive(tcb, buffer, 0, buffer.Length);
            // Math.Max keeps a negative return from TcpReceive from throwing in GetString, so such
            // a result fails as a text mismatch.
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer, 0, Math.Max(n, 0)));
        }

        [Fact]
        public void FinAfterDataIsAcknowledgedAfterTheData()
        {
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = Established(out lcp, out wire);
            Arrive(lcp, tcb, 5001, tcb.sndIss + 1, 0x19, "bye", 24); // FIN, PSH, ACK
            // 5005: three data bytes, then one more sequence number for the FIN. The 24-byte
            // header checks that the data is found after the options.
            Assert.Equal(5001 + 3 + 1, tcb.rcvNxt);
        }

        [Fact]
        public void ClosedConnectionIsFreedAfterTheUnitsFin()
        {
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = Established(out lcp, out wire);
            TcpIP.Instance.TcpClose(tcb); // FIN-WAIT-1
            SentFlags(wire); // the send worker has sent the FIN
            Arrive(lcp, tcb, 5001, tcb.sndNxt + 1, 0x10, ""); // FIN-WAIT-2
            Arrive(lcp, tcb, 5001, tcb.sndNxt + 1, 0x11, ""); // the unit's FIN
            // One timer poll of 1000 must be enough for the connection, now in its closing wait,
            // to reach Closed.
            TcpIP.Instance.TcpTimerPoll(1000);
            Assert.Equal(TcpState.Closed, tcb.State);
        }

        [Fact]
        public void TimedOutSendLeavesTheSemaphoreToItsHolder()
        {
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = OpenTcp(out lcp, out wire);
            PppMC ppp = TcpIP.Instance.Ppp;
            // The test thread takes the semaphore first, so the send and open below cannot get it
            // within 100.
            ppp.WaitIpSemaphore();
            Assert.Equal(-1, TcpIP.Instance.TcpSend(tcb, new byte[1], 0, 1, 0, 100));
            Assert.Null(TcpIP.Instance.TcpOpen(tcb.localSoc, tcb.remoteSoc, true, 100));
            // WaitIpSemaphore(0) failing shows that the calls that timed out released nothing they
            // never acquired.
            Assert.False(ppp.WaitIpSemaphore(0)); // still held here
            ppp.ReleaseIpSemaphore();
        }

        [Fact]
        public void DisposeClosesTheLinkAndItsConnections()
        {
            // TcpIP is a singleton: disposed in a domain of its own
            AppDomain domain = AppDomain.CreateDomain("dispose", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static DisposeTcpIP inside the new domain.
                domain.DoCallBack(DisposeTcpIP);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void DisposeTcpIP()
        {
            // Sets the hangup time through reflection on the domain's own TimeParameter before the
            // link is built.
            typeof(TimeParameter).GetProperty("PppMcModemHangupMs").SetValue(TimeParameter.UniqueInstance, 300);
            Lcp lcp;
            NetworkStream wire;
            Tcb tcb = OpenTcp(out lcp, out wire);
            TcpIP.Instance.Dispose();
            // Dispose must close open connections and drop the link, leaving Ppp null.
            Assert.Equal(TcpState.Closed, tcb.State);
            Assert.Null(TcpIP.Instance.Ppp);
        }
    }
}
