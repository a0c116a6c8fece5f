// Stand-in for the MasterID unit behind the serial line: options and the listening loop. A
// connection to the loopback port is the serial port being opened; connections are served one
// after another.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MasterId
{
    internal class Options
    {
        public int Port = 5023;
        public int PowerUpMs = -1;
        public IPAddress ClientIp = IPAddress.Parse("127.0.1.2");
        public IPAddress DeviceIp = IPAddress.Parse("127.0.1.1");
        public int BusyMs = 3000;
        public string Www;
        public string VehicleId = "0000_H4B_P02";

        public const string Usage =
            "masterid [--port N] [--powerup-ms N] [--client-ip A] [--device-ip A] [--busy-ms N] [--www DIR] [--vehicle-id ID]\n" +
            "  --port N         TCP port on 127.0.0.1 standing for the serial line (5023)\n" +
            "  --powerup-ms N   off when the port opens, boot text after N ms, then waits for ESC (off)\n" +
            "  --client-ip A    address given to the PC in IPCP (127.0.1.2)\n" +
            "  --device-ip A    address of the unit (127.0.1.1)\n" +
            "  --busy-ms N      503 answers after start_sys_sw.html / start_bl.html (3000)\n" +
            "  --www DIR        folder of further pages (none)\n" +
            "  --vehicle-id ID  vehicle id before any download (0000_H4B_P02)";

        /// <summary>The options, or null when help is asked.</summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (name == "-?" || name == "-h" || name == "--help")
                {
                    return null;
                }
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("value missing after " + name);
                }
                string value = args[++i];
                switch (name)
                {
                    case "--port": o.Port = int.Parse(value); break;
                    case "--powerup-ms": o.PowerUpMs = int.Parse(value); break;
                    case "--client-ip": o.ClientIp = IPAddress.Parse(value); break;
                    case "--device-ip": o.DeviceIp = IPAddress.Parse(value); break;
                    case "--busy-ms": o.BusyMs = int.Parse(value); break;
                    case "--www": o.Www = Path.GetFullPath(value); break;
                    case "--vehicle-id": o.VehicleId = value; break;
                    default: throw new ArgumentException("unknown option " + name);
                }
            }
            return o;
        }
    }

    internal static class Program
    {
        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + string.Format(format, args));
        }

        private static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\n" + Options.Usage);
                return 2;
            }
            if (options == null)
            {
                Console.WriteLine(Options.Usage);
                return 0;
            }
            Web web = new Web(options);
            TcpListener listener = new TcpListener(IPAddress.Loopback, options.Port);
            listener.Start();
            Log("MasterID stand-in on 127.0.0.1:{0}, device {1}, client {2}{3}", options.Port, options.DeviceIp,
                options.ClientIp, options.PowerUpMs >= 0 ? ", power-up after " + options.PowerUpMs + " ms" : "");
            while (true)
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    socket.NoDelay = true;
                    Log("port opened");
                    new Line(socket, options, web).Run();
                    Log("port closed");
                }
            }
        }
    }
}
