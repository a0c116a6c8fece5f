// Stand-in for the MasterID unit behind the serial line: its web server. HTTP/1.0 answers with
// Content-Length, then the connection closes. The unit's state (vehicle id, last download
// status, busy time after a mode change) lasts over port openings. Text is Latin-1, byte for byte.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MasterId
{
    internal class Web
    {
        private const string HardwarePartNumber = "21345678";
        private const string HardwareSerialNumber = "00012345";
        private const RegexOptions Lines = RegexOptions.IgnoreCase | RegexOptions.Multiline;

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly Options options;
        private string vehicleId;
        private int statusCode;
        private string statusText = "Ready";
        private DateTime busyUntil;

        public Web(Options options)
        {
            this.options = options;
            vehicleId = options.VehicleId;
        }

        /// <summary>The whole answer to a request, or null while the request is incomplete.</summary>
        public byte[] Answer(byte[] request, int length)
        {
            string head = Latin1.GetString(request, 0, Math.Min(length, 16384));
            int end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }
            head = head.Substring(0, end + 2);
            Match contentLength = Regex.Match(head, @"^content-length:\s*(\d+)", Lines);
            int bodyLength = contentLength.Success ? int.Parse(contentLength.Groups[1].Value) : 0;
            // Answer once the whole body, as long as Content-Length says, is in.
            if (length < end + 4 + bodyLength)
            {
                return null;
            }
            string[] first = head.Substring(0, head.IndexOf('\r')).Split(' ');
            string path = (first.Length > 1 ? first[1] : "/").Split('?')[0];
            string contentType = Regex.Match(head, @"^content-type:\s*([^\r\n]*)", Lines).Groups[1].Value;
            string answer = Route(first[0].ToUpperInvariant(), path, contentType, Latin1.GetString(request, end + 4, bodyLength));
            Program.Log("HTTP {0} {1} -> {2}", first[0], path, answer.Substring(0, answer.IndexOf('\r')));
            return Latin1.GetBytes(answer);
        }

        private string Route(string method, string path, string contentType, string body)
        {
            if (DateTime.Now < busyUntil)
            {
                return Reply(503, "Service Unavailable", "text/html", Page("503 Service Unavailable"));
            }
            if (method == "POST" && path.Contains("download"))
            {
                Download(Regex.Match(contentType, "boundary=\"?([^\";]+)", RegexOptions.IgnoreCase).Groups[1].Value, body);
                return Reply(200, "OK", "text/html", MidPage());
            }
            string file = options.Www == null ? null : Path.GetFullPath(Path.Combine(options.Www, path.TrimStart('/')));
            if (method != "GET")
            {
                return Reply(404, "Not Found", "text/html", Page("404 Not Found"));
            }
            if (path == "/mid.html")
            {
                return Reply(200, "OK", "text/html", MidPage());
            }
            if (path == "/start_sys_sw.html" || path == "/start_bl.html")
            {
                busyUntil = DateTime.Now.AddMilliseconds(options.BusyMs);
                return Reply(200, "OK", "text/html", Page("Changing mode: " + path.Substring(1)));
            }
            if (file != null && file.StartsWith(options.Www) && File.Exists(file))
            {
                return Reply(200, "OK", ContentType(file), Latin1.GetString(File.ReadAllBytes(file)));
            }
            if (path == "/download.html")
            {
                // Cydarel's FixHtml puts its progress iframe before this form.
                return Reply(200, "OK", "text/html", Page(
                    "<FORM ACTION=\"download.cgi\" METHOD=\"POST\" ENCTYPE=\"multipart/form-data\">\r\n" +
                    "<INPUT TYPE=\"file\" NAME=\"userfile\"> <INPUT TYPE=\"submit\" VALUE=\"Download\">\r\n</FORM>"));
            }
            return Reply(404, "Not Found", "text/html", Page("404 Not Found"));
        }

        /// <summary>
        /// Takes the userfile part of a multipart body: its headers end at an empty line (Mono
        /// writes them with LF only), its data at the next CRLF--boundary or the body end. A
        /// package (tag "dR", zero-terminated name after the 14-byte header) gives Code 100 and
        /// its name becomes the vehicle id; anything else an error code.
        /// </summary>
        private void Download(string boundary, string body)
        {
            string b = Regex.Escape(boundary);
            string file = null;
            foreach (Match part in Regex.Matches(body, "--" + b + @"[^\n]*\n(?<head>(?:[^\n]*\n)*?)\r?\n(?<data>.*?)(?=\r\n--" + b + @"|\z)", RegexOptions.Singleline))
            {
                if (boundary.Length > 0 && part.Groups["head"].Value.Contains("name=\"userfile\""))
                {
                    file = part.Groups["data"].Value;
                    break;
                }
            }
            int zero = file != null && file.StartsWith("dR") && file.Length > 14 ? file.IndexOf('\0', 14) : -1;
            string name = zero > 14 ? file.Substring(14, zero - 14) : null;
            if (file == null)
            {
                statusCode = 202;
                statusText = "No file in the request";
            }
            else if (name == null || name.IndexOfAny("<>&\"".ToCharArray()) >= 0)
            {
                statusCode = 201;
                statusText = "Not a MasterID package";
            }
            else
            {
                statusCode = 100;
                statusText = "Download OK";
                vehicleId = name;
            }
            Program.Log("download of {0} bytes: Code {1}: {2}", file == null ? 0 : file.Length, statusCode, statusText);
        }

        /// <summary>Status page in the DIV forms GetHTMLDivTagValue and M2MaidDownloadResponse read.</summary>
        private string MidPage()
        {
            string color = statusCode == 100 ? "#008000" : statusCode == 0 ? "#000000" : "#FF0000";
            return Page(
                "<TABLE>\r\n" +
                "<TR><TD>Vehicle id</TD><TD><DIV id=\"tg_vehicle_id_value\">" + vehicleId + "</DIV></TD></TR>\r\n" +
                "<TR><TD>Hardware part number</TD><TD><DIV id=\"tg_hardware_pn_value\">" + HardwarePartNumber + "</DIV></TD></TR>\r\n" +
                "<TR><TD>Hardware serial number</TD><TD><DIV id=\"tg_hardware_sn_value\">" + HardwareSerialNumber + "</DIV></TD></TR>\r\n" +
                "<TR><TD>Status</TD><TD><DIV id=\"status_code\"><FONT COLOR=\"" + color + "\">Code " + statusCode + ": " + statusText + "</FONT></DIV></TD></TR>\r\n" +
                "</TABLE>");
        }

        private static string Page(string content)
        {
            return "<HTML><HEAD><TITLE>MasterID</TITLE></HEAD><BODY>\r\n" + content + "\r\n</BODY></HTML>\r\n";
        }

        private static string Reply(int status, string reason, string type, string body)
        {
            return string.Format("HTTP/1.0 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\n\r\n{4}",
                status, reason, type, body.Length, body);
        }

        /// <summary>The unit's legacy content types, which the gateway rewrites.</summary>
        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".htm":
                case ".html": return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".svg": return "image/xml+svg";
                case ".gif": return "image/gif";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }
    }
}
