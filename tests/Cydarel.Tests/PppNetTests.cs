using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
            ushort fcs = (ushort)(Crc102.PppFcs16(PppMC.CrcInit, payload, 0, payload.Length) ^ 0xffff);
            byte[] data = new byte[payload.Length + 2];
            payload.CopyTo(data, 0);
            data[payload.Length] = (byte)fcs;
            data[payload.Length + 1] = (byte)(fcs >> 8);
            byte[] frame = new byte[2 * data.Length + 2];
            int wi = 0;
            frame[wi++] = PppMC.PppFlag;
            foreach (byte b in data)
                lcp.PppEscape(b, frame, ref wi);
            frame[wi++] = PppMC.PppFlag;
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
            Assert.Equal(payload.Length + 2 + 2, frame.Length - 2); // FCS and two escapes between the flags

            byte[] bad = (byte[])frame.Clone();
            bad[3] ^= 0x01;
            foreach (byte b in bad)
                lcp.PppReceive(b);
            Assert.Equal(-1, ppp.RxData); // FCS wrong: not processed

            foreach (byte b in frame)
                lcp.PppReceive(b);
            Assert.Equal(4, ppp.RxData); // processed: data starts after address, control, protocol
            Assert.Equal(payload.Length, ppp.RxDataEnd);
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
            for (int code = 0; code < 256; code++)
                Assert.False(((LcpCode)code).ToString().StartsWith("PPP_e"));
            Assert.Equal(LcpCode.DiscardRequest, (LcpCode)11);
        }

        [Fact]
        public unsafe void IPv4AdrKeepsNetworkOrder()
        {
            var adr = new IPv4Adr();
            adr.IPAddress = IPAddress.Parse("127.0.1.2");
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
            Assert.Equal(svg, ZipCompression.Decompress(packed.ToArray()));
        }

        /// <summary>A TimeParameter read from timeparameter.xml in dir, as the program reads it at start.</summary>
        static TimeParameter ReadTimeParameters(string dir)
        {
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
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
            string dir = Path.Combine(Path.GetTempPath(), "tp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, TimeParameter.TimeParameterFile);
            try
            {
                // missing file: read problem, built-in values
                TimeParameter missing = ReadTimeParameters(dir);
                Assert.True(missing.HadReadProblems);
                Assert.Contains("File not found", missing.ReadProblems);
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
            TcpIP.Instance.Ppp = ppp;
            TcpIP.Instance.LayerUp(IPAddress.Parse("127.0.1.2"), IPAddress.Parse("127.0.1.1"));
            try
            {
                var http = new HttpClient(new Uri("http://127.0.1.1/mid.html?id=7"), "GET", new System.Collections.Generic.Dictionary<string, string>(), TcpIP.Instance);
                // the link is not up, so the request waits in the send buffer
                var tcb = (Tcb)typeof(HttpClient).GetField("tcb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(http);
                Assert.StartsWith("GET /mid.html?id=7 HTTP/1.1\r\n", System.Text.Encoding.ASCII.GetString(tcb.sndBuf.buffer, 0, tcb.sndBuf.wi));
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
            using (var port = device.AcceptTcpClient())
            {
                port.ReceiveTimeout = 5000;
                foreach (byte b in Frame(lcp, new byte[] { 0xff, 0x03, 0x80, 0x57, 1, 1, 0, 4 })) // IPv6CP
                    lcp.PppReceive(b);
                var frame = new MemoryStream();
                var s = port.GetStream();
                for (int b = s.ReadByte(); frame.Length < 10 || b != PppMC.PppFlag; b = s.ReadByte())
                    if (b != PppMC.PppFlag)
                        frame.WriteByte((byte)(b == PppMC.PppEsc ? s.ReadByte() ^ PppMC.PppXor : b));
                byte[] f = frame.ToArray();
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
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes("no header here\r\n\r\nnext");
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
                System.Threading.Thread.Sleep(1);
                queue.Dispose();
                stop = true;
                serial.Join();
            }
            ppp.Dispose();
            Assert.Null(seen);
        }
    }
}
