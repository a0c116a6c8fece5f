namespace Cydarel
{
    using System.IO;
    using System.Net;
    using System.Windows.Forms;
    using HttpServer.HttpModules;
    using log4net;

    /// <summary>
    /// Local web server: the SOAP API, the pages under /local/ and the gateway to the MasterID,
    /// asked in that order.
    /// </summary>
    public class M2WebService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(M2WebService));

        private HttpServer.HttpServer _server;

        public void HttpStart(int port)
        {
            _server = new HttpServer.HttpServer();
            _server.Add(new M2SoapModule());
            // /local/ pages lie in the folder local next to the executable
            _server.Add(new FileModule("/local/", Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? "", "local")));
            _server.Add(new M2HttpGatewayModule());
            _server.Start(IPAddress.Loopback, port);
            log.InfoFormat("Web server listening on 127.0.0.1:{0}", port);
        }

        public void HttpStop()
        {
            if (_server != null)
            {
                _server.Stop();
                _server = null;
                log.Info("Web server stopped");
            }
        }
    }
}
