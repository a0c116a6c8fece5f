/*
 * Drives the program end to end through its SOAP commands, its HTTP gateway and its tray menu,
 * with the MasterID unit's web server (Web) answering on the far side of the serial line.
 * LinkTests share one program that is already linked when any of its tests starts, so a test that
 * changes the configuration sends it back before it ends. ConnectTests start a program for each
 * test because they drop, kill or reconfigure the link. Results are checked against the texts Web
 * builds, such as the fixed hardware numbers, the Code 100 and 201 download statuses and the 503
 * answer during a mode change.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Cydarel.Tests
{
    /// <summary>Commands that use the link to the MasterID stand-in; one program connected at start.</summary>
    public class LinkTests : IClassFixture<LinkTests.Program>
    {
        /// <summary>Dials COM1 at start, as the program does by default.</summary>
        public class Program : ProgramFixture
        {
            public Program() : base("", "", null)
            {
                // Calling Connected in the constructor means xUnit's class fixture hands every
                // test a program whose link is already up, so no test here connects for itself.
                Connected();
            }
        }

        /// <summary>
        /// Typed as the base ProgramFixture, because the tests use only its Soap, Get and Send
        /// helpers.
        /// </summary>
        readonly ProgramFixture p;

        public LinkTests(Program p)
        {
            this.p = p;
        }

        /// <summary>A MasterID package: tag "dR", 14-byte header, zero-terminated name, data.</summary>
        public static byte[] Package(string name)
        {
            // Web.Download accepts these bytes: it looks for "dR" at the start and reads the name
            // from offset 14 up to the next zero. "b12b_654321_p07" therefore becomes the vehicle
            // id, and the package is 14 + 15 + 1 + 3000 = 3030 bytes long.
            var b = new MemoryStream();
            b.Write(new byte[] { (byte)'d', (byte)'R', 0, 0, 0, 0, 0x10, 0, 0, 0x20, 0, 0, 0, 0 }, 0, 14);
            byte[] n = Encoding.ASCII.GetBytes(name);
            b.Write(n, 0, n.Length);
            b.WriteByte(0);
            // Web reads nothing past the zero that ends the name, so these zero bytes only make
            // the upload longer than its header.
            b.Write(new byte[3000], 0, 3000);
            return b.ToArray();
        }

        static string TempFile(byte[] data)
        {
            // A new GUID for each file keeps the files of repeated runs apart; the callers delete
            // them in finally.
            string f = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(f, data);
            return f;
        }

        [Fact]
        public void UnitStateIsAnswered()
        {
            Assert.Contains("<connection ok=\"1\" service=\"1\"/>", p.Soap("<checkconnection/>"));
            // Web's fixed part number 21345678 and serial number 00012345 come back one by one and
            // also joined as concat, 2134567800012345.
            Assert.Contains("<HWNumbers concat=\"2134567800012345\"><pn>21345678</pn><sn>00012345</sn>", p.Soap("<getmasteridhwnumbers/>"));
            Assert.Contains("<vehicleID>", p.Soap("<getmasteridvehicleid/>"));
            Assert.Contains("<progress done=", p.Soap("<progress/>"));
            // No download is running, so canceldownload is expected to fail with 901.
            Assert.Contains("<error code=\"901\">", p.Soap("<canceldownload/>"));
        }

        [Fact]
        public void SoapDownloadReportsTheUnitsCodeAndWritesTheBafResult()
        {
            string drop = Path.Combine(Path.GetTempPath(), "drop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drop);
            string package = TempFile(Package("b12b_654321_p07"));
            string other = TempFile(Encoding.ASCII.GetBytes("not a package"));
            try
            {
                // A drop folder that does not exist is refused, so the config is sent again with
                // the folder that was just created.
                Assert.Contains("does not exists", p.Soap("<config><dropfolder url=\"" + drop + "/missing/\"/><user id=\"U1\"/></config>"));
                Assert.Contains("ok=\"1\"", p.Soap("<config><dropfolder url=\"" + drop + "/\"/><user id=\"U1\"/></config>"));

                // Web answers Code 100 and stores the package name as its vehicle id. Exactly one
                // result file then appears in the drop folder, carrying the name, the user U1 from
                // the config and the code.
                Assert.Contains("<status ok=\"1\" command=\"download\"/>", p.Soap("<download file=\"" + package + "\" soapResponse=\"1\"/>"));
                Assert.Contains("<vehicleID>b12b_654321_p07</vehicleID>", p.Soap("<getmasteridvehicleid/>"));
                string[] results = Directory.GetFiles(drop, "*.xml");
                Assert.Single(results);
                string baf = File.ReadAllText(results[0]);
                Assert.Contains("b12b_654321_p07</NodeSWNo>", baf);
                Assert.Contains("<LoggedUserID>U1</LoggedUserID>", baf);
                Assert.Contains("code=\"100\"", baf);

                // Plain text has no "dR" tag, so Web finds no name and sets Code 201 "Not a
                // MasterID package". With soapResponse the SOAP answer carries this as an error;
                // without it the answer still contains "Code 201".
                Assert.Contains("<error code=\"201\"><message>Not a MasterID package", p.Soap("<download file=\"" + other + "\" soapResponse=\"1\"/>"));
                Assert.Contains("Code 201", p.Soap("<download file=\"" + other + "\"/>"));
                Assert.Contains("<error code=\"104\">", p.Soap("<download/>"));
            }
            finally
            {
                // An empty config is sent before the drop folder is deleted, so the shared program
                // keeps none of the settings this test made.
                p.Soap("<config/>");
                Directory.Delete(drop, true);
                File.Delete(package);
                File.Delete(other);
            }
        }

        [Fact]
        public void BrowserDownloadGoesThroughTheGatewayWithProgress()
        {
            // The unit's download.html holds only the form, so the progress iframe and
            // /local/bar.html show that the page came through the gateway.
            Assert.Contains("<iframe src=\"/local/bar.html\"", p.Get("/download.html").Text);
            Assert.Contains("<progress/>", p.Get("/local/bar.html").Text);

            byte[] data = Package("b12b_111111_p01");
            string boundary = "----cydareltest";
            var body = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"userfile\"; filename=\"p.bin\"\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            // Web's boundary regex takes "----cydareltest" from this unquoted header. The part
            // headers end at CRLF CRLF and the data stops at CRLF--boundary, so the package bytes
            // reach Download unchanged and give Code 100.
            HttpAnswer answer = p.Send(string.Format("POST /download.cgi HTTP/1.1\r\nHost: 127.0.0.1:{0}\r\nContent-Type: multipart/form-data; boundary={1}\r\nContent-Length: {2}\r\n\r\n",
                p.Port, boundary, body.Length), body.ToArray());
            Assert.Equal(200, answer.Status);
            Assert.Contains("Code 100: Download OK", answer.Text);
            // The Content-Length header is compared with the number of body bytes actually
            // received.
            Assert.Equal(answer.Body.Length.ToString(), answer.Field("Content-Length"));

            string progress = p.Soap("<progress/>");
            // The backreference \1 makes done and total the same number, and done must not be 0,
            // so the whole upload was counted.
            Assert.Matches("<progress done=\"(\\d+)\" total=\"\\1\"/>", progress);
            Assert.DoesNotContain("done=\"0\"", progress);
            Assert.Contains("<vehicleID>b12b_111111_p01</vehicleID>", p.Soap("<getmasteridvehicleid/>"));
        }

        [Fact]
        public void PackageAndStatusPageItemsAreParsed()
        {
            var info = new MasterIDPacageInfo();
            Assert.True(info.Parse(new MemoryStream(Package("b12b_654321_p07"))));
            Assert.Equal("b12b_654321_p07", info.Name);
            Assert.False(info.Parse(new MemoryStream(Encoding.ASCII.GetBytes("not a package, only text"))));
            // With a 5000-character name, the zero that ends it sits at offset 14 + 5000 = 5014.
            byte[] overrun = Package(new string('n', 5000));
            overrun[8] = overrun[9] = 0x10; // header length 4112 in either byte order: the name runs past it
            Assert.False(info.Parse(new MemoryStream(overrun)));

            var page = new M2MaidDownloadResponse();
            // The id is wrapped in FONT and B tags, and Parse is expected to return only the inner
            // text, 0000_H4B_P02.
            Assert.True(page.Parse("<DIV id=\"tg_vehicle_id_value\"><FONT COLOR=\"#0000DD\"><B>0000_H4B_P02</B></FONT></DIV>"));
            Assert.Equal("0000_H4B_P02", page.VehicleId);
        }
    }

    /// <summary>Connecting, disconnecting and noticing a dead unit, each with a program of its own.</summary>
    public class ConnectTests
    {
        [Fact]
        public void SoapConnectDisconnectAndAutodetect()
        {
            // With -n the program is not linked at start, as the first checkconnection shows.
            using (var p = new ProgramFixture("-n", "", null).Ready())
            {
                Assert.Contains("<connection ok=\"0\"", p.Soap("<checkconnection/>"));
                Assert.Contains("<device device=\"COM1\"/>", p.Soap("<connect device=\"COM1\"/>"));
                // While this program holds COM1, autodetect is expected to fail with 201; after
                // the disconnect, the same autodetect finds COM1.
                Assert.Contains("<error code=\"201\">", p.Soap("<connect device=\"autodetect\"/>"));
                Assert.Contains("ok=\"1\"", p.Soap("<disconnect/>"));
                Assert.Contains("<connection ok=\"0\"", p.Soap("<checkconnection/>"));
                // ATH in the output shows that the disconnect hung up the modem line.
                Assert.Contains("command ATH", p.Output);
                Assert.Contains("<error code=\"211\">", p.Soap("<progress/>"));
                Assert.Contains("<device device=\"COM1\"/>", p.Soap("<connect device=\"autodetect\"/>"));
                Assert.Contains("<connection ok=\"1\" service=\"1\"/>", p.Soap("<checkconnection/>"));
            }
        }

        [Fact]
        public void MissingPortsAndSilentDevicesAreReported()
        {
            // With null as the second fixture argument, COM7 is expected to give 203 and COM1 202;
            // a connect with no device gives 104.
            using (var p = new ProgramFixture("-n", null, null).Ready())
            {
                Assert.Contains("<error code=\"203\">", p.Soap("<connect device=\"COM7\"/>"));
                Assert.Contains("<error code=\"202\">", p.Soap("<connect device=\"COM1\"/>"));
                Assert.Contains("<error code=\"104\">", p.Soap("<connect/>"));
            }
        }

        [Fact]
        public void SoapPowerUpConnectWaitsForTheBootText()
        {
            using (var p = new ProgramFixture("-n", "--powerup-ms 1500", null).Ready())
            {
                // With powerup="1" the connect is expected to succeed only after the unit's boot
                // text, which the output then records.
                Assert.Contains("<device device=\"COM1\"/>", p.Soap("<connect device=\"COM1\" powerup=\"1\"/>"));
                Assert.Contains("power up: boot text", p.Output);
            }
        }

        [Fact]
        public void TrayConnectDisconnectAndReconnectShowTheState()
        {
            using (var p = new ProgramFixture("-n", "", null).Ready())
            {
                Desktop.Menu(0, 0);                                             // Connect > COM1
                Desktop.WaitWindow("MasterID: +Connected COM1", 30000);       // the state shows on change
                p.Connected();                                                  // connect worker done
                Desktop.Menu(1);                                                // Disconnect
                Desktop.WaitWindow("MasterID: +NOT Connected", 30000);
                Desktop.Menu(0, 2);                                             // Connect > Reconnect COM1
                // Reconnect opens no window to wait for, so the test polls the link state through
                // SOAP for up to 30 s.
                ProgramFixture.WaitFor(() => p.Soap("<checkconnection/>").Contains("ok=\"1\""), 30000, "reconnection");
            }
        }

        [Fact]
        public void TrayPowerUpConnect()
        {
            using (var p = new ProgramFixture("-n", "--powerup-ms 1500", null).Ready())
            {
                // PowerUp connect is chosen first and then COM1 from the Connect submenu; the boot
                // text in the output shows that the connection went through power up.
                Desktop.Menu(2);                                                // PowerUp connect
                Desktop.Menu(0, 0);                                             // Connect > COM1
                ProgramFixture.WaitFor(() => p.Soap("<checkconnection/>").Contains("ok=\"1\""), 30000, "connection");
                Assert.Contains("power up: boot text", p.Output);
            }
        }

        [Fact]
        public void DeadUnitIsNoticedAndTheLinkDropped()
        {
            using (var p = new ProgramFixture("", "", null).Connected())
            {
                // Killing the unit's process leaves the port silent; the program has to notice
                // this on its own within 30 s and log a broken link.
                p.Device.Kill();
                ProgramFixture.WaitFor(() => p.Soap("<checkconnection/>").Contains("ok=\"0\""), 30000, "link dropped");
                Assert.Contains("Broken", p.Log());
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CancelDownloadDropsTheLinkAndReconnects()
        {
            // 200000 zero bytes have no "dR" tag, so even a finished upload would be refused; the
            // size only keeps the transfer running long enough to cancel it.
            string big = Path.Combine(Path.GetTempPath(), "big-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(big, new byte[200000]);
            try
            {
                using (var p = new ProgramFixture("", "", null).Connected())
                {
                    // The download call runs on another task, so this thread can poll progress and
                    // send the cancel while the transfer is running.
                    var download = System.Threading.Tasks.Task.Run(() => p.Soap("<download file=\"" + big + "\"/>"));
                    // The cancel is sent only after progress has left done="0", so it interrupts
                    // bytes that are already moving.
                    ProgramFixture.WaitFor(() => !p.Soap("<progress/>").Contains("done=\"0\""), 20000, "download running");
                    Assert.Contains("<status ok=\"1\" command=\"canceldownload\"/>", p.Soap("<canceldownload/>"));
                    // The cancelled download answers ok="0", and the link is expected to be up
                    // again afterwards.
                    Assert.Contains("ok=\"0\"", await download);
                    Assert.Contains("<connection ok=\"1\"", p.Soap("<checkconnection/>"));
                }
            }
            finally
            {
                File.Delete(big);
            }
        }

        [Fact]
        public void ModeChangeIsSeenAsServiceUnavailable()
        {
            using (var p = new ProgramFixture("", "--busy-ms 8000", null).Connected())
            {
                // This GET makes Web set its busy window; until the window ends, Route answers
                // every request with 503.
                Assert.Equal(200, p.Get("/start_sys_sw.html").Status);
                // the mode change page itself is a 200; the monitor's next status read meets the 503
                ProgramFixture.WaitFor(() => p.Soap("<checkconnection/>").Contains("service=\"0\""), 8000, "503 seen");
                // While the unit is still busy, progress is expected to fail with 220.
                Assert.Contains("<error code=\"220\">", p.Soap("<progress/>"));
            }
        }

        [Fact]
        public void ExitFromTheTrayHangsUp()
        {
            using (var p = new ProgramFixture("", "", null).Connected())
            {
                // Item 4 of the tray menu is Exit.
                Desktop.Menu(4);
                Assert.True(p.Program.WaitForExit(20000));
                // "+++" is the escape back to modem command mode, which the program sends before
                // it hangs up.
                Assert.Contains("+++: back to command mode", p.Output);
            }
        }

        [Fact]
        public void DeadUnitIsNoticedByTheStatusPageWithoutPinging()
        {
            // The same check as in DeadUnitIsNoticedAndTheLinkDropped, but with -m, so the log has
            // to name the broken HTTP connection.
            using (var p = new ProgramFixture("-m", "", null).Connected())
            {
                p.Device.Kill();
                // -m: only failed status page requests can drop the link
                ProgramFixture.WaitFor(() => p.Soap("<checkconnection/>").Contains("ok=\"0\""), 60000, "link dropped");
                Assert.Contains("Broken HTTP connection", p.Log());
            }
        }
    }
}
