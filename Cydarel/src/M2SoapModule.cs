/*
 * Serves a local XML command API over HTTP: Process accepts only requests to the fixed path,
 * parses the body as an Envelope/Body/method document and answers with a small XML envelope that
 * is built by string concatenation. SoapMethodCall switches on the lower-cased method element name
 * and drives the shared M2Main state: the Ppp link, the ConnectionMonitor, the Downloading flag
 * and the BAF settings. Requests that touch the device over the link take
 * M2HttpGatewayModule.gwLock, which serializes them with gateway traffic. The "config" command
 * creates the production-test object kept in _prodtest, and most test, UI, language and file
 * commands fail with "No configuration" until it has succeeded. "terminate", or "closeui" when the
 * configuration allows it, sets a flag that makes Process stop the application shortly after the
 * reply is written.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Xml; 
// uses HTTP server http://code.google.com/p/nhttpserver/
using HttpServer;
using HttpServer.HttpModules;
using HttpServer.Sessions;
// log4net logging http://logging.apache.org/log4net/index.html
using log4net;
using PppNet;

namespace Cydarel
{
    /// <summary>
    /// HttpModule to process /obvinorsoapserver requests for Soap API.
    /// </summary>
    internal class M2SoapModule : HttpModule, IDisposable
    {
        /// <summary>
        /// One logger for every instance. Command failures caused by SoapException are logged at
        /// Info level; any other exception is logged at Error level with its stack trace.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(M2SoapModule));
        private static object soapLock = new object();
        /// <summary>
        /// Identifies the command being handled. SoapMethodCall sets the member that matches the
        /// lower-cased element name. It stays at unknown for unrecognised names, and the finally
        /// block reads it to decide whether monitoring must be restarted after a download.
        /// </summary>
        private enum SOAPCmdID
        {
            unknown,
            connect,
            disconnect,
            download,
            progress,
            checkconnection,
            terminate,
            getmasteridvehicleid,
            getmasteridhwnumbers,
            savetestresults,
            config,
            getconfig,
            canceldownload,
            endtesting,
            openui,
            getteststatus,
            setteststatus,
            closeui,
            getfile,
            getlangcatalog,
            getlang,
            setlang,
            getfont,
            setfont,
            getfilelist,
            getclient,
            appendtestlog,
            getversion,
            singlewindow,
        };
        /// <summary>
        /// Pairs the command id with the lower-cased element name. The name is echoed in the
        /// command attribute of every status reply. Because this is a struct, passing it to a
        /// method copies it.
        /// </summary>
        struct SOAPcmd
        {
            public SOAPCmdID id;
            public string name;
        }

        // SOAP responses
        /*
        // simple status response:
        Response status: ok
        <Envelope>
            <Body>
                <status ok="1" command="connect"/>
            </Body>
        </Envelope>

        Response status: fail
        <Envelope>
            <Body>
                <status ok="0" command="connect">
                    <error code="102">
                        <message>Already connected</message>
                    </error>
                </status>
            </Body>
        </Envelope>

        // connection check:
        // url = "http://localhost:55577/soapserver?cmd=checkconnection"
        // return XML element :
        <Envelope>
            <Body>
                <connection ok="1" service="0"/>
            </Body>
        </Envelope>
        // ok = 1 maid connected,  ok=0 maid not connected, service=0 service not ok, dont send package
        // ok = 1 maid connected,  service=1 service ok, ready to send package

        // progress:
        // url = "http://localhost:55577/soapserver?cmd=progress"
        // return element as string:
        // - done is number of bytes downloaded, total is download file size
        <Envelope>
            <Body>
                <progress done="2048" total="8192"/>
            </Body>
        </Envelope>
        */

        /// <summary>
        /// Soap file posting authentication user name
        /// </summary>
        const string authenticationUser = "user1";
        /// <summary>
        /// Soap file posting authentication password
        /// </summary>
        const string authenticationPassword = "<device-password>";

        /// <summary>
        /// Set by "terminate", and by a successful "closeui" when Cfg.TerminateOnCloseui is on.
        /// Nothing in this class clears it again, so once it is set Process schedules the exit
        /// timer after each reply.
        /// </summary>
        private bool _terminateRequested;
        /// <summary>
        /// One-shot timer that calls exitTimerCB 100 ms after a terminating reply has been flushed.
        /// It is held in a field so Dispose can release it.
        /// </summary>
        private System.Threading.Timer _exitTimer;
        
		/// <summary>
		/// Process accepts this path with or without one trailing slash. Any other path is returned
		/// unhandled, so other modules or the file server can serve it.
		/// </summary>
		private const string SOAPSERVER_URL = "/obvinorsoapserver";
        /// <summary>
        /// Production-test session created by "config". It is set back to null when "config"
        /// throws, and every helper that needs it checks it first.
        /// </summary>
        private M2ProductionTest _prodtest;
		
		/// <summary>
		/// Releases only the pending exit timer, if there is one. The module holds no other
		/// disposable resources.
		/// </summary>
		public void Dispose ()
		{
			if (this._exitTimer != null) {
				this._exitTimer.Dispose ();
				this._exitTimer = null;
			}
			GC.SuppressFinalize (this);
		}
		
		/// <summary>
		/// Handles one HTTP request from start to finish. It rewinds and reads the body, checks the
		/// envelope shape, dispatches the method, then writes either the reply or a failure
		/// envelope as text/xml. It returns true once the path matches, even if parsing fails, so
		/// the server never looks for a file of that name.
		/// </summary>
		public override bool Process (IHttpRequest request, IHttpResponse response, IHttpSession session)
		{			
			// calls must have http://127.0.0.1/obvinorsoapserver

			if (request.UriPath != SOAPSERVER_URL && request.UriPath != SOAPSERVER_URL + "/") 
				return false; // not started with "http://127.0.0.1/obvinorsoapserver"

			string soapBody = string.Empty;
			// This local copy is only used for the failure envelope when parsing or validation
			// throws. SoapMethodCall receives a copy of the struct, so its changes never reach
			// this variable, and the name stays empty here.
			SOAPcmd _cmd;
			_cmd.id = SOAPCmdID.unknown;
			_cmd.name = string.Empty;
			try {
		 		XmlDocument reqdoc = new XmlDocument ();
				// soap request in Body is parsed into a XML document
				request.Body.Position = 0; 
		        // The body stream is rewound just above, so the whole posted body is read even if
		        // the server has already moved its position.
		        StreamReader reader = new StreamReader(request.Body);
				string reqbody = reader.ReadToEnd();
	            // LoadXml throws XmlException on malformed text. The catch below turns that into a
	            // failure envelope with code 0.
	            reqdoc.LoadXml(reqbody);   

				// check that this really is a valid SOAPREQUEST
				CheckSoapReq (reqdoc);

				// the first elementnode is the method to call
				XmlNode methodnode = GetSoapMethodNode (reqdoc);		
				// SoapMethodCall catches its own command errors and returns a failure envelope
				// itself. This outer catch therefore only sees parse and envelope-check errors, or
				// anything thrown before dispatch.
				soapBody = SoapMethodCall (methodnode, response, _cmd);
			} catch (Exception e) {
                log.ErrorFormat ("Error in soap process  {0}\r\n{1}", e.Message, e.StackTrace);
				// Code 0 marks a request that could not be parsed or validated. It is separate
				// from the SoapException codes used inside command handling.
				soapBody = SOAPStringStatusFail (_cmd, 0, e.Message);
			}
			response.ContentType = "text/xml";
			// The reply is written into the response body stream and flushed. The flush is what
			// pushes the buffered text into the response before the module returns.
			StreamWriter writer = new StreamWriter (response.Body);
			writer.WriteLine (soapBody);
			writer.Flush ();
			// Exiting the app directly is disturbing unfinished message sending
            // Using _exitTimer to delay a bit before exiting
			if (_terminateRequested) 
                _exitTimer = new System.Threading.Timer (exitTimerCB, null, 100, Timeout.Infinite);
			return true; // set HttpModule return code to true (stops Http Server from serving file from disk)
		}

        /// <summary>
        /// Timer callback to stop the application.
        /// This is call with 100 ms (default) delay to enable response message be sent before exit.
        /// </summary>
        /// <param name="stateInfo">not used</param>
        private void exitTimerCB(object stateInfo)
        {
            // Runs on a thread-pool thread once the timer fires. The false argument is passed
            // through to M2Main.StopApplication.
            M2Main.StopApplication(false);
        }

		/// <summary>
		/// Does basic checking of SOAP request
		/// </summary>
		/// <param name='doc'>
		/// SOAP request XML-document.
		/// </param>
		private void CheckSoapReq (XmlDocument doc)
		{
			// Throws plain exceptions, which Process catches and reports as code 0 failures. The
			// checks run in order, so only the first problem found is reported.
			if (doc == null)
				throw new Exception ("doc==null");
			
			// The whole qualified name is lower-cased and compared. A prefixed root such as
			// soap:Envelope becomes "soap:envelope" and is rejected, so only unprefixed element
			// names pass.
			XmlNode nodeEnvelope = doc.DocumentElement;
			if (nodeEnvelope.Name.ToLower () != "envelope")
				throw new Exception ("SOAP Envelope missing");
			
			// Body must be the very first child of Envelope. Indentation whitespace is not a
			// problem, because LoadXml drops insignificant whitespace by default, as
			// PreserveWhitespace is false.
			XmlNode nodeBody = nodeEnvelope.FirstChild;
			if (nodeBody == null || nodeBody.Name.ToLower () != "body")
				throw new Exception ("SOAP Body missing");
			
			// Any first child of Body with a non-empty name is accepted here. Whether that name is
			// a known command is decided later by the switch in SoapMethodCall.
			XmlNode nodeMethod = nodeBody.FirstChild;
			if (nodeMethod == null || nodeMethod.Name.Length == 0)
				throw new Exception ("SOAP method missing");
		}

		/// <summary>
		/// Gets the XML-document element node for the first method-call within a SOAP-envelope XML document.
		/// </summary>
		/// <returns>
		/// The SOAP request method node.
		/// </returns>
		/// <param name='doc'>
		/// SOAP request XML-document.
		/// </param>
		private XmlNode GetSoapMethodNode (XmlDocument doc)
		{
			// No null checks are made here. It relies on CheckSoapReq having already confirmed
			// that Envelope, Body and a first child all exist.
			return doc.DocumentElement.FirstChild.FirstChild;
		}

		/// <summary>
		/// Runs one command and always returns a complete envelope string. Errors become failure
		/// envelopes, either with the SoapException code or with Unspecified for other exceptions.
		/// The "connect" case returns straight from inside the switch, and every other case leaves
		/// through break or an exception.
		/// </summary>
		private string SoapMethodCall (XmlNode node, IHttpResponse response, SOAPcmd _cmd)
        {

            // IMPORTANT: soap commands must not call other soap-commands !!

			string soapBody = string.Empty;
			_cmd.id = SOAPCmdID.unknown;
			// The element name is matched in lower case, so <Connect/> and <CONNECT/> both select
			// "connect". Attribute lookups below stay case-sensitive.
			_cmd.name = node.Name.ToLower (); // command name is lower case

                log.DebugFormat("Running soap command '{0}'", node.OuterXml);
                try
                {
                    switch (_cmd.name)
                    {
                        case "connect":
                            _cmd.id = SOAPCmdID.connect;
                            // The XPath "@device" reads the attribute on the method element. If it
                            // is missing, the case falls to the final else and reports
                            // CommandFail.
                            XmlNode idn = node.SelectSingleNode("@device"); // optional attribute
                            if (idn != null)
                            {
                                string idv = idn.InnerText;

                                // if already connected, return fail
                                if (M2Main.Ppp.IsConnecting)
                                {
                                    throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "Connection already in progress"));
                                }

                                if (M2Main.Ppp.IsDisconnecting)
                                {
                                    throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "Disconnection in progress"));
                                }

                                // The link state is captured before Init can change it. It is used
                                // below to tell a fresh connection from a repeated connect request
                                // on a link that is already up.
                                bool isAlreadyConnected = M2Main.Ppp.IsConnected;
                                if (!M2Main.Ppp.IsConnected) // then ok to connect
                                {
                                    bool initExt = false;
                                    // powerup is case-insensitive. For example, "yes" becomes
                                    // "YES" and sets initExt to true, while "no", an empty value
                                    // or a missing attribute leaves it false.
                                    XmlNode powerupNode = node.SelectSingleNode("@powerup"); // optional attribute
                                    if (powerupNode != null)
                                    {
                                        string powerup = powerupNode.Value;
                                        if (!String.IsNullOrEmpty(powerup))
                                        {
                                            powerup = powerup.ToUpper();
                                            initExt = (powerup == "YES" || powerup == "TRUE" || powerup == "1");
                                        }
                                    }

                                    M2Main.ConnectedFromSoap = true; // make log debug print as warnings
                                    // Only the literal value autodetect, in any case, makes Init
                                    // probe ports itself, starting from the current
                                    // M2Main.ComPort. Any other value is passed as the port to
                                    // use. Either way, Init's return value replaces ComPort.
                                    if (idv.ToLower() == "autodetect") // programmer tools autodetect: detect ports and power up
                                        M2Main.ComPort = M2Main.Ppp.Init(M2Main.ComPort, M2Main.ComSpeed, true, initExt);
                                    else
                                        M2Main.ComPort = M2Main.Ppp.Init(idv, M2Main.ComSpeed, false, initExt);
                                }

                                // An empty ComPort after this block means no usable port. ComState
                                // then decides the error: NoDevice becomes MaidNoDevice, and any
                                // other state becomes MaidNotReached.
                                if (String.IsNullOrEmpty(M2Main.ComPort)) // connection to 127.0.0.1 is done separately by monitor
                                {
                                    if (M2Main.Ppp != null && M2Main.Ppp.ComState == PppState.NoDevice)
                                        throw new SoapException(SoapException.SOAPerrorCode.MaidNoDevice, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNoDevice]));
                                    else
                                        throw new SoapException(SoapException.SOAPerrorCode.MaidNotReached, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotReached]));
                                }
                                else
                                {
                                    // Succeeds on a fresh link, or when the requested device
                                    // equals the current port after upper-casing. For example,
                                    // with ComPort "COM3", device="com3" gives "COM3" and goes on
                                    // to monitoring, while device="COM4" or "autodetect" falls to
                                    // MaidAlreadyConnected.
                                    if (!isAlreadyConnected || idv.ToUpper() == M2Main.ComPort)
                                    {
                                        // Monitoring is started with no delay, and the code then
                                        // blocks until it sees an HTTP status or the
                                        // MonitorMidHtmlGetMs timeout runs out. Only a status seen
                                        // in time counts as connected.
                                        M2Main.ConnectionMonitor.StartMonitoringAfterDelay(0);
                                        if (!M2Main.ConnectionMonitor.WaitHttpStatus(TimeParameter.UniqueInstance.MonitorMidHtmlGetMs))
                                        {
                                            return SOAPStringStatusFail(_cmd, (int)SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                                        }
                                        else
                                        { // passed
                                            // The reply carries the port actually in use. This
                                            // matters after autodetect, where the caller did not
                                            // choose it.
                                            return SOAPStringStatusOK(_cmd, "<device device=\"" + M2Main.ComPort + "\"/>");
                                        }
                                    }
                                    else
                                    {
                                        throw new SoapException(SoapException.SOAPerrorCode.MaidAlreadyConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidAlreadyConnected]));
                                    }
                                }
                            }
                            else
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "Missing attribute \"device\""));
                            }

                        case "disconnect":
                            _cmd.id = SOAPCmdID.disconnect;

                            M2Main.ConnectedFromSoap = true; 
                            // The reply is sent only after the disconnect has finished. The
                            // connection thread is joined if it is still running, so a following
                            // connect does not meet IsDisconnecting.
                            M2Main.DoDisconnect();

                            Thread disconnecting = M2Main.ConnectionThread;
                            if (disconnecting != null && disconnecting.IsAlive)
                                disconnecting.Join();
                            return SOAPStringStatusOK(_cmd);

                        case "download":

                            // gwLock is shared with M2HttpGatewayModule. While a file is being
                            // posted, gateway requests and the mid.html reads below wait, and a
                            // second download waits for the first to finish.
                            lock (M2HttpGatewayModule.gwLock) // enable only one soap local post or download at a time
                            {
                                _cmd.id = SOAPCmdID.download;
                                // A download needs both the link and the monitor to report
                                // connected, and the service must have answered at least once. The
                                // same three-step guard is repeated for progress and the master-id
                                // reads.
                                if (!M2Main.Ppp.IsConnected || !M2Main.ConnectionMonitor.IsConnected)
                                {
                                    throw new SoapException(SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                                }
                                else if (M2Main.ConnectionMonitor.IsServiceUnavailable)
                                { // maid has not answered anything yet
                                    throw new SoapException(SoapException.SOAPerrorCode.MaidServiceUnavailabe, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidServiceUnavailabe]));
                                }
                                else
                                {
                                    XmlNode fileNode = node.SelectSingleNode("@file"); // mandatory attribute
                                    if (fileNode != null)
                                    {
                                        string filename = fileNode.InnerText;

                                        XmlNode soapResponseNode;
                                        bool isSoapResp;

                                        // Monitoring is paused and Downloading is set before the
                                        // post. The finally block of this method always undoes
                                        // both once the command ends, whether it succeeded or
                                        // threw.
                                        M2Main.ConnectionMonitor.PauseMonitoring(0);					// Sanity: dont disturb downloading
                                        M2Main.Downloading = true;// this enables Monitor to recover from bad download

										// The cast requires the server's response object to be an
										// M2HttpResponse. Any other type throws
										// InvalidCastException, which is reported as an
										// Unspecified failure.
										string resp = M2Main.Ppp.PostFileS(filename, authenticationUser, authenticationPassword, (HttpServer.M2Stream.M2HttpResponse)response);
                                        
                                        soapResponseNode = node.SelectSingleNode("@soapResponse"); // optional attribute
                                        if (soapResponseNode == null) 
                                            soapResponseNode = node.SelectSingleNode("@soapresponse"); // always lower case, attributes are case sencitive (for some odd reasons)
                                        // Only the exact value "1" asks for the short status
                                        // envelope. Any other value, or no attribute, returns the
                                        // device's raw reply text unchanged.
                                        isSoapResp = soapResponseNode != null && soapResponseNode.InnerText == "1";

                                        if (isSoapResp)
                                        {
                                            string statusCodeText = "Code ";
                                            // Reads the number that follows "Code ". For example,
                                            // a reply containing "Code 404: Not found</FONT>"
                                            // gives code = "404: Not found</FONT>…" and codeNumber
                                            // = "404".
                                            string code = resp.Substring(resp.IndexOf(statusCodeText) + statusCodeText.Length);
                                            string separator = ":";
                                            string codeNumber = code.Substring(0, code.IndexOf(separator));
														
                                            // Only code 100 counts as success. Any other number is
                                            // passed through as the error code of the failure
                                            // envelope.
                                            if (codeNumber != "100")
                                            {
                                                // The +2 skips the colon and the space after it. In
                                                // the example above, offset = 3 + 2 = 5, and the
                                                // text up to "</FONT>" gives the message "Not
                                                // found".
                                                int offset = code.IndexOf(separator) + 2;
                                                string msg = code.Substring(offset, code.IndexOf("</FONT>") - offset);
                                                soapBody = SOAPStringStatusFail(_cmd, int.Parse(codeNumber), msg);
                                            }
                                            else
                                            {
                                                soapBody = SOAPStringStatusOK(_cmd);
                                            }
                                        }
                                        else
                                        {
                                            soapBody = resp; // return complete response
                                        }
                                    }
                                    else
                                    {
                                        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "Missing attribute \"file\""));

                                    }

                                    // This break leaves the switch from inside the lock. The lock
                                    // is released before the finally block restarts monitoring.
                                    break;
                                }
                            }
                        case "progress":
                            _cmd.id = SOAPCmdID.progress;
                            if (!M2Main.Ppp.IsConnected || !M2Main.ConnectionMonitor.IsConnected)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                            }
                            else if (M2Main.ConnectionMonitor.IsServiceUnavailable)
                            { // maid has not answered anything yet
                                throw new SoapException(SoapException.SOAPerrorCode.MaidServiceUnavailabe, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidServiceUnavailabe]));
                            }
                            // done and total are read from the Ppp object at the moment of the
                            // call. The two values are not read together under any lock.
                            soapBody = SOAPStringProgress(M2Main.Ppp.DownloadedBytes, M2Main.Ppp.DownloadFileSize);
                            break;

                        case "checkconnection":
                            _cmd.id = SOAPCmdID.checkconnection;
                            // quick check without trying to reconnect
                            soapBody = SOAPStringCheckConn(M2Main.ConnectionMonitor.IsConnected, M2Main.ConnectionMonitor.IsServiceOk);
                            break;

                        case "terminate":
                            _cmd.id = SOAPCmdID.terminate;
                            // Only sets the flag here. Process creates the exit timer after the OK
                            // reply has been written and flushed.
                            _terminateRequested = true;
                            soapBody = SOAPStringStatusOK(_cmd);
                            break;

                        case "getmasteridvehicleid":
                            _cmd.id = SOAPCmdID.getmasteridvehicleid;

                            string vehicleidvalue = "-";
                            if (!M2Main.Ppp.IsConnected || !M2Main.ConnectionMonitor.IsConnected)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                            }
                            else if (M2Main.ConnectionMonitor.IsServiceUnavailable)
                            { // maid has not answered anything yet
                                throw new SoapException(SoapException.SOAPerrorCode.MaidServiceUnavailabe, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidServiceUnavailabe]));
                            }

                            string mid1page;
                            lock (M2HttpGatewayModule.gwLock)
                            {
                                // The page is fetched through the link while holding gwLock, so it
                                // cannot interleave with a running download or gateway request.
                                mid1page = M2Main.Ppp.ReadUrl(new Uri("http://127.0.0.1/mid.html"));
                            }
                            if (String.IsNullOrEmpty(mid1page))
                                throw new System.Exception("Error reading file 'mid.html' (empty file received)");

                            // The value is "-" when the tag or its closing </DIV> is not found in
                            // the page.
                            vehicleidvalue = GetHTMLDivTagValue(mid1page, "tg_vehicle_id_value");

                            soapBody = SOAPStringGetMasterIDVehicleID(vehicleidvalue);
                            break;

                        case "getmasteridhwnumbers":
                            _cmd.id = SOAPCmdID.getmasteridhwnumbers;
                            string partNumber;
                            string serialNumber;

                            if (!M2Main.Ppp.IsConnected || !M2Main.ConnectionMonitor.IsConnected)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                            }
                            else if (M2Main.ConnectionMonitor.IsServiceUnavailable)
                            { // maid has not answered anything yet
                                throw new SoapException(SoapException.SOAPerrorCode.MaidServiceUnavailabe, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidServiceUnavailabe]));
                            }

                            lock (M2HttpGatewayModule.gwLock)
                            {
                                mid1page = M2Main.Ppp.ReadUrl(new Uri("http://127.0.0.1/mid.html"));
                            }
                            if (String.IsNullOrEmpty(mid1page))
                                throw new System.Exception("Error reading file 'mid.html' (empty file received)");

                            // Both values come from a single fetch of mid.html, so part number and
                            // serial number are read from the same page.
                            partNumber = GetHTMLDivTagValue(mid1page, "tg_hardware_pn_value");
                            serialNumber = GetHTMLDivTagValue(mid1page, "tg_hardware_sn_value");

                            soapBody = SOAPStringGetMasterIDHWNumbers(partNumber, serialNumber);
                            break;

                        case "savetestresults":
                            _cmd.id = SOAPCmdID.savetestresults;

                            soapBody = SOAPSaveTestResults(_cmd, node);
                            break;

                        case "config":
                            _cmd.id = SOAPCmdID.config;

                            // A new session replaces any earlier one. If construction throws, the
                            // catch blocks below reset _prodtest to null.
                            _prodtest = new M2ProductionTest(node);
                            // M2Main.BAF is replaced before validation. It therefore holds the new
                            // settings even when the drop-folder check below fails.
                            M2baf baf = new M2baf(node);
                            M2Main.BAF = baf;
                            // The drop folder is checked only when the BAF settings are valid. If
                            // the folder is missing, a failure is returned without an exception,
                            // so _prodtest is not cleared in that case.
                            if (baf.IsValid && !baf.CheckDropFolder())
                            {
                                soapBody = SOAPStringStatusFail(_cmd, (int)SoapException.SOAPerrorCode.Unspecified, String.Format("Folder '{0}' does not exists.", M2Main.BAF.GetDropFolder));
                            }
                            else
                            {
                                // Valid BAF settings switch single-window mode on. This line never
                                // switches it off; only the "singlewindow" command can do that.
                                Ppp.UseSingleWindow |= baf.IsValid;
                                soapBody = SOAPStringStatusOK(_cmd);
                                
                                // The OK envelope is already built before the result file is
                                // written. If WriteBafResult throws, the catch replaces it with an
                                // Unspecified failure.
                                string testfile = baf.GetTestFile;
                                if (!String.IsNullOrEmpty(testfile))
                                { // result file specified, take commissing
                                    M2Main.BAF.WriteBafResult(testfile);
                                }
                            }
                            break;

                        case "getconfig":
                            _cmd.id = SOAPCmdID.getconfig;
                            // redirection to active config from soap parameters
                            string conf;
                            // conf is assigned inside the condition. An existing session that
                            // returns an empty configuration is reported the same way as a missing
                            // session.
                            if (_prodtest == null || (conf = _prodtest.getConfigXML()) == String.Empty)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            else
                                soapBody = "<Envelope><Body>" + conf + "</Body></Envelope>";
                            break;

                        case "canceldownload":
                            _cmd.id = SOAPCmdID.canceldownload;
                            // Unlike "download", this check ignores the monitor state and only
                            // requires the Ppp link itself to be up.
                            if (!M2Main.Ppp.IsConnected) // prod tools loses connection after packing witch currently kills monitoring downloadingphase
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.MaidNotConnected, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.MaidNotConnected]));
                            }
                            else if (!M2Main.Downloading) // prod tools has terminated download, but gateway still sends progress
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.NoPostOngoing, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.NoPostOngoing]));
                                
                            }
                            // canceldownload does not take gwLock. It can therefore act while the
                            // download command on another request still holds that lock.
                            soapBody = SOAPCancelDownload(_cmd, node);
                            break;

                        case "endtesting":
                            _cmd.id = SOAPCmdID.endtesting;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            _prodtest.EndTesting(node);
                            // After ending the test, this reuses the cancel path. That path
                            // disconnects and reconnects only while a download is running, and
                            // otherwise simply returns OK.
                            soapBody = SOAPCancelDownload(_cmd, node);
                            break;


                        case "openui":
                            _cmd.id = SOAPCmdID.openui;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            // OpenTestUI reports failure by returning false, which is turned into
                            // a CommandFail error here.
                            if (_prodtest.OpenTestUI(node))
                            {
                                soapBody = SOAPStringStatusOK(_cmd);
                            }
                            else
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "UI process not started."));
                            }
                            break;

                        case "getteststatus":
                            _cmd.id = SOAPCmdID.getteststatus;
                            soapBody = SOAPGetTestStatus(node);
                            break;

                        case "setteststatus":
                            _cmd.id = SOAPCmdID.setteststatus;
                            soapBody = SOAPSetTestStatus(_cmd, node);
                            break;

                        case "closeui":
                            _cmd.id = SOAPCmdID.closeui;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            if (_prodtest.CloseTestUI(node))
                            {
                                soapBody = SOAPStringStatusOK(_cmd);
                                // Termination is requested only after the UI has accepted the
                                // close and the configuration asks for it.
                                if (M2Main.Cfg.TerminateOnCloseui)
                                    _terminateRequested = true;
                            }
                            else
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "UI does not accept close signal."));
                            }
                            break;

                        case "getfile":
                            _cmd.id = SOAPCmdID.getfile;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            // The session's reply text is returned exactly as it is given. No
                            // envelope is added around it here.
                            soapBody = _prodtest.GetTextFile(node);
                            break;

                        case "getlangcatalog":
                            _cmd.id = SOAPCmdID.getlangcatalog;
                            soapBody = SOAPGetLangCatalog(node);
                            break;

                        case "getlang":
                            _cmd.id = SOAPCmdID.getlang;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            // Unlike most replies, this one is a bare language element without
                            // Envelope or Body.
                            soapBody = "<language lang=\"" + _prodtest.GetLang() + "\"/>";
                            break;

                        case "setlang":
                            _cmd.id = SOAPCmdID.setlang;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            _prodtest.SetLang(node);
                            soapBody = SOAPStringStatusOK(_cmd);
                            // The cache is invalidated only after SetLang returns. If SetLang
                            // throws, the cache is left as it was.
                            M2Main.Ppp.Cache.Invalidate();
                            break;

                        case "getfont":
                            _cmd.id = SOAPCmdID.getfont;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            soapBody = _prodtest.GetFont();
                            break;

                        case "setfont":
                            _cmd.id = SOAPCmdID.setfont;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            _prodtest.SetFont(node);
                            soapBody = SOAPStringStatusOK(_cmd);
                            break;

                        case "getfilelist":
                            _cmd.id = SOAPCmdID.getfilelist;
                            soapBody = SOAPGetFileList(node);
                            break;

                        case "getclient":
                            _cmd.id = SOAPCmdID.getclient;
                            soapBody = SOAPGetClientInfo(node);
                            break;

                        case "getversion":
                            _cmd.id = SOAPCmdID.getversion;
                            soapBody = SOAPStringStatusOK(_cmd, M2Main.ProgNameAndVersion);
                            break;

                        case "appendtestlog":
                            _cmd.id = SOAPCmdID.appendtestlog;
                            if (_prodtest == null)
                            {
                                throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], _cmd.name, "No configuration"));
                            }
                            _prodtest.AppendTestLog(node);
                            soapBody = SOAPStringStatusOK(_cmd);
                            break;

                        case "singlewindow":
                            _cmd.id = SOAPCmdID.singlewindow;
                            bool isWindow;
                            // The element text must parse as a bool, such as "true" or "False".
                            // Empty or other text leaves the setting unchanged, and the reply
                            // still reports the current value.
                            if (node != null && bool.TryParse(node.InnerText, out isWindow))
                            {
                                Ppp.UseSingleWindow = isWindow;
                            }
                            // The value is sent as "True" or "False", the output of bool.ToString,
                            // inside the status element.
                            soapBody = SOAPStringStatusOK(_cmd, Ppp.UseSingleWindow.ToString());
                            break;

                        default:
                            // Unknown names leave the id at unknown, but the name is still echoed
                            // in the failure envelope.
                            throw new SoapException(SoapException.SOAPerrorCode.UnknownCommand, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.UnknownCommand], _cmd.name));
                    }
                }
                catch (SoapException e)
                {
                    // Expected command failures keep the code carried by the exception.
                    log.InfoFormat("Error handling soap command {0}: {1}:{2}", node.Name, e.Source, e.Message);
                    soapBody = SOAPStringStatusFail(_cmd, e.SoapErrorCode, e.Message);
                    // A failed "config" leaves no session. Commands that need one then report "No
                    // configuration" instead of using a half-built session.
                    if (_cmd.id == SOAPCmdID.config) // If config fails, then no config
                        _prodtest = null;

                }
                catch (Exception e)
                {
                    log.ErrorFormat("Error handling soap command {0}: {1}:{2}\r\n{3}", node.Name, e.Source, e.Message, e.StackTrace);
                    // Any other exception, such as an I/O, parsing or cast error, is reported with
                    // the Unspecified code.
                    soapBody = SOAPStringStatusFail(_cmd, (int)SoapException.SOAPerrorCode.Unspecified, e.Message);
                    if (_cmd.id == SOAPCmdID.config) // If config fails, then no config
                        _prodtest = null;

                }
                finally
                {
                    // The id is only set to download after gwLock has been taken. So this restart
                    // runs only for download attempts that actually got past the lock, and it runs
                    // even if they failed.
                    if (_cmd.id == SOAPCmdID.download) // soap download command
                    {
                        M2Main.ConnectionMonitor.StartMonitoringAfterDelay(TimeParameter.UniqueInstance.MonitorPauseDownloadMs); // Start monitoring after download command
                        M2Main.Downloading = false; // download is done
                    }
                }

			return soapBody;
		}

		/// <summary>
		/// Format given XML document to an indented string where each
		/// node is placed on its own line.
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		private string FormatXmlToString(XmlDocument doc)
		{
			// Serializes the whole document with indentation into a string. The declaration and
			// nodes are written as XmlDocument.WriteTo produces them.
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
 
			xw.Formatting = Formatting.Indented;
			doc.WriteTo(xw);
 
			return sw.ToString();
		}
		
		/// <summary>
		/// Finds the first occurrence of tag anywhere in the page. It then skips the tag plus
		/// exactly two more characters and returns the text up to the next "&lt;/DIV&gt;". For
		/// example, tg_vehicle_id_value"&gt;ABC123&lt;/DIV&gt; gives "ABC123".
		/// </summary>
		private string GetHTMLDivTagValue(string page, string tag)
		{
			string tagValue = "-"; //HTML page does not contain sought value 
			if (!String.IsNullOrEmpty(page)  )
			{
				//Locating value
				int startIndex = page.IndexOf(tag);
				if (startIndex >= 0)
				{
					// The fixed +2 assumes two characters, such as a closing quote and ">", sit
					// between the tag name and the value.
					string tempStr = page.Substring(startIndex + tag.Length + 2);

					//the value ends with </DIV>
					string endTagStr = "</DIV>";

					//locating end tag </DIV>
					int endIndex = tempStr.IndexOf(endTagStr);
					// The end marker is matched case-sensitively. A lower-case </div> is not
					// found, and the default "-" is returned.
					if (endIndex >= 0)
					{
						//Get the substring we have found
						tagValue = tempStr.Substring(0,endIndex);
					}
				}
			}
			
			return tagValue;
		}

		private string SOAPStringStatusOK (SOAPcmd _cmd) 
		{
			// Passes null, which the overload below treats like empty content and produces the
			// self-closing status element.
			return SOAPStringStatusOK (_cmd, null);
		}

		private string SOAPStringStatusOK (SOAPcmd _cmd, string content) 
		{
			// Non-empty content is placed inside the status element as it is. Callers pass
			// ready-made markup, such as the device element, or plain text, such as the version.
			if (string.IsNullOrEmpty (content))
				return "<Envelope><Body><status ok=\"1\" command=\"" + _cmd.name + "\"/></Body></Envelope>";
			else
				return "<Envelope><Body><status ok=\"1\" command=\"" + _cmd.name + "\">" + content + "</status></Body></Envelope>";
		}

		private string SOAPStringStatusFail (SOAPcmd _cmd, int errcode, string errmsg) 
		{
			// Every failure has the same shape: a status element with ok="0", the command name,
			// and an error element holding the numeric code and the message.
			return "<Envelope><Body><status ok=\"0\" command=\"" + _cmd.name + "\"><error code=\"" + errcode.ToString () + "\"><message>" + errmsg + "</message></error></status></Body></Envelope>";
		}

		private string SOAPStringCheckConn (bool connectionStatus, bool serviceStatus)
		{
			// Each flag is written as 1 or 0, so callers read ok for the link and service for
			// readiness to send a package.
			return "<Envelope><Body><connection ok=\"" + (connectionStatus ? 1 : 0).ToString () + "\" service=\"" + (serviceStatus ? 1 : 0).ToString () + "\"/></Body></Envelope>";
		}

		private string SOAPStringProgress (int bytesdone, int bytestotal)
		{
			// Both numbers are byte counts. For example, 2048 and 8192 produce done="2048"
			// total="8192".
			return "<Envelope><Body><progress done=\"" + bytesdone.ToString () + "\" total=\"" + bytestotal.ToString () + "\"/></Body></Envelope>";
		}

		private string SOAPStringGetMasterIDVehicleID (string vidstr)
		{
			return "<Envelope><Body><vehicleID>" + vidstr + "</vehicleID></Body></Envelope>";
		}

		private string SOAPStringGetMasterIDHWNumbers (string pn, string sn)
		{
			string concat;
			// "-" marks a value that was not found. For example, pn "-" and sn "S1" give concat
			// "S1", pn "P1" and sn "S1" give "P1S1", and both "-" give "--".
			if ((pn == "-") && (sn != "-"))
			{
				concat = sn;
			}
			else if ((pn != "-") && (sn == "-"))
			{
				concat = pn;
			}
			else
			{
				concat = pn + sn;
			}
			
			return "<Envelope><Body><HWNumbers concat=\""+concat+"\"><pn>"+pn+"</pn><sn>" + sn + "</sn></HWNumbers></Body></Envelope>";
		}
		
		private string SOAPSaveTestResults (SOAPcmd _cmd, XmlNode methodnode)
		{
			// The command name in the message comes from the element itself, lower-cased, the same
			// way the dispatcher names it.
			if (_prodtest == null)
			{
				throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], methodnode.Name.ToLower(), "No configuration"));
			}
			_prodtest.SaveTestResults(methodnode);
			
			return SOAPStringStatusOK(_cmd);
		}
		
		private string SOAPCancelDownload(SOAPcmd _cmd, XmlNode methodnode)
		{
			// Acts only while the link is up and a download is flagged. Otherwise it only returns
			// OK.
			if (M2Main.Ppp.IsConnected && M2Main.Downloading)
            {
                M2Main.DoDisconnect();
                Thread disconnecting = M2Main.ConnectionThread;
                if (disconnecting != null)
                    disconnecting.Join(); // Init refuses to run while the link is still up

                // The literal "reconnect" is passed to Init as the device, with no autodetect and
                // no power-up. The port it returns replaces M2Main.ComPort.
                M2Main.ComPort = M2Main.Ppp.Init("reconnect", M2Main.ComSpeed, false, false);

                // An empty port means the link did not come back. The failure is returned as an
                // envelope, not thrown, so it does not pass through the callers' catch blocks.
                if (String.IsNullOrEmpty(M2Main.ComPort)) // reconnect failed
                {
                    return SOAPStringStatusFail(_cmd, (int)SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], methodnode.Name.ToLower(), "Reconnect after cancel failed."));
                }
              }
            return SOAPStringStatusOK(_cmd);
		}

		private string SOAPGetTestStatus(XmlNode node)
		{
			if (_prodtest == null)
			{
				throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No configuration"));
			}
			return _prodtest.GetTestStatusAsSOAPString(node);
		}
		
		private string SOAPSetTestStatus(SOAPcmd _cmd, XmlNode node)
		{
			if (_prodtest == null)
			{
				throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No configuration"));
			}
			_prodtest.SetTestStatus(node);
			return SOAPStringStatusOK(_cmd);
		}

		private string SOAPGetFileList(XmlNode node)
		{
			if (_prodtest == null)
			{
				throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No configuration"));
			}
			return "<Envelope><Body>" + _prodtest.GetFileListAsXML(node) + "</Body></Envelope>";
		}
		
		private string SOAPGetLangCatalog(XmlNode node)
		{
			if (_prodtest == null)
			{
				throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No configuration"));
			}
			
			// The file path comes from the session. StreamReader throws if the file cannot be
			// opened, and that is reported as an Unspecified failure. The whole file is returned
			// as the reply text.
			using (StreamReader sr = new StreamReader(_prodtest.GetLangCatalogPath(node)))
			{
				if (sr == null)
				{
					throw new System.Exception("Language database not found.");
				}
				return sr.ReadToEnd();
			}
		}
		
		private string SOAPGetClientInfo(XmlNode node)
		{
			// Resolves all addresses of the local host name and joins them with single spaces. The
			// trailing space is removed below.
			var host = Dns.GetHostEntry(Dns.GetHostName());
			var resultStr = new StringBuilder();
			foreach (var ip in host.AddressList)
			{
				resultStr.Append(ip.ToString());
				resultStr.Append(' ');
			}

			// Removes the last separator. With no addresses the builder stays empty, and ipaddr is
			// sent as an empty attribute.
			if (resultStr.Length > 1)
			{
				resultStr.Remove(resultStr.Length - 1, 1);
			}

			string ipaddr = resultStr.ToString();
			
			string compname = System.Environment.MachineName;
			
			// Reports the machine name and the space-separated address list as attributes of one
			// client element.
			return "<Envelope><Body><client computername=\"" + compname + "\" ipaddr=\"" + ipaddr +
				"\"></client></Body></Envelope>";
		}
	}
}
