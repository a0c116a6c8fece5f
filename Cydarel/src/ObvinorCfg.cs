using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace Cydarel
{
  /// <summary>
  /// Obvinor configuration data read from the obvinor-cfg.xml file
  /// </summary>
  public class ObvinorCfg
  {
    /// <summary>
    /// Path for production-test-browser
    /// </summary>
    public readonly string ProductionTestBrowserPath;
    /// <summary>
    /// Commandline arguments for production-test-browser
    /// </summary>
    public readonly string ProductionTestBrowserArgs;
    /// <summary>
    /// Name of production-test-browser process (i.e. without extension)
    /// </summary>
    public readonly string ProductionTestBrowserProcessName;
    /// <summary>
    /// Wait time for process to appear
    /// </summary>
    public readonly int ProductionTestBrowserProcessWait;
    /// <summary>
    /// Key on open
    /// </summary>
    public readonly string ProductionTestBrowserProcessKeyOnOpen;
    /// <summary>
    /// Key on close
    /// </summary>
    public readonly string ProductionTestBrowserProcessKeyOnClose;
    /// <summary>
    /// True if single window is preferred
    /// </summary>
    public readonly bool UseSingleWindow;
    /// <summary>
    /// True if closing UI should close Obvinor
    /// </summary>
    public readonly bool TerminateOnCloseui;
    /// <summary>
    /// File for downloading patch configuration
    /// </summary>
    public readonly string PatchCfgFile;
    /// <summary>
    /// File for caching download configuration
    /// </summary>
    public readonly string CacheCfgFile;
    /// <summary>
    /// Even other potential preferences, identified with name and value
    /// </summary>
    private List<Preference> preferences = new List<Preference>();

    /// <summary>
    /// Search in preferences for preference with specific name
    /// </summary>
    /// <param name="name">name to look for</param>
    /// <returns>preference with specific name or null if none exists</returns>
    private Preference findPreferenceByName(string name)
    {
      // Linear search returning the first match, so with duplicate names the earliest in the file
      // wins.
      foreach (var p in preferences)
      {
        if (p.Name == name)
        {
          return p;
        }
      }
      return null;
    }
    /// <summary>
    /// Get preference as bool. Return false if non-existing
    /// </summary>
    /// <param name="name">name of preference to search for</param>
    /// <returns>false if the preference did not exist</returns>
    public bool GetPreferenceBval(string name, out bool val)
    {
      var p = findPreferenceByName(name);
      if (p != null)
      {
        val = p.Bval;
        return true;
      }
      val = false;
      return false;
    }
    /// <summary>
    /// Get preference as string. Return empty string if non-existing
    /// </summary>
    /// <param name="name">name of preference to search for</param>
    /// <returns>empty string if the preference did not exist</returns>
    public bool GetPreferenceSval(string name, out string val)
    {
      var p = findPreferenceByName(name);
      if (p != null)
      {
        val = p.Sval;
        return true;
      }
      val = "";
      return false;
    }
    
    /// <summary>
    /// Constructor which reads the obvinor-cfg.xml configuration file
    /// </summary>
    /// <param name="filename">The filename, typically obvinor-cfg.xml</param>
    public ObvinorCfg(string filename)
    {
      ProductionTestBrowserPath   = null;
      ProductionTestBrowserArgs   = null;
      ProductionTestBrowserProcessName = null;
      ProductionTestBrowserProcessWait = 0;
      ProductionTestBrowserProcessKeyOnOpen = null;
      ProductionTestBrowserProcessKeyOnClose = null;
      PatchCfgFile = "patch-cfg.xml";
      CacheCfgFile = "cache-cfg.xml";
      CfgFile = filename;
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(filename);
        // Any missing required element (root, browser, path, args) causes a cast or null
        // dereference that lands in the catch below.
        XmlElement elem = (XmlElement)doc.SelectSingleNode(docElemName);
        Version = elem.GetAttribute("version");
        XmlElement progElem = (XmlElement)elem.SelectSingleNode(productionTestBrowserElemName);
        // Surrounding double quotes are stripped so a quoted path with spaces can be used
        // directly.
        ProductionTestBrowserPath = progElem.SelectSingleNode(pathElemName).InnerText.Trim(new char[]{'"'});
        ProductionTestBrowserArgs = progElem.SelectSingleNode(argsElemName).InnerText;
        string t;
        ProductionTestBrowserProcessName = xmlElementTryGetString(progElem, processElemName + "/" + processNameElemName);
        // Default wait is 10000 and applies even when no process name is given.
        ProductionTestBrowserProcessWait = 10000;
        if (!String.IsNullOrEmpty(ProductionTestBrowserProcessName))
        {
          t = xmlElementTryGetString(progElem, processElemName + "/" + processWaitElemName);
          // TryParse writes 0 on failure, so the default has to be put back afterwards.
          if (String.IsNullOrEmpty(t) || !Int32.TryParse(t, out ProductionTestBrowserProcessWait))
          {
            ProductionTestBrowserProcessWait = 10000;
          }
          ProductionTestBrowserProcessKeyOnOpen = xmlElementTryGetString(progElem, processElemName + "/" + processKeyOnOpenElemName);
          ProductionTestBrowserProcessKeyOnClose = xmlElementTryGetString(progElem, processElemName + "/" + processKeyOnCloseElemName);
        }
        var prefNode = elem.SelectSingleNode(preferencesElemName + "/" + useSingleWindowElemName);
        bool val;
        // use-single-window defaults to true when absent, but an unparsable value counts as false;
        // terminate-on-closeui defaults to false.
        UseSingleWindow = prefNode == null ? true : (Boolean.TryParse(prefNode.InnerText, out val) && val);
        prefNode = elem.SelectSingleNode(preferencesElemName + "/" + terminateOnCloseuiElemName);
        TerminateOnCloseui = prefNode == null ? false : (Boolean.TryParse(prefNode.InnerText, out val) && val);
        prefNode = elem.SelectSingleNode(preferencesElemName + "/" + patchCfgFileElemName);
        PatchCfgFile = prefNode == null ? PatchCfgFile : prefNode.InnerText;
        prefNode = elem.SelectSingleNode(preferencesElemName + "/" + cacheCfgFileElemName);
        CacheCfgFile = prefNode == null ? CacheCfgFile : prefNode.InnerText;
        // Every child of preferences, the named ones above included, is also kept as a generic
        // Preference for lookup by name.
        foreach (XmlNode p in elem.SelectNodes(preferencesElemName + "/*"))
        {
          preferences.Add(new Preference(p));
        }
      }
      catch (Exception ex)
      {
        // Values already read before the failure are kept; only those still null get the built-in
        // defaults.
        ProductionTestBrowserPath = ProductionTestBrowserPath == null ?
          @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"  // hard coded default browser
          : ProductionTestBrowserPath;
        ProductionTestBrowserArgs = ProductionTestBrowserArgs == null ?
          @"--kiosk --user-data-dir=c:\Temp\obvinor %url%"  // hard coded default arguments
          : ProductionTestBrowserArgs;
        ProductionTestBrowserProcessName = null;
        UseSingleWindow = true;
        // A missing or broken file is written with the defaults so the next start finds a complete
        // file; an exception from the save leaves the constructor. A file that could not be read
        // or lacks an element is left as it is, with the user's settings in it.
        if (!File.Exists(filename) || ex is XmlException)
        {
          SaveXml(filename);
        }
      }
    }
    
    /// <summary>
    /// A preference is a generic name and value 
    /// It is possible to add more specific named preferences
    /// </summary>
    public class Preference
    {
      private string name = "";
      private string sval = "";
      private bool bval;

      /// <summary>
      /// Name of preference
      /// </summary>
      public string Name
      {
        get
        {
          return name;
        }
      }
      /// <summary>
      /// Value of preference as bool. This is false if string is not true equal to "true" ignoring case
      /// If this preference is useSingleWindow, then the value is true if missing or "true"
      /// </summary>
      public bool Bval
      {
        get
        {
          return bval;
        }
      }
      /// <summary>
      /// Value of preference as string
      /// </summary>
      public string Sval
      {
        get
        {
          return sval;
        }
      }
      /// <summary>
      /// Constructor which accepts a xml node
      /// </summary>
      /// <param name="node">content of node is read into this class</param>
      public Preference(XmlNode node)
      {
        if (node != null && node.NodeType == XmlNodeType.Element)
        {
          name = node.Name;
          sval = node.InnerText;
          bool val;
          bval = Boolean.TryParse(sval, out val) && val;
          // For use-single-window, an empty value gives true, as a missing element does.
          if (sval.Length == 0 && name == useSingleWindowElemName)
          {
            bval = true;
          }
        }
      }
    }
    
    /// <summary>
    /// Get the inner text of the element at the given xpath
    /// </summary>
    /// <param name="doc">xml element to search from</param>
    /// <param name="xpath">where in the xml document to look</param>
    /// <returns>element text or null if the element does not exist</returns>
    private string xmlElementTryGetString(XmlElement doc, string xpath)
    {
      // The cast throws if the xpath selects an attribute or text node instead of an element.
      var e = (XmlElement)doc.SelectSingleNode(xpath);
      if (e == null)
      {
        return null;
      }
      return e.InnerText;
    }
    /// <summary>
    /// Save to an xml file
    /// </summary>
    /// <param name="filename">file to write</param>
    public void SaveXml(string filename)
    {
      XmlDocument doc = new XmlDocument();
      XmlElement root = doc.CreateElement(docElemName);
      doc.AppendChild(root);
      XmlElement productionTestBrowserElem = doc.CreateElement(productionTestBrowserElemName);
      root.AppendChild(productionTestBrowserElem);
      XmlElement pathElem = doc.CreateElement(pathElemName);
      productionTestBrowserElem.AppendChild(pathElem);
      pathElem.InnerText = ProductionTestBrowserPath;
      XmlElement argsElem = doc.CreateElement(argsElemName);
      productionTestBrowserElem.AppendChild(argsElem);
      argsElem.InnerText = ProductionTestBrowserArgs;
      // The process block is written only when a process name is set, matching how the constructor
      // reads it.
      if (!String.IsNullOrEmpty(ProductionTestBrowserProcessName))
      {
        XmlElement processElem = doc.CreateElement(processElemName);
        productionTestBrowserElem.AppendChild(processElem);
        XmlElement processNameElem = doc.CreateElement(processNameElemName);
        processNameElem.InnerText = ProductionTestBrowserProcessName;
        processElem.AppendChild(processNameElem);
        XmlElement processWaitElem = doc.CreateElement(processWaitElemName);
        processWaitElem.InnerText = ProductionTestBrowserProcessWait.ToString();
        processElem.AppendChild(processWaitElem);
        if (!String.IsNullOrEmpty(ProductionTestBrowserProcessKeyOnOpen))
        {
          XmlElement processKeyOnOpenElem = doc.CreateElement(processKeyOnOpenElemName);
          processKeyOnOpenElem.InnerText = ProductionTestBrowserProcessKeyOnOpen;
          processElem.AppendChild(processKeyOnOpenElem);
        }
        if (!String.IsNullOrEmpty(ProductionTestBrowserProcessKeyOnClose))
        {
          XmlElement processKeyOnCloseElem = doc.CreateElement(processKeyOnCloseElemName);
          processKeyOnCloseElem.InnerText = ProductionTestBrowserProcessKeyOnClose;
          processElem.AppendChild(processKeyOnCloseElem);
        }
      }
      XmlElement preferencesElem = doc.CreateElement(preferencesElemName);
      root.AppendChild(preferencesElem);
      XmlElement useSingleWindowElem = doc.CreateElement(useSingleWindowElemName);
      preferencesElem.AppendChild(useSingleWindowElem);
      useSingleWindowElem.InnerText = UseSingleWindow.ToString();
      XmlElement terminateElem = doc.CreateElement(terminateOnCloseuiElemName);
      preferencesElem.AppendChild(terminateElem);
      terminateElem.InnerText = TerminateOnCloseui.ToString();
      // The other preferences read from the file, the patch and cache file names among them, are
      // written back as they were read.
      foreach (var p in preferences)
      {
        if (p.Name != useSingleWindowElemName && p.Name != terminateOnCloseuiElemName)
        {
          XmlElement prefElem = doc.CreateElement(p.Name);
          prefElem.InnerText = p.Sval;
          preferencesElem.AppendChild(prefElem);
        }
      }
      doc.Save(filename);
    }
    
    public readonly string CfgFile;
    public readonly string Version;

    #region xml names
    private const string docElemName = "obvinor-cfg";
    private const string productionTestBrowserElemName = "production-test-browser";
    private const string pathElemName = "path";
    private const string argsElemName = "args";
    private const string processElemName = "process";
    private const string processNameElemName = "name";
    private const string processWaitElemName = "wait";
    private const string processKeyOnOpenElemName = "key-on-open";
    private const string processKeyOnCloseElemName = "key-on-close";
    private const string preferencesElemName = "preferences";
    private const string useSingleWindowElemName = "use-single-window";
    private const string terminateOnCloseuiElemName = "terminate-on-closeui";
    private const string patchCfgFileElemName = "patch-cfg-file";
    private const string cacheCfgFileElemName = "cache-cfg-file";
    #endregion
    
  }
}
