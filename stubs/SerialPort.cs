// Stand-in for System.IO.Ports.SerialPort, compiled into PppNet when not building on Windows:
// this machine has no serial hardware and Mono never raises SerialPort.DataReceived. A port name
// leads to a loopback TCP port taken from the setting CYDAREL_SERIAL_PORTS (environment), for
// example "COM3=5023;COM4=5024"; the MasterID stand-in (stubs/masterid) listens there. Inside
// PppNet this class shadows the framework's one, so PppMC stays as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PppNet
{
    internal class SerialPort : IDisposable
    {
        public const string PortsSetting = "CYDAREL_SERIAL_PORTS";

        private TcpClient link;
        private NetworkStream stream;
        private Thread reader;
        private readonly List<byte> received = new List<byte>();

        public SerialPort(string portName)
        {
            PortName = portName;
        }

        // Line settings: kept, a TCP link has no use for them.
        public int BaudRate { get; set; }
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public bool DiscardNull { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public string PortName { get; set; }
        public bool IsOpen { get { return stream != null; } }
        public Stream BaseStream { get { return stream; } }

        public event SerialDataReceivedEventHandler DataReceived;
        // A TCP link has no framing or parity errors, so nothing raises it.
        public event SerialErrorReceivedEventHandler ErrorReceived;

        /// <summary>Port names of the setting, as "COM3".</summary>
        public static string[] GetPortNames()
        {
            return new List<string>(Ports().Keys).ToArray();
        }

        private static Dictionary<string, int> Ports()
        {
            Dictionary<string, int> ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string setting = Environment.GetEnvironmentVariable(PortsSetting) ?? "";
            foreach (string entry in setting.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=');
                int tcpPort;
                if (pair.Length == 2 && int.TryParse(pair[1], out tcpPort))
                    ports[pair[0].Trim()] = tcpPort;
            }
            return ports;
        }

        /// <summary>Connects to the device; a port whose device does not answer is missing.</summary>
        public void Open()
        {
            int tcpPort;
            if (!Ports().TryGetValue(PortName, out tcpPort))
                throw new IOException(string.Format("The port '{0}' does not exist.", PortName));
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, tcpPort);
            }
            catch (SocketException)
            {
                client.Close();
                throw new IOException(string.Format("The port '{0}' does not exist.", PortName));
            }
            client.NoDelay = true;
            link = client;
            stream = client.GetStream();
            reader = new Thread(Receive);
            reader.Name = "SerialPort:" + PortName;
            reader.IsBackground = true;
            reader.Start();
        }

        private void Receive()
        {
            NetworkStream s = stream;
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < n; i++)
                            received.Add(buffer[i]);
                    }
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                        handler(this, null);
                }
            }
            catch (Exception)
            {
                // link closed
            }
        }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = Math.Min(count, received.Count);
                received.CopyTo(0, buffer, offset, n);
                received.RemoveRange(0, n);
                return n;
            }
        }

        public void DiscardInBuffer()
        {
            lock (received) received.Clear();
        }

        public void DiscardOutBuffer()
        {
        }

        public void Close()
        {
            if (link != null)
            {
                link.Close();
                link = null;
                stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
