// Stand-in for the HttpServer library (namespaces HttpServer, HttpServer.HttpModules,
// HttpServer.Sessions, HttpServer.M2Stream) that Cydarel's modules plug into. No registry serves
// it, so this holds only the members Cydarel calls: a loopback listener, one thread a connection,
// one request a connection, modules asked in the order added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpServer.HttpModules;
using HttpServer.M2Stream;
using HttpServer.Sessions;

namespace HttpServer
{
    public interface IHttpRequest
    {
        /// <summary>Path of the request target without the query, as sent.</summary>
        string UriPath { get; }
        string Method { get; }
        Stream Body { get; }
    }

    public interface IHttpResponse
    {
        string ContentType { get; set; }
        Stream Body { get; }
    }

    public class HttpServer
    {
        public static HttpServer Current { get; private set; }

        private readonly List<HttpModule> modules = new List<HttpModule>();
        private TcpListener listener;
        private Thread acceptThread;

        public void Add(HttpModule module)
        {
            modules.Add(module);
        }

        public void Start(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            listener.Start();
            Current = this;
            acceptThread = new Thread(Accept);
            acceptThread.Name = "HttpServer:Accept";
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
        }

        /// <summary>
        /// Gives the response this status and a small page with the message.
        /// </summary>
        public void ErrorPage(IHttpResponse response, HttpStatusCode status, string message)
        {
            M2HttpResponse res = (M2HttpResponse)response;
            res.Status = status;
            res.ContentType = "text/html";
            byte[] page = Encoding.UTF8.GetBytes(string.Format(
                "<html><body><h1>{0} {1}</h1><p>{2}</p></body></html>",
                (int)status, status, WebUtility.HtmlEncode(message)));
            res.Body.SetLength(0);
            res.Body.Write(page, 0, page.Length);
        }

        private void Accept()
        {
            TcpListener l = listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Thread t = new Thread(Serve);
                t.Name = "HttpServer:Serve";
                t.IsBackground = true;
                t.Start(client);
            }
        }

        private void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                NetworkStream net = client.GetStream();
                M2HttpRequest request = M2HttpRequest.Read(net);
                if (request == null)
                {
                    return;
                }
                M2HttpResponse response = new M2HttpResponse(net);
                bool handled = false;
                foreach (HttpModule module in modules)
                {
                    // Every module gets a null session here, whereas the HttpServer library hands
                    // modules a session object for the request.
                    if (module.Process(request, response, null))
                    {
                        handled = true;
                        break;
                    }
                }
                if (!handled)
                {
                    ErrorPage(response, HttpStatusCode.NotFound, "No module serves " + request.UriPath);
                }
                response.Finish();
            }
        }
    }
}

namespace HttpServer.Sessions
{
    public interface IHttpSession
    {
    }
}

namespace HttpServer.HttpModules
{
    public abstract class HttpModule
    {
        /// <summary>True when this module answered the request.</summary>
        public abstract bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session);
    }

    /// <summary>
    /// Serves the files of a folder under a path prefix.
    /// </summary>
    public class FileModule : HttpModule
    {
        private readonly string baseUri;
        private readonly string basePath;

        public FileModule(string baseUri, string basePath)
        {
            this.baseUri = baseUri;
            this.basePath = basePath;
        }

        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            if (!request.UriPath.StartsWith(baseUri, StringComparison.Ordinal))
                return false;
            string name = Uri.UnescapeDataString(request.UriPath.Substring(baseUri.Length));
            string file = Path.GetFullPath(Path.Combine(basePath, name));
            if (!file.StartsWith(Path.GetFullPath(basePath), StringComparison.Ordinal) || !File.Exists(file))
                return false;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": case ".htm": response.ContentType = "text/html"; break;
                case ".js": response.ContentType = "text/javascript"; break;
                case ".css": response.ContentType = "text/css"; break;
                default: response.ContentType = "application/octet-stream"; break;
            }
            byte[] data = File.ReadAllBytes(file);
            response.Body.Write(data, 0, data.Length);
            return true;
        }
    }
}

namespace HttpServer.M2Stream
{
    public class M2HttpRequest : IHttpRequest
    {
        public string UriPath { get; private set; }
        public string Method { get; private set; }
        public Stream Body { get; private set; }
        /// <summary>http://[Host header][request target]</summary>
        public Uri Uri { get; private set; }
        /// <summary>Every byte received for the request, header and body.</summary>
        public Stream RawReqStream { get; private set; }

        /// <summary>
        /// Reads one request: request line, headers, then Content-Length bytes of body. Null when
        /// the client sent no whole header.
        /// </summary>
        internal static M2HttpRequest Read(Stream net)
        {
            MemoryStream raw = new MemoryStream();
            int end = -1;
            byte[] buf = new byte[8192];
            while (end < 0)
            {
                int n = net.Read(buf, 0, buf.Length);
                if (n <= 0)
                    return null;
                raw.Write(buf, 0, n);
                end = IndexOfHeaderEnd(raw.GetBuffer(), (int)raw.Length);
            }
            string head = Encoding.ASCII.GetString(raw.GetBuffer(), 0, end);
            string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
                return null;
            string host = "127.0.0.1";
            int length = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string value = lines[i].Substring(colon + 1).Trim();
                if (name == "host")
                    host = value;
                else if (name == "content-length")
                    int.TryParse(value, out length);
            }
            int bodyStart = end + 4;
            while (raw.Length < bodyStart + length)
            {
                int n = net.Read(buf, 0, buf.Length);
                if (n <= 0)
                    break;
                raw.Write(buf, 0, n);
            }
            string target = requestLine[1];
            int query = target.IndexOf('?');
            M2HttpRequest request = new M2HttpRequest();
            request.Method = requestLine[0];
            request.UriPath = query < 0 ? target : target.Substring(0, query);
            request.Uri = new Uri("http://" + host + target);
            request.Body = new MemoryStream(raw.ToArray(), bodyStart, (int)raw.Length - bodyStart);
            raw.Position = 0;
            request.RawReqStream = raw;
            return request;
        }

        private static int IndexOfHeaderEnd(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    return i;
            return -1;
        }
    }

    public class M2HttpResponse : IHttpResponse
    {
        private readonly Stream net;
        private bool raw;
        private bool aborted;

        internal M2HttpResponse(Stream net)
        {
            this.net = net;
            Status = HttpStatusCode.OK;
            ContentType = "text/html";
            Body = new MemoryStream();
        }

        public HttpStatusCode Status { get; set; }
        public string ContentType { get; set; }
        public Stream Body { get; private set; }

        /// <summary>The module writes the whole answer, header included, with SendBuffer.</summary>
        public void StartSending()
        {
            raw = true;
        }

        public void SendBuffer(byte[] buffer, int length)
        {
            if (!aborted)
                net.Write(buffer, 0, length);
        }

        public void StopSending()
        {
            net.Flush();
        }

        /// <summary>The answer is cut off: the connection closes with what was sent.</summary>
        public void CouldNotSendMore()
        {
            aborted = true;
        }

        /// <summary>Sends a response that was not sent raw, then the connection closes.</summary>
        internal void Finish()
        {
            if (raw || aborted)
            {
                net.Flush();
                return;
            }
            // Every answer carries "Connection: close", and the connection ends after this one
            // request; the HttpServer library can keep a connection alive for further requests.
            string header = string.Format(
                "HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                (int)Status, Status, ContentType, Body.Length);
            byte[] h = Encoding.ASCII.GetBytes(header);
            net.Write(h, 0, h.Length);
            ((MemoryStream)Body).WriteTo(net);
            net.Flush();
        }
    }
}
