using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using PppNet;

using log4net;
using log4net.Config;

/*
 * M2Main: entry point, init config, start Cydarel, include other modules contact and use start them
 * NotificationIcon: Windows tray, these will induce others to modify or get informed about application state
 * PopupMessage: just a helper, this can go and be copied to where used, was used to popup messages before registration with tray
 * 
 */

namespace Cydarel
{
    /// <summary>
    /// Static holder for the state shared by the tray, the web service and the connection workers.
    /// Main starts it, and a named mutex allows one instance only.
    /// </summary>
    public sealed class M2Main
    {
        /// <summary>
        /// Set once in Main from the config-files folder next to the executable. Read afterwards by
        /// the About box.
        /// </summary>
        public static ObvinorCfg Cfg { get; private set; }
        public static M2baf BAF { get { return _baf; } set { _baf = value; } }
        private static Ppp _ppp;
        public static Ppp Ppp { get { return _ppp; } }
        private static M2ConnectionMonitor _cm;
        public static M2ConnectionMonitor ConnectionMonitor { get { return _cm; } }
        private static M2WebService _m2ws;

        /// <summary>
        /// When true, connect and disconnect errors are only logged, not popped up, and state
        /// changes show no balloon.
        /// </summary>
        public static bool ConnectedFromSoap = false;
        private static M2baf _baf;
        /// <summary>
        /// While true, the tray info shows download progress instead of the connection state.
        /// </summary>
        public static bool Downloading = false;
        /// <summary>
        /// Holds at most one connect or disconnect worker. A non-null live thread blocks new
        /// commands. Each worker clears it in its finally block.
        /// </summary>
        public static Thread ConnectionThread;

        // NotificationIcon updates this if user selects a port from menu.
        public static string ComPort { get { return _devStr; } set { _devStr = value; } }
        public static int ComSpeed { get { return _comspeed; } set { _comspeed = value; } }
        public static bool Autodetect { get { return _autod; } set { _autod = value; } }
        public static bool UsePowerUpConnect { get { return _usePowerUpConnect; } set { _usePowerUpConnect = value; } }
        public static bool Runner { get { return _runner; } set { _runner = value; } }
        public static bool IsMonitoringDisabled { get { return _disableMonitoring; } }
        public static int HttpServerPort { get { return _serverport; } }
        
        private static bool _autoconnect = true;    // automatically try to connect to MasterID at program start
        private static bool _autod = false;         // Popup com list and select active in stead of automatically connect
        private static bool _usePowerUpConnect = false;
        private static bool _disableMonitoring = false;
        private static bool _runner = false;
        private static string _devStr = "COM1"; // Serial port to connect Maid
        private static int _comspeed = 115200;  //Serial port speed to connect USB automatics to Maid
        private static int _serverport = 49555; // Web port Cydarel uses to listen, changed on command line only
        internal static NotificationIcon _notificationIcon; // Windows tray icon for features, created and taken in use by init of this class

        private static readonly ILog log = LogManager.GetLogger(typeof(M2Main));
        public static string applogFromCmdLine = String.Empty;

        private M2Main() { }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false); 

            log.Debug("Program started");
            bool firstInstance = false;
			// dispose (release) the named mutex when the current instance ends      
            using (Mutex mut = new Mutex(true, "Cydarel", out firstInstance))
            {
                if (firstInstance) // uses named mutex to ensure only one application instance
                {
                    // Exits with user's control if time parameter file is not found or there are problems in values
                    if (PppNet.TimeParameter.UniqueInstance.HadReadProblems &&
                        PopupMessage.Show(PppNet.TimeParameter.UniqueInstance.ReadProblems + "\r\n\r\nDo you like to continue (with program's default values)?",
                            "Cydarel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    {
                        string defaultCfgFile = Path.Combine(Environment.CurrentDirectory, "timeparameter.xml");
                        if (PopupMessage.Show("Do you like to create a default configuration file\r\n" + defaultCfgFile + "?",
                            "Problem in configuration file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            if (PppNet.TimeParameter.UniqueInstance.CreateXml(defaultCfgFile))
                            {
                                PopupMessage.Show("Default configuration file\r\n\r\n" + defaultCfgFile +
                                    "\r\n\r\ncreated. Edit it if needed and restart Cydarel. (The filename is copied to clipboard)",
                                    "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                Clipboard.SetText(defaultCfgFile);
                            }
                            else
                            {
                                PopupMessage.Show("Configuration file creation failed:\r\n" + PppNet.TimeParameter.UniqueInstance.CreationProblems,
                                    "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                        }
                        // Exits before the tray, web server or link exist, so there is nothing to
                        // clean up.
                        Environment.Exit(0);
                    }

                    // Parse problems still let the run continue. Values that did parse are kept.
                    if (PppNet.TimeParameter.UniqueInstance.HadParseProblems)
                    {
                        string paramFile = Path.Combine(Environment.CurrentDirectory, "timeparameter.xml");
                        if (PopupMessage.Show(string.Format("Parameter file\r\n{0}\r\nhad following problem(s):\r\n{1}\r\nDo you like to continue (rest of the values come from the parameter file)?",
                                paramFile, PppNet.TimeParameter.UniqueInstance.ParseProblems),
                            "Problem in configuration file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            Environment.Exit(0);
                        }
                    }

                    // Sets menu visibilities, must be before instance creation
                    _notificationIcon = new NotificationIcon();

                    /// -cx: com port numbering starts from 1 and _devStr = "COM" default is "COM1"
                    /// -px: server port default is 49555
                    /// -n: start without connection to Maid and disable automatic connection (manual only)
                    /// -a: ask com port from the list of available ports in the machine.
                    ///  -x<configurationfilename>   eg: -xobvinor-cfg.xml
                    /// 
                    if (args.Length > 0 && args[0].Length > 1 && (args[0][0] == '/' || args[0][0] == '\\' || args[0][0] == '-') && args[0][1] == '?')
                    {
                        // New command line parameters
                        PopupMessage.Show("Usage:" + Environment.NewLine +
                            "  -cx     Use comport x (default: " + _devStr + ")" + Environment.NewLine +
                            "  -px     Use port x    (default: " + _serverport + ")" + Environment.NewLine +
                            "  -n      Don't connect MasterID automatically" + Environment.NewLine +
                            "  -a      Autodetect comport on Obvinor start (no effect if -n is used)" + Environment.NewLine +
                            "  -m      Disable active connection monitoring (pinging)" + Environment.NewLine +
                            "  -x <fn> Use <fn> as Cydarel configuration file (default: obvinor-cfg.xml)"
                            , "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        return;
                    }

                    // Config files are found next to the executable, not in the current directory.
                    string PatchConfigFileDir = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(Application.ExecutablePath) ?? "",
                        "config-files");

                    string MaidCfgFileName = "obvinor-cfg.xml";
                    // Command line arguments
                    for (int i = 0; i < args.Length; i++)
                    {
                        String param = args[i];
                        // Only arguments starting with '-' are parsed. A repeated letter
                        // overwrites its argDict entry, and the last value wins.
                        if (param.Length > 1 && param[0] == '-')
                        {
                            // save arg in dictionary
                            argDict[param[1]] = param;

                            switch (param[1])
                            {
                                case 'c': // c# com port numbers starts from 1
                                    // "-c5" gives "COM5". A bare "-c" keeps the default.
                                    if (param.Length > 2) _devStr = "COM" + param.Substring(2);
                                    break;
                                case 'p':
                                    int port = 0;
                                    // "-p8080" gives port 8080. A missing or non-numeric value
                                    // keeps 49555.
                                    if (int.TryParse(param.Substring(2), out port)) _serverport = port;
                                    break;
                                case 'n':
                                    _autoconnect = false;
                                    break;
                                case 'a':
                                    _autod = true;
                                    break;
                                case 'm':
                                    _disableMonitoring = true;
                                    break;
                                // Accepts both "-lpath" and "-l path". The second form consumes
                                // the next argument.
                                case 'l': // log file path
                                    if (param.Length > 2)
                                    {
                                        applogFromCmdLine = param.Substring(2).Trim();
                                    }
                                    else
                                    {
                                        i++;
                                        if (i < args.Length)
                                            applogFromCmdLine = args[i];
                                    }
                                    break;
                                case 'r':
                                    _runner = true;
                                    break;
                                // Accepts "-xname.xml" and "-x name.xml". An absolute path
                                // replaces the config-files folder in the Combine below.
                                case 'x': // config file name or absolute path
                                    if (param.Length > 2)
                                    {
                                        MaidCfgFileName = param.Substring(2).Trim();
                                    }
                                    else
                                    {
                                        i++;
                                        if (i < args.Length)
                                            MaidCfgFileName = args[i];
                                    }
                                    break;
                            }
                        }
                    }

                    // -l <path>: the log goes to that file
                    if (!String.IsNullOrEmpty(applogFromCmdLine))
                    {
                        log4net.Appender.FileAppender appender = new log4net.Appender.FileAppender();
                        appender.File = applogFromCmdLine;
                        appender.Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                        appender.ActivateOptions();
                        BasicConfigurator.Configure(appender);
                        log.InfoFormat("{0} started, log to {1}", ProgNameAndVersion, applogFromCmdLine);
                    }

                    Cfg = new ObvinorCfg(Path.Combine(PatchConfigFileDir, MaidCfgFileName));

                    try
                    {
                        // The replacement folder is set before the converter and cache are built
                        // from their config files.
                        Cydarel.Html5Patch.PatchReplace.ReplacementFileDir = Path.Combine(PatchConfigFileDir, "patch-files");
                        Cydarel.Html5Patch.LegacyToHtml5 l2h = new Cydarel.Html5Patch.LegacyToHtml5(
                            Path.Combine(PatchConfigFileDir, Cfg.PatchCfgFile));
                        Cydarel.Html5Patch.SelectiveCache _cache = Cydarel.Html5Patch.SelectiveCache.ParseOrCreateFile(Path.Combine(PatchConfigFileDir, Cfg.CacheCfgFile));
                        // Exposes the converter's configuration through the cache as an XML
                        // resource named "patch-cfg.xml".
                        _cache.RegisterCfgXmlResource("patch-cfg.xml", new Cydarel.Html5Patch.SelectiveCache.XmlStringResource(l2h.CfgAsXml));

                        _m2ws = new M2WebService();
                        _ppp = new Ppp(l2h, _cache);
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Application config error: {0}", ex.Message);
                        PopupMessage.Show(ex.Source + ": " + ex.Message, "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // StopApplication ends the process, so execution does not go on to use
                        // _ppp after a failed setup.
                        StopApplication(false);
                    }

                    // Subscribed before the connect thread starts, so the first state change
                    // already reaches the tray.
                    _ppp.StateChanged += new Ppp.ConnectionStateChangedEventHandler(_ppp_StateChanged);
                    // The monitor and the connection workers drive the same Ppp instance.
                    _cm = new M2ConnectionMonitor(_ppp);  // monitor notificator targets share ppp
                    Downloading = false;

                    // Connect MasterID automatically
                    if (_autoconnect)
                    {
                        ConnectionThread = new Thread(ConnectMasterIDThread);
                        ConnectionThread.Name = "M2Main: ConnectMasterID";
                        ConnectionThread.Start();
                    }

                    try
                    {
                        _m2ws.HttpStart(_serverport);
                        // Hooked before Run so exit can abort a pending connection worker.
                        Application.ApplicationExit += OnApplicationExit;
                        // A message loop with no form. The tray icon keeps the process alive until
                        // exit.
                        Application.Run();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Application start error: {0}", ex.Message);
                        PopupMessage.Show(ex.Source + ": " + ex.Message, "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        StopApplication(false);
                    }
                }
                else
                {
                    // There is another instance of the application running.
                    PopupMessage.Show("Cydarel already running. Only one instance allowed.", "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private static void _ppp_StateChanged(object sender, Ppp.ConnectionStateEventArgs e)
        {
            // Raised on the Ppp thread. UpdateUI marshals to the tray's dispatcher. A balloon is
            // shown only for non-SOAP connections.
            _notificationIcon.UpdateUI(e.Connected, e.Connecting, e.Disconnecting, !ConnectedFromSoap);
        }

        private static void OnApplicationExit(Object sender, EventArgs e)
        {
            Thread worker = ConnectionThread;
            if (worker != null && worker.IsAlive)
            {// may avoid visual problems and dlls staying in use
                // Aborts an unfinished connect or disconnect so the process can end.
                worker.Abort();
                ConnectionThread = null;
            }
        }

        public static void StopApplication(bool restart)
        {
            log.DebugFormat("Stopping {0}", restart ? "and restarting" : "for good");
            Cursor.Current = Cursors.WaitCursor;
            // HTTP is stopped first so no request arrives while the link and files are being
            // released.
            if (_m2ws != null) _m2ws.HttpStop(); // stop request before connections and all file releases
            try
            {
                // Both are still null when setup failed before they were made.
                if (ConnectionMonitor != null) ConnectionMonitor.StopMonitoring();
                if (Ppp != null) Ppp.Disconnect();
                // Removes the tray icon on the UI thread. Otherwise a dead icon can stay in the
                // tray.
                _notificationIcon.Close(); // must unregister NotificationIcon
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Stop application error: {0}\r\n{1}", ex.Message, ex.StackTrace);
                PopupMessage.Show(ex.Source + ": " + ex.Message, "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Cursor.Current = Cursors.Default;

            // Restart launches a new process. Both paths end this one.
            if (restart) Application.Restart();
            else Environment.Exit(0);
        }

        public static string ProgNameAndVersion
        { // http://stackoverflow.com/questions/1089725/what-is-the-easiest-way-to-get-the-current-href-file-version-from-within-c-shar
            get { return string.Format("{0} v {1}", ProgName, Version); }
        }
        public static string ProgName { get { return "Cydarel"; } }
        public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        public static void DoDisconnect()
        {
            // Only one connect or disconnect worker may run at a time. The field is read once, as
            // a finishing worker clears it.
            Thread worker = ConnectionThread;
            if (worker != null && worker.IsAlive)
            {
                if (!ConnectedFromSoap) PopupMessage.Show("Connect or Disconnect already in progress", "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ConnectionThread = new Thread(M2Main.DisconnectMasterIDThread);
            ConnectionThread.Name = "M2Main:DisconnectMasterIDThread";
            ConnectionThread.Start();
        }

        public static void DisconnectMasterIDThread()
        {
            try
            {
                _cm.StopMonitoring();
                _ppp.Disconnect();
                ConnectedFromSoap = false;
            }
            catch (ConnectionException ex)
            {
                // After a failed disconnect, disconnect is called again so the link is left down.
                // A second failure is not thrown on: the first one is reported below.
                try
                {
                    Ppp.Disconnect();
                }
                catch (ConnectionException)
                {
                }
                log.ErrorFormat("Disconnect error: {0}\r\n{1}", ex.Message, ex.StackTrace);
                if (!ConnectedFromSoap)
                    PopupMessage.Show(ex.Source + ": " + ex.Message + " (" + _devStr + ", " + _comspeed + ")", "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Disconnect error: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Clearing the field allows the next connect or disconnect command.
                ConnectionThread = null;
            }
        }

        public static void ConnectMasterIDThread()
        {
            try
            {
                log.DebugFormat("ConnectMasterIDThread(): _ppp={0}", _ppp);
                // Connect to the MasterID and keep monitring it to assure always connected or noticing disconnect
                _devStr = _ppp.Init(_devStr, _comspeed, _autod, UsePowerUpConnect);
                // Power-up connect applies to one attempt only. The next connect is normal unless
                // the menu is checked again.
                UsePowerUpConnect = false; // one strike
                log.DebugFormat("ConnectMasterIDThread():_ppp.Init returns {0}", _devStr);
                if (!string.IsNullOrEmpty(_devStr))
                    _cm.StartMonitoringAfterDelay(0);
                log.DebugFormat("ConnectMasterIDThread():done {0}", _devStr);
            }
            catch (ConnectionException ex)
            {
                // After a connect failure the link is torn down so no half-open connection
                // remains. A failed disconnect is not thrown on: the connect error is reported below.
                try
                {
                    Ppp.Disconnect();
                }
                catch (ConnectionException)
                {
                }
                log.ErrorFormat("Connect error: {0}\r\n{1}", ex.Message, ex.StackTrace);
                if (!ConnectedFromSoap)
                    PopupMessage.Show(ex.Source + ": " + ex.Message + " (" + _devStr + ", " + _comspeed + ")", "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Connect error: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                ConnectionThread = null;
            }
        }

        // Key = arg character and Value = whole command line parameter
        // p.e. Key = 'c' Value = "-cCOM5" 
        // p.e. Key = 'x' Value = "-xobvinor.xml"
        internal static Dictionary<char, string> argDict = new Dictionary<char, string>();
    }
}
