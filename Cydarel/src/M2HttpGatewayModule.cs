/*
 * Forwards HTTP requests, other than paths starting with "/local", to the camera over M2Main.Ppp,
 * holding a static lock so that only one request is forwarded at a time. Before forwarding, it
 * pauses connection monitoring for mode-switch pages and stops it for download POSTs, marking the
 * HTTP status unknown so later checks wait for a fresh header. After a download it restarts
 * monitoring after a delay and clears the downloading flag. Failures are logged, and the request
 * is still reported as handled.
 */
namespace Cydarel
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using HttpServer;
    using HttpServer.M2Stream;
    using HttpServer.HttpModules;
    using HttpServer.Sessions;
    using log4net;

    internal class M2HttpGatewayModule : HttpModule
    {
        /// <summary>
        /// HttpGatewayModule's logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(M2HttpGatewayModule));
        /// <summary>
        /// Locker for sync http working
        /// </summary>
        public static object gwLock = new object();

        public M2HttpGatewayModule()
        {
        }

        /// <summary>
        /// Means that no request will be proccessed by default
        /// </summary>
        /// <param name="request">HTTP request</param>
        /// <param name="response">HTTP response</param>
        /// <returns>True - No other request handler will be processed</returns>
        private bool CanHandle(IHttpRequest request, IHttpResponse response)
        {
            // Only the M2 request and response types can be forwarded; other types are left to
            // other modules.
            if (!(request is M2HttpRequest))
                return false;

            if (!(response is M2HttpResponse))
                return false;

            // The prefix test is case-sensitive and also matches paths such as "/localfoo".
            if (request.UriPath.Length >= 6 && request.UriPath.Substring(0, 6) == "/local")
                return false;

            return true;
        }

        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            if (CanHandle(request, response) == false)
                return false;

            M2HttpRequest req = (M2HttpRequest)request;
            bool startMonitoringOnResponse = false;

            string url = request.UriPath;
            string path = req.Uri.LocalPath;

            // Restores a trailing dot that the local path lacks, e.g. UriPath "/x." with LocalPath
            // "/x" forwards "/x.".
            if ( (url.Length > path.Length) && (url[path.Length] == '.') )
                path = path + ".";  /* for MATLAB client, mechanism detecting extension */

            // The lock is public and static and is held across the blocking forward, so all
            // forwarded requests are serialized.
            lock (gwLock)
            {
                if (request.UriPath == "/start_sys_sw.html" || request.UriPath == "/start_bl.html")
                {
                    // Pause the connection monitoring while switching camera mode
                    M2Main.ConnectionMonitor.PauseMonitoring(PppNet.TimeParameter.UniqueInstance.MonitorPauseModeChangeMs);
                    M2Main.ConnectionMonitor.SetHttpStatusAsUnknown();
                }

                if (request.Method == "POST")
                {
                    if (request.UriPath == "/download.html/download.cgi" || request.UriPath == "/download.cgi")
                    {
                        M2Main.Downloading = true;
                        startMonitoringOnResponse = true;
                        // Zero stops both timers for the whole download, since the camera is
                        // expected to restart its HTML server.
                        M2Main.ConnectionMonitor.PauseMonitoring(0);
                        M2Main.ConnectionMonitor.SetHttpStatusAsUnknown();
                    }
                }

                try
                {
                    M2HttpResponse res = (M2HttpResponse)response;
                    Stream RequestStream = req.RawReqStream;
                    // Rewinding makes sure the whole raw request is sent, even if it was read
                    // before.
                    RequestStream.Seek(0, SeekOrigin.Begin);

                    bool getReq = request.Method == "GET";
                    // The restart flag is passed along with the request, so the Ppp layer knows
                    // this request is a download.
                    M2Main.Ppp.ReadAndSendBuffered(
                        getReq,
                        RequestStream,
                        res,
                        M2Main.HttpServerPort, path, req.Uri.Authority, startMonitoringOnResponse);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Process exception {0}\r\nStack trace {1}", e.Message, e.StackTrace);
                    string startupfilename = Path.GetDirectoryName(Application.ExecutablePath) + @"\timeparameter.xml";
                    string exceptionMsg = String.Format("Problem in handling request, {0}\r\n\r\nWe need to stop cydarel. Do you like to restart it?\r\n", e.Message);
                    exceptionMsg += "Cydarel will restart using current port.";
                    if (M2Main.Runner)
                    {
                        if (e.Message.Contains("Timeout reading"))
                        {
                            exceptionMsg += "\r\n\r\nIf the problem is repeating, you might like to edit '" + startupfilename + "' file,\r\n" 
                                          + "mainly its read_short_timeout_s parameter. Increase the value.";
                        }
                    }
                }
            }

            // This runs outside the lock and also after an exception, so a download always
            // re-enables monitoring and clears the downloading flag.
            if (startMonitoringOnResponse)
            {
                M2Main.ConnectionMonitor.StartMonitoringAfterDelay(PppNet.TimeParameter.UniqueInstance.MonitorPauseDownloadMs); // wait until HTML server restarts
                
                M2Main.Downloading = false;
            }

            // True is returned even when forwarding failed, so no other module processes the
            // request.
            return true;
        }
    }
}
