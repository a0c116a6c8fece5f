using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using log4net;
using PppNet;

namespace Cydarel
{
  /// <summary>
  /// Production test state behind the SOAP commands config, getconfig, openui, closeui,
  /// getteststatus, setteststatus, savetestresults, appendtestlog, getfile, getfilelist,
  /// getlangcatalog, getlang, setlang, getfont, setfont and endtesting.
  /// </summary>
  public class M2ProductionTest
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(M2ProductionTest));

    private ProductionTestConfig cfg;
    private TestStat stat;
    private UiInfo ui;

    /// <summary>
    /// Read the production test configuration from a config node:
    /// <code>
    /// &lt;config&gt;
    ///   &lt;cf url="..." cks="1a2b"/&gt;
    ///   &lt;download url="..." cks="..."/&gt; (any number)
    ///   &lt;testlog url="..."/&gt; &lt;applog url="..."/&gt;
    ///   &lt;lang id="..."/&gt; &lt;font size="..." family="..."/&gt;
    ///   &lt;login user="..." passwd="..."/&gt; &lt;chassis id="..."/&gt; &lt;exe path="..."/&gt;
    /// &lt;/config&gt;
    /// </code>
    /// Checksums are 16-bit values written in hex (an optional "0x" is accepted), compared with
    /// PppMC.InChksum over the file's bytes.
    /// </summary>
    /// <param name="config">the config node of the SOAP request</param>
    public M2ProductionTest(XmlNode config)
    {
      if (config == null || config.NodeType != XmlNodeType.Element || config.Name != "config")
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], "config",
          "Not a config node: " + (config == null ? "(none)" : config.Name)));
      }
      cfg.valid = 0;
      cfg.xml_str = config.OuterXml;

      cfg.cfurl = AttributeValue(config, "cf/@url");
      string cks = AttributeValue(config, "cf/@cks");
      if (!String.IsNullOrEmpty(cfg.cfurl) && !String.IsNullOrEmpty(cks))
      {
        ushort cksConf = ParseChecksum(cks);
        bool found;
        ushort cksFile = FileChecksum(cfg.cfurl, out found);
        cfg.cf_cks_ok = found && cksFile == cksConf;
        if (cfg.cf_cks_ok != true)
        {
          log.WarnFormat("Config file '{0}': checksum {1:x4}, configured {2:x4}{3}", cfg.cfurl, cksFile, cksConf, found ? "" : " (file not found)");
        }
      }

      cfg.dlfiles = new List<DownloadFile>();
      foreach (XmlNode n in config.SelectNodes("download"))
      {
        string url = AttributeValue(n, "@url");
        if (String.IsNullOrEmpty(url))
        {
          continue;
        }
        DownloadFile df = new DownloadFile(url);
        cks = AttributeValue(n, "@cks");
        if (!String.IsNullOrEmpty(cks))
        {
          df.cks_conf = ParseChecksum(cks);
        }
        bool found;
        df.cks = FileChecksum(url, out found);
        cfg.dlfiles.Add(df);
      }
      cfg.dlfilecnt = cfg.dlfiles.Count;

      cfg.testlogurl = AttributeValue(config, "testlog/@url");
      cfg.applogurl = AttributeValue(config, "applog/@url");
      cfg.lang = AttributeValue(config, "lang/@id");
      cfg.fontsize = AttributeValue(config, "font/@size");
      cfg.fontfamily = AttributeValue(config, "font/@family");
      cfg.loginuser = AttributeValue(config, "login/@user");
      cfg.loginpasswd = AttributeValue(config, "login/@passwd");
      cfg.chassisid = AttributeValue(config, "chassis/@id");
      cfg.exepath = AttributeValue(config, "exe/@path");

      // A config file whose checksum does not match leaves the configuration invalid, but still
      // in use.
      cfg.valid = cfg.cf_cks_ok == false ? 0 : 1;
      log.InfoFormat("Production test configured: {0} download file(s), valid={1}", cfg.dlfilecnt, cfg.valid);
    }

    /// <summary>
    /// The config node as received.
    /// </summary>
    public string getConfigXML()
    {
      return cfg.xml_str ?? String.Empty;
    }

    /// <summary>
    /// Start the production test browser (obvinor-cfg.xml) with %url% in its arguments replaced by
    /// the url attribute. A UI still running from an earlier openui is closed first.
    /// </summary>
    /// <param name="node">&lt;openui url="..."/&gt;</param>
    /// <returns>true when the UI process runs</returns>
    public bool OpenTestUI(XmlNode node)
    {
      string url = RequiredAttribute(node, "url");
      ObvinorCfg oc = M2Main.Cfg;
      if (oc == null || String.IsNullOrEmpty(oc.ProductionTestBrowserPath))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No production test browser configured"));
      }
      if (UiRunning())
      {
        CloseTestUI(node);
      }

      ProcessStartInfo psi = new ProcessStartInfo(oc.ProductionTestBrowserPath, (oc.ProductionTestBrowserArgs ?? String.Empty).Replace("%url%", url));
      psi.UseShellExecute = false;
      ui.openPending = true;
      ui.open = 0;
      try
      {
        log.InfoFormat("Starting test UI: {0} {1}", psi.FileName, psi.Arguments);
        DateTime started = DateTime.Now;
        Process proc = Process.Start(psi);
        ui.proc = proc;
        string name = oc.ProductionTestBrowserProcessName;
        if (!String.IsNullOrEmpty(name))
        {
          // The started program may hand over to another process (a browser already running), so
          // the UI is the process with the configured name.
          Process found = null;
          Stopwatch sw = Stopwatch.StartNew();
          while (found == null)
          {
            found = FindProcess(name, proc, started);
            if (found != null || sw.ElapsedMilliseconds >= oc.ProductionTestBrowserProcessWait)
            {
              break;
            }
            Thread.Sleep(100);
          }
          if (found != null)
          {
            ui.proc = found;
          }
          else
          {
            log.WarnFormat("Process '{0}' not seen within {1} ms", name, oc.ProductionTestBrowserProcessWait);
          }
        }
        if (UiRunning() && !String.IsNullOrEmpty(oc.ProductionTestBrowserProcessKeyOnOpen))
        {
          SendKey(oc.ProductionTestBrowserProcessKeyOnOpen);
        }
      }
      finally
      {
        ui.openPending = false;
      }
      ui.open = UiRunning() ? 1 : 0;
      return ui.open == 1;
    }

    /// <summary>
    /// Close the test UI: key-on-close when configured, else its main window is closed. A process
    /// still there after the wait is killed.
    /// </summary>
    /// <returns>true when no UI process is left</returns>
    public bool CloseTestUI(XmlNode node)
    {
      if (!UiRunning())
      {
        ui.open = 0;
        ui.proc = null;
        return true;
      }
      ObvinorCfg oc = M2Main.Cfg;
      int wait = oc != null && oc.ProductionTestBrowserProcessWait > 0 ? oc.ProductionTestBrowserProcessWait : 10000;
      bool signalled;
      if (oc != null && !String.IsNullOrEmpty(oc.ProductionTestBrowserProcessKeyOnClose))
      {
        signalled = SendKey(oc.ProductionTestBrowserProcessKeyOnClose);
      }
      else
      {
        try
        {
          signalled = ui.proc.CloseMainWindow();
        }
        catch (Exception e)
        {
          log.WarnFormat("CloseMainWindow failed: {0}", e.Message);
          signalled = false;
        }
      }
      try
      {
        if (!signalled || !ui.proc.WaitForExit(wait))
        {
          log.WarnFormat("Test UI process {0} did not close, killing it", ui.proc.Id);
          ui.proc.Kill();
          ui.proc.WaitForExit(wait);
        }
      }
      catch (Exception e)
      {
        // the process may end between the checks
        log.WarnFormat("Closing test UI: {0}", e.Message);
      }
      if (UiRunning())
      {
        return false;
      }
      ui.open = 0;
      ui.proc = null;
      return true;
    }

    /// <summary>
    /// Read a text file.
    /// </summary>
    /// <param name="node">&lt;getfile file="..."/&gt;</param>
    /// <returns>&lt;Envelope&gt;&lt;Body&gt;&lt;file name="..."&gt;text&lt;/file&gt;&lt;/Body&gt;&lt;/Envelope&gt;</returns>
    public string GetTextFile(XmlNode node)
    {
      string file = RequiredAttribute(node, "file");
      string path = LocalPath(file);
      if (!File.Exists(path))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "File '" + file + "' not found"));
      }
      string text = File.ReadAllText(path);
      return "<Envelope><Body><file name=\"" + Escape(file) + "\">" + Escape(text) + "</file></Body></Envelope>";
    }

    public string GetLang()
    {
      return cfg.lang ?? String.Empty;
    }

    /// <param name="node">&lt;setlang lang="..."/&gt;</param>
    public void SetLang(XmlNode node)
    {
      cfg.lang = RequiredAttribute(node, "lang");
    }

    /// <returns>&lt;Envelope&gt;&lt;Body&gt;&lt;font size="..." family="..."/&gt;&lt;/Body&gt;&lt;/Envelope&gt;</returns>
    public string GetFont()
    {
      return "<Envelope><Body><font size=\"" + Escape(cfg.fontsize) + "\" family=\"" + Escape(cfg.fontfamily) + "\"/></Body></Envelope>";
    }

    /// <summary>
    /// Set the font; an attribute left out keeps its value.
    /// </summary>
    /// <param name="node">&lt;setfont size="..." family="..."/&gt;</param>
    public void SetFont(XmlNode node)
    {
      string size = AttributeValue(node, "@size");
      string family = AttributeValue(node, "@family");
      if (size == null && family == null)
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "Missing attribute \"size\" or \"family\""));
      }
      if (size != null)
      {
        cfg.fontsize = size;
      }
      if (family != null)
      {
        cfg.fontfamily = family;
      }
    }

    /// <summary>
    /// Append the node's text as one line to the test log file (testlog/@url).
    /// </summary>
    /// <param name="node">&lt;appendtestlog&gt;text&lt;/appendtestlog&gt;</param>
    public void AppendTestLog(XmlNode node)
    {
      if (String.IsNullOrEmpty(cfg.testlogurl))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "No test log configured"));
      }
      File.AppendAllText(LocalPath(cfg.testlogurl), node.InnerText + Environment.NewLine);
    }

    /// <summary>
    /// Write the node's inner XML to the file named.
    /// </summary>
    /// <param name="node">&lt;savetestresults file="..."&gt;...&lt;/savetestresults&gt;</param>
    public void SaveTestResults(XmlNode node)
    {
      string file = RequiredAttribute(node, "file");
      File.WriteAllText(LocalPath(file), node.InnerXml);
      log.InfoFormat("Test results saved to '{0}'", file);
    }

    /// <returns>&lt;Envelope&gt;&lt;Body&gt;&lt;teststatus testing="" done="" total=""/&gt;&lt;/Body&gt;&lt;/Envelope&gt;</returns>
    public string GetTestStatusAsSOAPString(XmlNode node)
    {
      return "<Envelope><Body><teststatus testing=\"" + stat.testing + "\" done=\"" + stat.done + "\" total=\"" + stat.total + "\"/></Body></Envelope>";
    }

    /// <summary>
    /// Set the test status; an attribute left out keeps its value.
    /// </summary>
    /// <param name="node">&lt;setteststatus testing="" done="" total=""/&gt;</param>
    public void SetTestStatus(XmlNode node)
    {
      TestStat s = stat;
      s.testing = IntAttribute(node, "testing", s.testing);
      s.done = IntAttribute(node, "done", s.done);
      s.total = IntAttribute(node, "total", s.total);
      stat = s;
    }

    /// <returns>&lt;filelist&gt; with one &lt;file url="" cks_conf="" cks="" ok=""/&gt; per download file</returns>
    public string GetFileListAsXML(XmlNode node)
    {
      StringBuilder sb = new StringBuilder("<filelist>");
      foreach (DownloadFile df in cfg.dlfiles)
      {
        bool ok = File.Exists(LocalPath(df.url)) && df.cks == df.cks_conf;
        sb.AppendFormat("<file url=\"{0}\" cks_conf=\"{1:x4}\" cks=\"{2:x4}\" ok=\"{3}\"/>", Escape(df.url), df.cks_conf, df.cks, ok ? 1 : 0);
      }
      sb.Append("</filelist>");
      return sb.ToString();
    }

    /// <summary>
    /// The language catalog file in the config-files folder.
    /// </summary>
    /// <param name="node">&lt;getlangcatalog file="..."/&gt;</param>
    public string GetLangCatalogPath(XmlNode node)
    {
      string file = RequiredAttribute(node, "file");
      string dir = M2Main.Cfg == null ? String.Empty : Path.GetDirectoryName(M2Main.Cfg.CfgFile) ?? String.Empty;
      string path = Path.Combine(dir, file);
      if (!File.Exists(path))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "Language catalog '" + file + "' not found"));
      }
      return path;
    }

    /// <summary>
    /// Testing ends: testing is set to 0.
    /// </summary>
    public void EndTesting(XmlNode node)
    {
      stat.testing = 0;
    }

    #region helpers
    private bool UiRunning()
    {
      try
      {
        return ui.proc != null && !ui.proc.HasExited;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// The started process when it has the name, else the newest process of that name started since
    /// the UI was opened.
    /// </summary>
    private static Process FindProcess(string name, Process started, DateTime since)
    {
      Process best = null;
      DateTime bestStart = DateTime.MinValue;
      foreach (Process p in Process.GetProcessesByName(name))
      {
        try
        {
          if (p.Id == started.Id && !started.HasExited)
          {
            return started;
          }
          DateTime st = p.StartTime;
          if (st >= since.AddSeconds(-1) && st > bestStart)
          {
            best = p;
            bestStart = st;
          }
        }
        catch (Exception)
        {
          // process gone or not accessible
        }
      }
      return best;
    }

    private static bool SendKey(string keys)
    {
      try
      {
        SendKeys.SendWait(keys);
        return true;
      }
      catch (Exception e)
      {
        log.WarnFormat("SendKeys '{0}' failed: {1}", keys, e.Message);
        return false;
      }
    }

    private static string AttributeValue(XmlNode node, string xpath)
    {
      XmlAttribute a = node.SelectSingleNode(xpath) as XmlAttribute;
      return a == null ? null : a.Value;
    }

    private static string RequiredAttribute(XmlNode node, string name)
    {
      string v = AttributeValue(node, "@" + name);
      if (v == null)
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "Missing attribute \"" + name + "\""));
      }
      return v;
    }

    private static int IntAttribute(XmlNode node, string name, int current)
    {
      string v = AttributeValue(node, "@" + name);
      if (v == null)
      {
        return current;
      }
      int i;
      if (!Int32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], node.Name.ToLower(), "Invalid number in attribute \"" + name + "\": " + v));
      }
      return i;
    }

    /// <summary>
    /// A 16-bit checksum written in hex, e.g. "1a2b" or "0x1A2B".
    /// </summary>
    private static ushort ParseChecksum(string s)
    {
      string h = s.Trim();
      if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
      {
        h = h.Substring(2);
      }
      ushort v;
      if (!UInt16.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v))
      {
        throw new SoapException(SoapException.SOAPerrorCode.CommandFail, String.Format(SoapException.MessageFormats[SoapException.SOAPerrorCode.CommandFail], "config", "Invalid checksum '" + s + "' (16-bit hex expected)"));
      }
      return v;
    }

    /// <summary>
    /// PppMC.InChksum over the file's bytes; 0 and found=false when the file cannot be read.
    /// </summary>
    private static ushort FileChecksum(string url, out bool found)
    {
      found = false;
      try
      {
        byte[] data = File.ReadAllBytes(LocalPath(url));
        found = true;
        return PppMC.InChksum(data, 0, data.Length);
      }
      catch (Exception e)
      {
        log.WarnFormat("Cannot read '{0}' for its checksum: {1}", url, e.Message);
        return 0;
      }
    }

    /// <summary>
    /// A file: URL as a local path; anything else is taken as a path already.
    /// </summary>
    private static string LocalPath(string url)
    {
      Uri u;
      if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out u))
      {
        return u.LocalPath;
      }
      return url;
    }

    private static string Escape(string s)
    {
      return s == null ? String.Empty : SecurityElement.Escape(s);
    }
    #endregion
  }
}
