/*
 * Writes one XML result file per call into a configured drop folder. The constructor reads the
 * test file, drop folder, user id and authorization from attributes under a "config" element. It
 * marks the object valid only when both the drop folder and the user id are non-empty, and both
 * WriteBafResult overloads do nothing otherwise. WriteResultLog parses the message with
 * M2MaidDownloadResponse and fills a fixed template with sender, chassis, time, user, client and
 * node data. It then appends a DownloadResult element listing every parsed item and saves the file
 * under a fresh GUID name.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace Cydarel
{
  /// <summary>
  /// Class for writing the result to a BAF drop folder.
  /// </summary>
  public class M2baf
  {
    private bool valid;
    private string baftestfile;
    private string dropfolder;
    private string userid;
    private string maidAuthorization;

    public bool IsValid { get { return valid; } }
    public string GetDropFolder { get { return dropfolder; } }
    public string MaidAuthorization { get { return maidAuthorization; } }
    /// <summary>
    /// Create M2baf from configuration node, often parsed by manufacture config
    /// </summary>
    /// <param name="confignode">node to parse</param>
    public M2baf(XmlNode confignode)
    {
      valid = false;
      // The element name is compared case-insensitively, so "Config" is accepted. Any other node
      // leaves every field null and valid false.
      if (confignode == null || confignode.NodeType != XmlNodeType.Element ||
      confignode.Name == null || confignode.Name.ToLower() != "config")
      {
        return;
      }
      // Each setting is an attribute of a child element, and a missing one leaves its field null.
      var urlNode = confignode.SelectSingleNode("baftestfile/@url") as XmlAttribute;
      if (urlNode != null)
      {
        baftestfile = urlNode.Value;
      }
      urlNode = confignode.SelectSingleNode("dropfolder/@url") as XmlAttribute;
      if (urlNode != null)
      {
        dropfolder = urlNode.Value;
      }
      urlNode = confignode.SelectSingleNode("user/@id") as XmlAttribute;
      if (urlNode != null)
      {
        userid = urlNode.Value;
      }
      urlNode = confignode.SelectSingleNode("masterid/@authorization") as XmlAttribute;
      if (urlNode != null)
      {
        maidAuthorization = urlNode.Value;
      }

      if (!String.IsNullOrEmpty(dropfolder) && !String.IsNullOrEmpty(userid))
      {
        valid = true;
      }
    }
    /// <summary>
    /// get the test file
    /// </summary>
    /// <returns>null if the file is invalid or does not exist</returns>
    public string GetTestFile
    {
      get
      {
        if (!String.IsNullOrEmpty(baftestfile))
        {
          var testfile = new FileInfo(baftestfile);
          if (testfile.Exists)
          {
            return File.ReadAllText(baftestfile);
          }
        }
        return null;
      }
    }

    /// <summary>
    /// check if it is possible to write a result file to the drop folder.
    /// </summary>
    public bool CheckDropFolder()
    {
      FileInfo info = new FileInfo(dropfolder);
      // True only when the drop folder path is not an existing file and names an existing
      // directory.
      return !info.Exists && Directory.Exists(dropfolder);
    }

    private string targetFileName(string filename)
    {
      return Path.Combine(dropfolder, filename);
    }

    private static bool CheckFile(string filename)
    {
      FileInfo info = new FileInfo(filename);
      // True only for an existing file, so WriteResultLog treats a name as taken only when a file
      // of that name is already there.
      return info.Exists && !info.Attributes.HasFlag(FileAttributes.Directory);
    }

    private static void setNodeText(XmlNode nod, string xpath, XmlNamespaceManager nsmgr, string text)
    {
      // The xpath is relative to nod. A missing or non-element target is skipped, leaving the
      // template's text in place.
      var n = nod.SelectSingleNode(xpath, nsmgr);
      if (n != null && n.NodeType == XmlNodeType.Element)
      {
        ((XmlElement)n).InnerText = text;
      }
    }

    /// <summary>
    /// Local time in the round-trip "O" format with offset. It is read anew on each use, so the
    /// timestamps within one file can differ slightly.
    /// </summary>
    private static string LogDateTime { get { return DateTime.Now.ToString("O"); } }
    private static string ClientId()
    {
      // Registry.GetValue returns null when the value or the key is absent.
      return (string)Registry.GetValue(
        "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\lanmanserver\\parameters",
        "srvcomment",
        null);
    }

    private string WriteResultLog(string msg)
    {
      string filename;
      // At most 31 GUID names are drawn; after that, the last one is used whether or not a file
      // with that name exists.
      int retries = 30;
      do
      {
        filename = targetFileName(Guid.NewGuid().ToString() + ".xml");
      } while (retries-- > 0 && CheckFile(filename));
      try
      {
        M2MaidDownloadResponse resp = new M2MaidDownloadResponse();
        // Parse's result is not checked, so an empty message leaves empty chassis fields, code -1
        // and no items.
        resp.Parse(msg);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(resultXML);
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
        // The template's elements sit in a default namespace, and XPath 1.0 matches such elements
        // only through a prefix; this is why the vlpi and vmid mappings are added.
        nsmgr.AddNamespace("vlpi", LogSchemaName);
        nsmgr.AddNamespace("vmid", MasterIdSchemaName);
        XmlNode prod = doc.SelectSingleNode("/vlpi:LoggedProductInfo/vlpi:LoggedParameterInfo", nsmgr);
        setNodeText(prod, "vlpi:GmfHeader/vlpi:SenderID", nsmgr, M2Main.ProgName);
        setNodeText(prod, "vlpi:GmfHeader/vlpi:SenderVersion", nsmgr, M2Main.Version);
        setNodeText(prod, "vlpi:GmfHeader/vlpi:SendTime", nsmgr, LogDateTime);
        setNodeText(prod, "vlpi:ProductID/vlpi:ChassisID/vlpi:ChassisSeries", nsmgr, resp.ChassisSeries);
        setNodeText(prod, "vlpi:ProductID/vlpi:ChassisID/vlpi:ChassisNo", nsmgr, resp.ChassisNo);
        setNodeText(prod, "vlpi:LoggedProductTime", nsmgr, LogDateTime);
        setNodeText(prod, "vlpi:LoggedClientTime", nsmgr, LogDateTime);
        setNodeText(prod, "vlpi:LoggedUser/vlpi:LoggedUserID", nsmgr, userid);
        setNodeText(prod, "vlpi:LoggedClientID", nsmgr, ClientId());
        setNodeText(prod, "vlpi:LoggedNode/vlpi:NodeTEA2/vlpi:LoggedNodeTime", nsmgr, LogDateTime);
        setNodeText(prod, "vlpi:LoggedNode/vlpi:NodeTEA2/vlpi:NodeHWNo", nsmgr, resp.NodeHWNo);
        XmlNode nodeSw = prod.SelectSingleNode("vlpi:LoggedNode/vlpi:NodeTEA2/vlpi:NodeSW", nsmgr);
        
        if (nodeSw != null && nodeSw.NodeType == XmlNodeType.Element)
        {
          setNodeText(nodeSw, "vlpi:NodeSWNo", nsmgr, resp.VehicleId);
          XmlElement infoElement = doc.CreateElement("DownloadResult", MasterIdSchemaName);
          // An empty InfoList gives status "1", and a single item with status false makes the
          // whole result "0".
          bool allstatus = true;
          foreach (var info in resp.InfoList)
          {
            allstatus &= info.Status;
            infoElement.AppendChild(info.InfoElement(doc, "Info", MasterIdSchemaName));
          }
          infoElement.SetAttribute("status", allstatus?"1":"0");
          infoElement.SetAttribute("code", resp.DownloadCode.ToString());
          infoElement.SetAttribute("message", resp.DownloadMessage);
          ((XmlElement)nodeSw).AppendChild(infoElement);
        }
        doc.Save(filename);
      }
      catch (Exception e)
      {
        // Every failure, whether in parsing, loading or saving, is rethrown as a plain Exception
        // with this message. Only the inner message text is kept, not its type or stack.
        throw new Exception("Access denied on BAF result file " + filename + ": " + e.Message);
      }
      return filename;
    }
    /// <summary>
    /// Write BAF result file if valid
    /// </summary>
    /// <param name="response">response sent to node</param>
    public void WriteBafResult(string response)
    {
      // With an invalid configuration, no file is written and no error is raised. The drop folder
      // itself is not checked here.
      if (!valid)
      {
        return;
      }
      WriteResultLog(response);
    }

    /// <summary>
    /// Write BAF result file if valid with specific contents indicating the problem
    /// </summary>
    /// <param name="ex">exception with explanations</param>
    public void WriteBafResult(Exception ex)
    {
      if (!valid)
      {
        return;
      }
      // The exception message is parsed like a node response, so it yields an empty result unless
      // it contains " id=" items.
      WriteResultLog(ex.Message);
    }
    #region xml templates and other constants
    const string LogSchemaName = "http://esw.vendor.example/loggedproductinfo/1_4";
    const string MasterIdSchemaName = "http://vmt.bus.vendor.example/schema/mid210/1_0";
    /// <summary>
    /// WriteResultLog overwrites the element text in this template. Elements it does not set, such
    /// as MsgVersion and BABUID, keep the values written here.
    /// </summary>
    const string resultXML =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<LoggedProductInfo schemaVersion=""1.4"" xmlns=""http://esw.vendor.example/loggedproductinfo/1_4"">
  <LoggedParameterInfo>
    <GmfHeader>
      <MsgVersion>1.0</MsgVersion>
      <SenderID>Cydarel</SenderID>
      <SenderVersion>2.1.4772</SenderVersion>
      <SendTime>2013-02-04T09:56:49.546875+01:00</SendTime>
    </GmfHeader>
    <ProductID>
      <ChassisID>
        <ChassisSeries>B12B</ChassisSeries>
        <ChassisNo>123456</ChassisNo>
      </ChassisID>
    </ProductID>
    <BABUID>VBC</BABUID>
    <LoggedProductTime>2013-02-04T08:56:33.5Z</LoggedProductTime>
    <LoggedClientTime>2013-02-04T08:56:33.5Z</LoggedClientTime>
    <LoggedUser>
      <LoggedUserID>USR0001</LoggedUserID>
      <LoggedUserType>VBCUser</LoggedUserType>
    </LoggedUser>
    <LoggedClientID>124024</LoggedClientID>
    <LoggedNode>
      <NodeTEA2>
        <MID>210</MID>
        <MIDTypeDescription>MasterId</MIDTypeDescription>
        <LoggedNodeTime>2013-02-11T09:30:47Z</LoggedNodeTime>
        <NodeHWNo>70329277</NodeHWNo>
        <NodeSW>
          <NodeSWType>210</NodeSWType>
          <NodeSWNo>b12b_123456_p01</NodeSWNo>
        </NodeSW>
      </NodeTEA2>
    </LoggedNode>
  </LoggedParameterInfo>
</LoggedProductInfo>";
    #endregion
  }
}
