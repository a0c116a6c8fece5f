using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using log4net;

namespace PppNet
{
	/// <summary>
	/// Time parameter
	/// </summary>
	public sealed class TimeParameter : IDisposable
	{
		// Constants used when read xml file fails, default for user named "default"
		private const int PPP_READ_SHORT_TIMEOUT_S		= 30;	// Short timeout: [s]
		private const int PPP_READ_LONG_TIMEOUT_S		= 90;	// Long timeout: [s]
		private const int PPP_AFTER_POST_MS				= 150;	// Time after outgoing post [ms]
		private const int PPP_DIAL_TIMEOUT_MS			= 10000;// Dial timeout: [ms]
		private const int PPP_AFTER_NOTHING_SENT_MS		= 375;	// Time after there is nothing to send: [ms]
		private const int PPP_AFTER_NOTHING_RECEIVED_MS	= 100;	// Time after there is nothing received: [ms]
		private const int PPP_BEFORE_MASTERID_STATUS_MS	= 1000;	// Before get status: [ms]
		private const int PPP_MODEM_ESC_GUARD_MS		= 1500;	// Modem online dialer command, mode change time: [ms]
		private const int PPP_MODEM_CMD_RESPONSE_MS		= 1500;	// Modem online dialer command, response for command: [ms]
		private const int PPP_TCPIP_RISE_MS				= 7200;	// TCP/IP connection rise on port: [ms]
		private const int PPP_WAIT_SEND_MS				= 2000;	// Maximum wait time for sending to get ready: [ms]
		private const int PPP_AFTER_NOTHING_SENT_PC		= 3;	// Send interval restriction on nothing sent: percentage
		private const int PPP_AFTER_HEADER_SENT_PC		= 100;	// Send interval restriction on header sent: percentage
		private const int PPP_AFTER_FILE_GOT_PC			= 100;	// Send interval restriction on request file got: percentage
		private const int PPP_HTMLFIX_VL_ITEM_WAIT		= 8;	// HtmlFixVlItemWait: number of times

		// Constants used when read xml file fails, default for user named "default", monitor element
		private const int MONITOR_INTERVAL_MS			= 1500;	// Monitor interval: [ms]
		private const int MONITOR_DEFAULT_START_DELAY_MS= 50;	// Monitor start delay: [ms]
		private const int MONITOR_CONNECTION_BROKEN_CNT	= 4;	// Connection broken count
		private const int MONITOR_PAUSE_MODE_CHANGE_MS	= 5000;	// Pause when M2_MAIN mode changes happen: [ms]
		private const int MONITOR_PAUSE_DOWNLOAD_MS		= 20000;// Pause when a download has been happened: [ms]
		private const int MONITOR_MID_HTML_GET_MS		= 6000;	// Maximum waiting time for file download, 0=infinite: [ms]

		// Constants for the thread element
		private const int TCPIP_CLOSEPPP_TIMEOUT_MS 		= 5000;	// TcpIpApi Close PPP thread stop timeout: [ms]
		private const int PPPMC_MODEMHANGUP_MS	 		= 12000;// PppMc modem hangup thread stop timeout: [ms]
		private const int PPPMC_COMPORT_DISPOSE_MS 		= 2000;	// PppMc com port dispose thread stop time: [ms]
		private const int RQ_STOP_WAIT_MS				= 5000;	// RequestQueue stop waiting timeout: [ms]
		private const int M2MAIN_DISCONNECT_MS	 		= 15000;// M2_MAIN disconnect thread stop timeout: [ms]
		private const int PPP_PORT_OPEN_MS				= 22000;// Extra port open on the PPP thread: [ms]
		private const int PPP_WAIT_POWER_UP_MS			= 15000;// PPP modem powered up wait time after power off: [ms]

		private static readonly ILog log = LogManager.GetLogger(typeof(TimeParameter));
		private static readonly TimeParameter instance = new TimeParameter();

		// If read or parse problems, set by constructor
		private bool hadReadProblems;
		private string readProblems;
		private string creationProblems;
		private string parseProblems;
		private StringWriter parseProblemWriter;

		public const string TimeParameterFile = "timeparameter.xml";
		public static TimeParameter UniqueInstance { get { return instance; } }

		/// <summary>
		/// Reveal if there was some reading problems
		/// </summary>
		public bool HadReadProblems { get { return hadReadProblems; } }
		/// <summary>
		/// Text of the reading problems
		/// </summary>
		public string ReadProblems { get { return readProblems; } }

		/// <summary>
		/// Problems in creating
		/// </summary>
		public string CreationProblems { get { return creationProblems; } }

		/// <summary>
		/// Parse problems
		/// </summary>
		public string ParseProblems { get { return parseProblems; } }

		/// <summary>
		/// Reveal if there was some parse problems
		/// </summary>
		public bool HadParseProblems { get { return !String.IsNullOrEmpty(parseProblems); } }

		#region Properties
		/// <summary>
		/// The reading long timeout in PPP thread [s]
		/// </summary>
		public int PppReadLongTimeoutS { get; private set; }
		/// <summary>
		/// The reading short timeout in PPP thread [s]
		/// </summary>
		public int PppReadShortTimeoutS { get; private set; }
		/// <summary>
		/// Time to wait after all data is posted out ms
		/// </summary>
		public int PppAfterPostMs { get; private set; }
		/// <summary>
		/// Dial timeout: [ms]
		/// </summary>
		public int PppDialTimeoutMs { get; private set; }
		/// <summary>
		/// Time to wait before pulling the port when there was nothing to send [ms]
		/// </summary>
		public int PppAfterNothingSentMs { get; private set; }
		/// <summary>
		/// Time to wait before pulling the port when there was nothing read [ms]
		/// </summary>
		public int PppAfterNothingReceivedMs { get; private set; }
		/// <summary>
		/// Before master unit status query: [ms]
		/// </summary>
		public int PppBeforeMasteridStatusMs { get; private set; }
		/// <summary>
		/// Tcp/Ip connection rise time [ms]
		/// </summary>
		public int PppTcpIpRiseMs { get; private set; }
		/// <summary>
		/// Maximum wait time for sending to get ready [ms]
		/// </summary>
		public int PppWaitSendMs { get; private set; }
		/// <summary>
		/// Modem escape guard time if a command is given: [ms]
		/// </summary>
		public int PppModemEscGuardMs { get; private set; }
		/// <summary>
		/// Modem command response time if a command is given: [ms]
		/// </summary>
		public int PppModemCmdResponseMs { get; private set; }
		/// <summary>
		/// Send interval percentage times dial timeout: [%]
		/// </summary>
		public int PppAfterNothingSentPc { get; private set; }
		/// <summary>
		/// Send interval percentage time's dial timeout: [%]
		/// </summary>
		public int PppAfterHeaderSentPc { get; private set; }
		/// <summary>
		/// Send interval percentage time's dial timeout: [%]
		/// </summary>
		public int PppAfterFileGotPc { get; private set; }
		/// <summary>
		/// HtmlFixVlItemWait:  number of loops
		/// </summary>
		public int PppHtmlFixVlItemWait { get; private set; }
		/// <summary>
		/// Monitor interval: [ms]
		/// </summary>
		public int MonitorIntervalMs { get; private set; }
		/// <summary>
		/// Monitor default start delay: [ms]
		/// </summary>
		public int MonitorDefaultStartDelayMs { get; private set; }
		/// <summary>
		/// Connection broken count, after 4 broken monitor does reconnect
		/// </summary>
		public int MonitorConnectionBrokenCnt { get; private set; }
		/// <summary>
		/// Suspend time if mode has been changed: [ms]
		/// </summary>
		public int MonitorPauseModeChangeMs { get; private set; }
		/// <summary>
		/// Before next query: [ms]
		/// </summary>
		public int MonitorPauseDownloadMs { get; private set; }
		/// <summary>
		/// Maximum waiting time for whole http-download: [ms]
		/// </summary>
		public int MonitorMidHtmlGetMs { get; private set; }
		/// <summary>
		/// Time [ms] to wait for TcpIpApi to close PPP thread on Dispose or destruction
		/// </summary>
		public int TcpIpClosePppTimeoutMs { get; private set; }
		/// <summary>
		/// Time [ms] to wait for PppMc modem hangup thread to become terminate when Dispose is called.
		/// </summary>
		public int PppMcModemHangupMs { get; private set; }
		/// <summary>
		/// Time [ms] to wait for PppMc com port dispose thread to become terminate.
		/// </summary>
		public int PppMcComportDisposeMs { get; private set; }
		/// <summary>
		/// Time [ms] to wait for RequestQueue to change state to Stopped.
		/// </summary>
		public int RqStopWaitMs { get; private set; }
		/// <summary>
		/// Time [ms] to wait for queued M2_MAIN DISCONNECT query respond.
		/// With reauest invalid time out as 14445 ms, we have a bit over a second guard time.
		/// </summary>
		public int M2MainDisconnectMs { get; private set; }
		/// <summary>
		/// Extra port open time on PPP thread [ms], on AsyncMt we wait for 4800 ms and 4000 are reserved. 
		/// From command sent to respond: 14445 ms.
		/// This means that waiting for quess healt 1135 ms guard time on top of the AsyncMt.
		/// Also these parameters must be synchroand with the QueueRequest m2_main disconnect.
		/// So last respond must come not later than these. In brief, subtract the queuerequest testing
		/// from the (14445 - MONITOR_PORT_GUARD_MS)
		/// </summary>
		public int PppPortOpenMs { get; private set; }
		/// <summary>
		/// After the modem command a power for a PPP modem must be wait to make modem actuall
		/// configured.
		/// </summary>
		public int PppWaitPowerUpMs { get; private set; }
		#endregion
		/// <summary>
		/// Runs once, through the static instance, and reads the file from a relative name, so the
		/// current working directory at first use decides which file is loaded. It never throws:
		/// every failure is caught and reported through the problem properties.
		/// </summary>
		private TimeParameter()
		{
			// Built-in values go in first, so every property has a value even when the file is
			// missing or unreadable. A failure partway through keeps whatever was already applied
			// from the file.
			SetBuiltinValues();

			hadReadProblems = false;
			StringWriter readProblemWriter = new StringWriter();

			try
			{
				// A bare file name is resolved against the current working directory. A missing
				// file lands in the FileNotFoundException handler and malformed XML in the
				// XmlException handler.
				XElement timeParameterRoot = XElement.Load(TimeParameterFile);

				// Read user name and set up current class name
				string currentClass = timeParameterRoot.Attribute("current_class").Value;

				// Get default element and process
				XElement timeParameter = timeParameterRoot.Elements().Where(el => (string)el.Attribute("class") == "default").First();

				// The writer is created only after the file has loaded. If loading fails, it stays
				// null, which is why Dispose checks for null.
				parseProblemWriter = new StringWriter();
				// The "default" class is applied first and the current class second. The current
				// class only overrides what it lists, and everything else keeps the default
				// element's values.
				SetPpp(timeParameter);
				SetMonitor(timeParameter);
				SetThreads(timeParameter);

				// Get current user element and process
				timeParameter = timeParameterRoot.Elements().Where(el => (string)el.Attribute("class") == currentClass).First();

				// If the current class is itself "default", the same element is applied twice,
				// which gives the same result. If no element carries the current class, First
				// throws, the generic handler catches it, and the default element's values stay in
				// place.
				SetPpp(timeParameter);
				SetMonitor(timeParameter);
				SetThreads(timeParameter);

				// ParseProblems is set only on this success path. After any read failure it stays
				// null, so HadParseProblems reports false.
				parseProblems = parseProblemWriter.ToString();
				// The finally block still runs after this return, so on success ReadProblems
				// becomes an empty string rather than null.
				return;
			}
			catch (XmlException ex)
			{
				// Each handler only records text and logs. The property values stay as built-in or
				// partly applied.
				hadReadProblems = true;
				// Only the path part of the source URI goes into the report.
				var path = new Uri(ex.SourceUri);
				readProblemWriter.WriteLine("Problems in reading parameter file\r\n{0}", path.AbsolutePath);
				readProblemWriter.WriteLine("Problem is on line {0} position {1}\r\n", ex.LineNumber, ex.LinePosition);
				readProblemWriter.WriteLine("Message: {0}", ex.Message);
				log.ErrorFormat("XmlException {0}", ex);
				return;
			}
			catch (System.Security.SecurityException ex)
			{
				hadReadProblems = true;
				readProblemWriter.WriteLine("Problems in reading parameter file {0}", TimeParameterFile);
				readProblemWriter.WriteLine("There is some permission problems to the file: {0}", ex);
				log.ErrorFormat("SecurityException {0}", ex);
				return;
			}
			catch (FileNotFoundException ex)
			{
				// FileNotFoundException is caught before the general Exception handler. Keep the
				// more specific handlers above the generic one, or the compiler rejects the order.
				hadReadProblems = true;
				readProblemWriter.WriteLine("Problems in reading parameter file {0}\r\n", ex.FileName);
				readProblemWriter.WriteLine("File not found");
				log.ErrorFormat("FileNotFoundException {0}", ex);
				return;
			}
			catch (Exception ex)
			{
				// Besides unexpected errors, this handler catches a missing current_class
				// attribute (NullReferenceException on Value) and a missing class element
				// (InvalidOperationException from First).
				hadReadProblems = true;
				readProblemWriter.WriteLine("Some problem on reading parameter file {0}\r\n", TimeParameterFile);
				readProblemWriter.WriteLine("Message: {0}", ex.Message);
				log.ErrorFormat("Exception {0}\r\nStacktrace {1}", ex.Message, ex.StackTrace);
				return;
			}
			finally
			{
				// Runs on every path, including success, so ReadProblems is never left null after
				// construction.
				readProblems = readProblemWriter.ToString();
				readProblemWriter.Dispose();
			}
		}

		/// <summary>
		/// Set built-in parameters to the same values as in default element
		/// </summary> 
		private void SetBuiltinValues()
		{
			// These values must match the constants that PppElement, MonitorElement and
			// ThreadElement write for "default". The per-user writers emit only the values that
			// differ from these constants.
			PppReadShortTimeoutS		= PPP_READ_SHORT_TIMEOUT_S;
			PppReadLongTimeoutS			= PPP_READ_LONG_TIMEOUT_S;
			PppAfterPostMs				= PPP_AFTER_POST_MS;
			PppDialTimeoutMs			= PPP_DIAL_TIMEOUT_MS;
			PppAfterNothingSentMs		= PPP_AFTER_NOTHING_SENT_MS;
			PppAfterNothingReceivedMs	= PPP_AFTER_NOTHING_RECEIVED_MS;
			PppBeforeMasteridStatusMs	= PPP_BEFORE_MASTERID_STATUS_MS;
			PppModemEscGuardMs			= PPP_MODEM_ESC_GUARD_MS;
			PppModemCmdResponseMs		= PPP_MODEM_CMD_RESPONSE_MS;
			PppTcpIpRiseMs				= PPP_TCPIP_RISE_MS;
			PppWaitSendMs				= PPP_WAIT_SEND_MS;
			PppAfterNothingSentPc		= PPP_AFTER_NOTHING_SENT_PC;
			PppAfterHeaderSentPc		= PPP_AFTER_HEADER_SENT_PC;
			PppAfterFileGotPc			= PPP_AFTER_FILE_GOT_PC;
			PppHtmlFixVlItemWait		= PPP_HTMLFIX_VL_ITEM_WAIT;

			MonitorIntervalMs			= MONITOR_INTERVAL_MS;
			MonitorDefaultStartDelayMs	= MONITOR_DEFAULT_START_DELAY_MS;
			MonitorConnectionBrokenCnt	= MONITOR_CONNECTION_BROKEN_CNT;
			MonitorPauseModeChangeMs	= MONITOR_PAUSE_MODE_CHANGE_MS;
			MonitorPauseDownloadMs		= MONITOR_PAUSE_DOWNLOAD_MS;
			MonitorMidHtmlGetMs			= MONITOR_MID_HTML_GET_MS;

			TcpIpClosePppTimeoutMs		= TCPIP_CLOSEPPP_TIMEOUT_MS;
			PppMcModemHangupMs			= PPPMC_MODEMHANGUP_MS;
			PppMcComportDisposeMs		= PPPMC_COMPORT_DISPOSE_MS;
			RqStopWaitMs				= RQ_STOP_WAIT_MS;
			M2MainDisconnectMs			= M2MAIN_DISCONNECT_MS;
			PppPortOpenMs				= PPP_PORT_OPEN_MS;
			PppWaitPowerUpMs			= PPP_WAIT_POWER_UP_MS;
		}

		/// <summary>
		/// Set timeout parameters under ppp element
		/// </summary>
		private void SetPpp(XElement timeParameter)
		{
			// Only the direct children of the ppp element are read. A missing ppp element yields
			// an empty sequence, and nothing changes.
			IEnumerable<XElement> parameters = from el in timeParameter.Elements("ppp").Elements() select el;
			// The element was selected by its class attribute, so the attribute is present here.
			string curUserName = timeParameter.Attribute("class").Value;

			foreach (XElement param in parameters)
			{
				string eleName = param.Name.LocalName;
				// When the same name appears twice, the later one wins. A value that fails to
				// parse keeps the previous value and adds a line to the parse report.
				switch (eleName)
				{
					// Reading timeouts within PPP thread
					case "read_short_timeout_s":
						{
							uint pvalue;
							// UInt32.TryParse rejects negative numbers, empty text and non-numeric
							// text. For example, "-5" and "" are both reported, and the old value
							// is kept.
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal read_short_timeout_s value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppReadShortTimeoutS = (int)pvalue;
						}
						break;
					case "read_long_timeout_s":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal read_long_timeout_s value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppReadLongTimeoutS = (int)pvalue;
						}
						break;
					// Time to last for data posted to send
					case "after_post_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_post_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterPostMs = (int)pvalue;
						}
						break;
					case "dial_timeout_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal dial_timeout_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppDialTimeoutMs = (int)pvalue;
						}
						break;
					case "after_nothing_sent_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_nothing_sent_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterNothingSentMs = (int)pvalue;
						}
						break;
					case "after_nothing_received_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_nothing_received_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterNothingReceivedMs = (int)pvalue;
						}
						break;
					case "before_status_query_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal before_status_query_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppBeforeMasteridStatusMs = (int)pvalue;
						}
						break;
					case "tcpip_rise_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal tcpip_rise_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppTcpIpRiseMs = (int)pvalue;
						}
						break;
					case "wait_send_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal wait_send_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppWaitSendMs = (int)pvalue;
						}
						break;
					case "modem_esc_guard_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal modem_esc_guard_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppModemEscGuardMs = (int)pvalue;
						}
						break;
					case "modem_cmd_response_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal modem_cmd_response_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppModemCmdResponseMs = (int)pvalue;
						}
						break;
					case "after_nothing_sent":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_nothing_sent value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterNothingSentPc = (int)pvalue;
						}
						break;
					case "after_header_sent":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_header_sent value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterHeaderSentPc = (int)pvalue;
						}
						break;
					case "after_file_got":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal after_file_got value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppAfterFileGotPc = (int)pvalue;
						}
						break;
					case "htmlfix_vl_item_wait":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal htmlfix_vl_item_wait value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppHtmlFixVlItemWait = (int)pvalue;
						}
						break;
					// Unknown names are both logged and reported, but they never stop the
					// remaining elements from being read.
					default:
						log.ErrorFormat("Illegal timeParameter element {0} on class {1} under ppp element", param, curUserName);
						parseProblemWriter.WriteLine("Unknown ppp element {0} on class {1} ignored", param, curUserName);
						break;
				}
			}
		}

		/// <summary>
		/// Set timeout parameters under monitor element
		/// </summary>
		private void SetMonitor(XElement timeParameter)
		{
			// Works like SetPpp, but for the children of the monitor element. A missing monitor
			// element changes nothing.
			IEnumerable<XElement> parameters = from el in timeParameter.Elements("monitor").Elements() select el;
			string curUserName = timeParameter.Attribute("class").Value;

			foreach (XElement param in parameters)
			{
				string eleName = param.Name.LocalName;
				switch (eleName)
				{
					case "interval_ms":
						{
							uint pvalue;
							// Invalid or negative text keeps the earlier value and is written to
							// the parse report.
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal interval_ms value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorIntervalMs = (int)pvalue;
						}
						break;
					case "default_start_delay_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal default_start_delay_ms value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorDefaultStartDelayMs = (int)pvalue;
						}
						break;
					case "connection_broken_cnt":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal connection_broken_cnt value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorConnectionBrokenCnt = (int)pvalue;
						}
						break;
					case "pause_mode_change_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal pause_mode_change_ms value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorPauseModeChangeMs = (int)pvalue;
						}
						break;
					case "pause_download_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal pause_download_ms value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorPauseDownloadMs = (int)pvalue;
						}
						break;
					case "mid_html_get_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal mid_html_get_ms value {0} on class {1} under monitor element", param.Value, curUserName);
							else
								MonitorMidHtmlGetMs = (int)pvalue;
						}
						break;
					// An unknown element is reported and skipped, and the loop carries on.
					default:
						log.ErrorFormat("Illegal timeParameter element {0} under monitor class {1}", param, curUserName);
						parseProblemWriter.WriteLine("Unknown monitor element {0} ignored on {1} class", param, curUserName);
						break;
				}
			}
		}

		/// <summary>
		/// Applies the children of the thread element in the same way as SetPpp. The report lines
		/// say "ppp element" even though these come from thread.
		/// </summary>
		private void SetThreads(XElement timeParameter)
		{
			// A missing thread element gives an empty sequence, so no values change.
			IEnumerable<XElement> parameters = from el in timeParameter.Elements("thread").Elements() select el;
			string curUserName = timeParameter.Attribute("class").Value;

			foreach (XElement param in parameters)
			{
				string eleName = param.Name.LocalName;
				switch (eleName)
				{
					case "ppp_close_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal ppp_close_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								TcpIpClosePppTimeoutMs = (int)pvalue;
						}
						break;
					case "modem_hangup_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal modem_hangup_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppMcModemHangupMs = (int)pvalue;
						}
						break;
					case "comport_dispose_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal comport_dispose_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppMcComportDisposeMs = (int)pvalue;
						}
						break;
					case "request_queue_dispose_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal request_queue_dispose_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								RqStopWaitMs = (int)pvalue;
						}
						break;
					case "disconnect_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal disconnect_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								M2MainDisconnectMs = (int)pvalue;
						}
						break;
					case "port_open_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal port_open_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppPortOpenMs = (int)pvalue;
						}
						break;
					case "wait_power_up_ms":
						{
							uint pvalue;
							if (!UInt32.TryParse(param.Value, out pvalue))
								parseProblemWriter.WriteLine("- Illegal wait_power_up_ms value {0} on class {1} under ppp element", param.Value, curUserName);
							else
								PppWaitPowerUpMs = (int)pvalue;
						}
						break;
					// An unknown child of thread is logged and reported, and reading continues.
					default:
						log.ErrorFormat("Illegal timeParameter element {0} under thread, class {1}", param, curUserName);
						parseProblemWriter.WriteLine("Unknown element {0} on class {1} under thread ignored", param, curUserName);
						break;
				}
			}
		}

		/// <summary>
		/// Writes a full default class plus a class named after the current Windows user, with
		/// current_class pointing at that user. Returns false and stores the message in
		/// CreationProblems on any failure. On success it clears CreationProblems to an empty
		/// string.
		/// </summary>
		public bool CreateXml(string path)
		{
			try
			{
				// If the user is named "default", the file gets two "default" elements, and on
				// reading only the first one is found.
				string userName = Environment.UserName;
				XElement el = new XElement("time_parameters",
					new XAttribute("current_class", userName), TimeParameterElement("default"), TimeParameterElement(userName));
				// An existing file at the path is replaced.
				el.Save(path);
			}
			catch (Exception ex)
			{
				creationProblems = ex.Message;
				return false;
			}
			creationProblems = String.Empty;
			return true;
		}

		/// <summary>
		/// The user element holds only the properties that differ from the built-in constants, not
		/// from the file's default element. For example, if the file's default sets dial_timeout_ms
		/// to 12000 and the user keeps it, 12000 is written under the user.
		/// </summary>
		private XElement TimeParameterElement(string name)
		{
			// The date text follows the current culture's short date format, so it differs between
			// machines.
			string version = DateTime.Now.ToShortDateString();

			XElement timeParameter = new XElement("time_parameter", // Create time_parameter element
				new XAttribute("version", version),
				new XAttribute("class", name));

			// Only the default element carries the explanatory comment text.
			if (name == "default")
				timeParameter.Add(CommentElement());
			timeParameter.Add(PppElement(name));		// Create ppp element
			timeParameter.Add(MonitorElement(name));	// Create monitor element
			timeParameter.Add(ThreadElement(name));		// Create thread element

			return timeParameter;
		}

		/// <summary>
		/// The Comments.TIMECOMMENT assembly resource byte array is translated to string and inserted to  
		/// Time parameter xml.
		/// </summary>
		private XElement CommentElement()
		{
			// TIMECOMMENT.TXT is in resource as a byte array
			var rm = new System.Resources.ResourceManager("Comments", this.GetType().Assembly);
			// The resource holds UTF-8 bytes that are decoded into the comment element's text.
			byte[] content = (byte[])rm.GetObject("timecomment");
			string comment = Encoding.UTF8.GetString(content);
			return new XElement("comment", comment);
		}

		private XElement PppElement(string name)
		{
			// The default element always lists every value from the constants, whatever the
			// current properties hold.
			if (name == "default")
			{
				// Default values
				return new XElement("ppp",
					new XElement("read_short_timeout_s", PPP_READ_SHORT_TIMEOUT_S),
					new XElement("read_long_timeout_s", PPP_READ_LONG_TIMEOUT_S),
					new XElement("after_post_ms", PPP_AFTER_POST_MS),
					new XElement("dial_timeout_ms", PPP_DIAL_TIMEOUT_MS),
					new XElement("after_nothing_sent_ms", PPP_AFTER_NOTHING_SENT_MS),
					new XElement("after_nothing_received_ms", PPP_AFTER_NOTHING_RECEIVED_MS),
					new XElement("before_status_query_ms", PPP_BEFORE_MASTERID_STATUS_MS),
					new XElement("modem_esc_guard_ms", PPP_MODEM_ESC_GUARD_MS),
					new XElement("modem_cmd_response_ms", PPP_MODEM_CMD_RESPONSE_MS),
					new XElement("tcpip_rise_ms", PPP_TCPIP_RISE_MS),
					new XElement("wait_send_ms", PPP_WAIT_SEND_MS),
					new XElement("after_nothing_sent", PPP_AFTER_NOTHING_SENT_PC),
					new XElement("after_header_sent", PPP_AFTER_HEADER_SENT_PC),
					new XElement("after_file_got", PPP_AFTER_FILE_GOT_PC),
					new XElement("htmlfix_vl_item_wait", PPP_HTMLFIX_VL_ITEM_WAIT)
				);
			}

			// An element that matches the constant is omitted, so it falls back to the default
			// element when the file is read again. An empty ppp element is still written.
			XElement ppp = new XElement("ppp");	// Create ppp element
			if (PppReadShortTimeoutS != PPP_READ_SHORT_TIMEOUT_S)
				ppp.Add(new XElement("read_short_timeout_s", PppReadShortTimeoutS));
			if (PppReadLongTimeoutS != PPP_READ_LONG_TIMEOUT_S)
				ppp.Add(new XElement("read_long_timeout_s", PppReadLongTimeoutS));
			if (PppAfterPostMs != PPP_AFTER_POST_MS)
				ppp.Add(new XElement("after_post_ms", PppAfterPostMs));
			if (PppDialTimeoutMs != PPP_DIAL_TIMEOUT_MS)
				ppp.Add(new XElement("dial_timeout_ms", PppDialTimeoutMs));
			if (PppAfterNothingSentMs != PPP_AFTER_NOTHING_SENT_MS)
				ppp.Add(new XElement("after_nothing_sent_ms", PppAfterNothingSentMs));
			if (PppAfterNothingReceivedMs != PPP_AFTER_NOTHING_RECEIVED_MS)
				ppp.Add(new XElement("after_nothing_received_ms", PppAfterNothingReceivedMs));
			if (PppBeforeMasteridStatusMs != PPP_BEFORE_MASTERID_STATUS_MS)
				ppp.Add(new XElement("before_status_query_ms", PppBeforeMasteridStatusMs));
			if (PppModemEscGuardMs != PPP_MODEM_ESC_GUARD_MS)
				ppp.Add(new XElement("modem_esc_guard_ms", PppModemEscGuardMs));
			if (PppModemCmdResponseMs != PPP_MODEM_CMD_RESPONSE_MS)
				ppp.Add(new XElement("modem_cmd_response_ms", PppModemCmdResponseMs));
			if (PppTcpIpRiseMs != PPP_TCPIP_RISE_MS)
				ppp.Add(new XElement("tcpip_rise_ms", PppTcpIpRiseMs));
			if (PppWaitSendMs != PPP_WAIT_SEND_MS)
				ppp.Add(new XElement("wait_send_ms", PppWaitSendMs));
			if (PppAfterNothingSentPc != PPP_AFTER_NOTHING_SENT_PC)
				ppp.Add(new XElement("after_nothing_sent", PppAfterNothingSentPc));
			if (PppAfterHeaderSentPc != PPP_AFTER_HEADER_SENT_PC)
				ppp.Add(new XElement("after_header_sent", PppAfterHeaderSentPc));
			if (PppAfterFileGotPc != PPP_AFTER_FILE_GOT_PC)
				ppp.Add(new XElement("after_file_got", PppAfterFileGotPc));
			if (PppHtmlFixVlItemWait != PPP_HTMLFIX_VL_ITEM_WAIT)
				ppp.Add(new XElement("htmlfix_vl_item_wait", PppHtmlFixVlItemWait));
			return ppp;		// Return forwarded to the caller.
		}

		private XElement MonitorElement(string name)
		{
			// Writes all monitor constants for "default" so a regenerated file is complete.
			if (name == "default")
			{
				// Default values
				return new XElement("monitor",
					new XElement("interval_ms", MONITOR_INTERVAL_MS),
					new XElement("default_start_delay_ms", MONITOR_DEFAULT_START_DELAY_MS),
					new XElement("connection_broken_cnt", MONITOR_CONNECTION_BROKEN_CNT),
					new XElement("pause_mode_change_ms", MONITOR_PAUSE_MODE_CHANGE_MS),
					new XElement("pause_download_ms", MONITOR_PAUSE_DOWNLOAD_MS),
					new XElement("mid_html_get_ms", MONITOR_MID_HTML_GET_MS));
			}

			// Only monitor values that differ from the constants are written for the user.
			XElement monitor = new XElement("monitor");	// Create monitor element
			if (MonitorIntervalMs != MONITOR_INTERVAL_MS)
				monitor.Add(new XElement("interval_ms", MonitorIntervalMs));
			if (MonitorDefaultStartDelayMs != MONITOR_DEFAULT_START_DELAY_MS)
				monitor.Add(new XElement("default_start_delay_ms", MonitorDefaultStartDelayMs));
			if (MonitorConnectionBrokenCnt != MONITOR_CONNECTION_BROKEN_CNT)
				monitor.Add(new XElement("connection_broken_cnt", MonitorConnectionBrokenCnt));
			if (MonitorPauseModeChangeMs != MONITOR_PAUSE_MODE_CHANGE_MS)
				monitor.Add(new XElement("pause_mode_change_ms", MonitorPauseModeChangeMs));
			if (MonitorPauseDownloadMs != MONITOR_PAUSE_DOWNLOAD_MS)
				monitor.Add(new XElement("pause_download_ms", MonitorPauseDownloadMs));
			if (MonitorMidHtmlGetMs != MONITOR_MID_HTML_GET_MS)
				monitor.Add(new XElement("mid_html_get_ms", MonitorMidHtmlGetMs));
			return monitor;		// Return forwarded to the caller.
		}
		
		private XElement ThreadElement(string name)
		{
			// The thread defaults mirror the constants used in SetBuiltinValues.
			if (name == "default")
			{
				return new XElement("thread",
					new XElement("ppp_close_ms", TCPIP_CLOSEPPP_TIMEOUT_MS),
					new XElement("modem_hangup_ms", PPPMC_MODEMHANGUP_MS),
					new XElement("comport_dispose_ms", PPPMC_COMPORT_DISPOSE_MS),
					new XElement("request_queue_dispose_ms", RQ_STOP_WAIT_MS),
					new XElement("disconnect_ms", M2MAIN_DISCONNECT_MS),
					new XElement("port_open_ms", PPP_PORT_OPEN_MS),
					new XElement("wait_power_up_ms", PPP_WAIT_POWER_UP_MS)
				);
			}

			// Only thread values that differ from the constants are written for the user.
			XElement thread = new XElement("thread");	// Create thread element
			if (TcpIpClosePppTimeoutMs != TCPIP_CLOSEPPP_TIMEOUT_MS)
				thread.Add(new XElement("ppp_close_ms", TcpIpClosePppTimeoutMs));
			if (PppMcModemHangupMs != PPPMC_MODEMHANGUP_MS)
				thread.Add(new XElement("modem_hangup_ms", PppMcModemHangupMs));
			if (PppMcComportDisposeMs != PPPMC_COMPORT_DISPOSE_MS)
				thread.Add(new XElement("comport_dispose_ms", PppMcComportDisposeMs));
			if (RqStopWaitMs != RQ_STOP_WAIT_MS)
				thread.Add(new XElement("request_queue_dispose_ms", RqStopWaitMs));
			if (M2MainDisconnectMs != M2MAIN_DISCONNECT_MS)
				thread.Add(new XElement("disconnect_ms", M2MainDisconnectMs));
			if (PppPortOpenMs != PPP_PORT_OPEN_MS)
				thread.Add(new XElement("port_open_ms", PppPortOpenMs));
			if (PppWaitPowerUpMs != PPP_WAIT_POWER_UP_MS)
				thread.Add(new XElement("wait_power_up_ms", PppWaitPowerUpMs));
			return thread;		// Return forwarded to the caller.
		}

		/// <summary>
		/// Only the parse writer holds a resource. It is null when the file failed to load, hence
		/// the null check.
		/// </summary>
		public void Dispose()
		{
			if (parseProblemWriter != null)
				parseProblemWriter.Dispose();
		}
	}
}
