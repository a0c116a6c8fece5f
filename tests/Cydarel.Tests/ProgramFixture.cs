using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The programs share one display and its tray: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cydarel.Tests
{
    /// <summary>
    /// Runs Cydarel.exe under mono from a temp copy of its output folder, the way the README
    /// starts it, with the MasterID stand-in behind COM1 (CYDAREL_SERIAL_PORTS) and the short
    /// timings of fast-timeparameter.xml. The log goes to Folder/cydarel.log (-l).
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string Folder;
        public readonly int Port;
        public readonly int DevicePort;
        public readonly Process Program;
        public readonly Process Device;
        private readonly StringBuilder output = new StringBuilder();

        static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;
        // tests/Cydarel.Tests/bin/<configuration>/net48/
        static readonly string Configuration = new DirectoryInfo(TestDir).Parent.Name;
        static readonly string Root = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", "..", ".."));
        public static readonly string ProgramDir = Path.Combine(Root, "Cydarel", "bin", Configuration, "net48");
        public static readonly string DeviceExe = Path.Combine(Root, "stubs", "masterid", "bin", Configuration, "net48", "masterid.exe");

        /// <param name="args">program options besides -p and -l</param>
        /// <param name="deviceArgs">stand-in options besides --port; null: no device</param>
        /// <param name="prepare">changes to the program folder before the start</param>
        public ProgramFixture(string args, string deviceArgs, Action<string> prepare)
        {
            Folder = Path.Combine(Path.GetTempPath(), "cydarel-" + Guid.NewGuid().ToString("N"));
            CopyDir(ProgramDir, Folder);
            File.Copy(Path.Combine(TestDir, "fast-timeparameter.xml"), Path.Combine(Folder, "timeparameter.xml"), true);
            File.Delete(LogFile); // one the README's start left there
            if (prepare != null)
                prepare(Folder);
            Port = FreePort();
            DevicePort = FreePort();
            if (deviceArgs != null)
            {
                Device = Start(DeviceExe, "--port " + DevicePort + " " + deviceArgs, Path.GetDirectoryName(DeviceExe));
                WaitFor(() => Connects(DevicePort), 10000, "device");
            }
            // the icon docks only into a tray that is there when the program starts
            Desktop.StartTray();
            // -? counts only as the first option
            Program = Start(Path.Combine(Folder, "Cydarel.exe"), string.Format("{2} -p{0} -l {1}", Port, LogFile, args), Folder);
        }

        public string LogFile { get { return Path.Combine(Folder, "cydarel.log"); } }

        /// <summary>The log so far (shared read, the program keeps writing).</summary>
        public string Log()
        {
            using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        /// <summary>Waits until the web server answers (not for programs that stop at a dialog).</summary>
        public ProgramFixture Ready()
        {
            WaitFor(() => Connects(Port), 30000, "web server");
            return this;
        }

        /// <summary>Waits until the link to the unit is up, as checkconnection tells.</summary>
        public ProgramFixture Connected()
        {
            Ready();
            WaitFor(() => Soap("<checkconnection/>").Contains("ok=\"1\""), 30000, "connection");
            return this;
        }

        private Process Start(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["CYDAREL_SERIAL_PORTS"] = "COM1=" + DevicePort;
            var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>Posts one SOAP method element in an envelope; the answer's text.</summary>
        public string Soap(string method)
        {
            return Post("/obvinorsoapserver", "<Envelope><Body>" + method + "</Body></Envelope>").Text;
        }

        public HttpAnswer Get(string path)
        {
            return Send(string.Format("GET {0} HTTP/1.1\r\nHost: 127.0.0.1:{1}\r\nUser-Agent: Mozilla/5.0 (X11; Linux x86_64)\r\nConnection: close\r\n\r\n", path, Port), null);
        }

        public HttpAnswer Post(string path, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            return Send(string.Format("POST {0} HTTP/1.1\r\nHost: 127.0.0.1:{1}\r\nContent-Type: text/xml\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n", path, Port, b.Length), b);
        }

        /// <summary>Sends a raw request and reads the answer to the close.</summary>
        public HttpAnswer Send(string head, byte[] body)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, Port);
                client.ReceiveTimeout = 60000;
                var s = client.GetStream();
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                if (body != null)
                    s.Write(body, 0, body.Length);
                var all = new MemoryStream();
                s.CopyTo(all);
                return new HttpAnswer(all.ToArray());
            }
        }

        public static void WaitFor(Func<bool> done, int ms, string what)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                try
                {
                    if (done())
                        return;
                }
                catch (Exception)
                {
                }
                if (DateTime.Now > until)
                    throw new TimeoutException("Waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public static bool Connects(int port)
        {
            using (var c = new TcpClient())
            {
                try
                {
                    c.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Dispose()
        {
            foreach (var p in new[] { Program, Device })
            {
                if (p == null)
                    continue;
                try
                {
                    if (!p.HasExited)
                        p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>One HTTP answer: status, header text and body.</summary>
    public class HttpAnswer
    {
        public readonly int Status;
        public readonly string Header;
        public readonly byte[] Body;

        public HttpAnswer(byte[] raw)
        {
            string all = Encoding.GetEncoding("ISO-8859-1").GetString(raw);
            int end = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            Header = end < 0 ? all : all.Substring(0, end);
            Body = new byte[end < 0 ? 0 : raw.Length - end - 4];
            Array.Copy(raw, raw.Length - Body.Length, Body, 0, Body.Length);
            string[] first = Header.Split(' ');
            Status = first.Length > 1 ? int.Parse(first[1]) : 0;
        }

        public string Text { get { return Encoding.UTF8.GetString(Body); } }

        /// <summary>Value of a header field, null when missing.</summary>
        public string Field(string name)
        {
            foreach (string line in Header.Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(name.Length + 1).Trim();
            return null;
        }
    }
}
