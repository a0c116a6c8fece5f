/*
 * Turns a node's HTML-like response text into an M2MaidDownloadResponse. Parse splits the text at
 * each " id=" and passes every piece after the first to ParseIdLine, which cuts out an id, a value
 * and a status flag. Parse stores a few ids in named properties and keeps the rest in InfoList as
 * M2MaidInfo items. Each item can render itself as an XML element. Every Parse call first clears
 * what the previous call stored.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cydarel
{
  public class M2MaidInfo
  {
    public string Id { get; private set; }
    public string Val { get; private set; }
    public bool Status { get; private set; }

    public M2MaidInfo(string id, string val, bool status)
    {
      Id = id;
      Val = val;
      Status = status;
    }

    public XmlElement InfoElement(XmlDocument doc, string elementName, string elementNamespace)
    {
      var elem = doc.CreateElement(elementName, elementNamespace);
      elem.SetAttribute("tag", Id);
      elem.SetAttribute("value", Val);
      // Status is written as "1" or "0", not as the words true or false.
      elem.SetAttribute("status", Status?"1":"0");
      return elem;
    }
    
  }

  public class M2MaidDownloadResponse
  {
    #region Fields
    public string VehicleId { get; private set; }
    public string ChassisSeries { get; private set; }
    public string ChassisNo { get; private set; }
    public string NodeHWNo { get; private set; }
    public int DownloadCode { get; private set; }
    public string DownloadMessage { get; private set; }
    private List<M2MaidInfo> infoList;
    /// <summary>
    /// A response counts as valid only once a tg_vehicle_id_value item with non-blank text has been
    /// parsed.
    /// </summary>
    public bool Valid
    {
      get
      {
        return !String.IsNullOrWhiteSpace(VehicleId);
      }
    }
    public List<M2MaidInfo> InfoList 
    { 
      get
      {
        return infoList;
      }
    }
    #endregion

    #region Construction
    public M2MaidDownloadResponse()
    { 
      infoList = new List<M2MaidInfo>();
      ResetValues();
    }
    #endregion

    #region Methods

    #region Parsing
    private void ResetValues()
    {
      infoList.Clear();
      VehicleId = String.Empty;
      ChassisSeries = String.Empty;
      ChassisNo = String.Empty;
      NodeHWNo = String.Empty;
      // -1 marks that no status_code item has supplied a numeric code yet.
      DownloadCode = -1;
      DownloadMessage = String.Empty;
    }
    /// <summary>
    /// Parses a node response string
    /// </summary>
    /// <param name="str">contents of node response</param>
    /// <returns>whether parsing was successful</returns>
    public bool Parse(string str)
    {
      ResetValues();
      if (String.IsNullOrWhiteSpace(str))
      {
        return false;
      }
      string[] lines = str.Split(new string[]{" id="}, StringSplitOptions.None);
      // The loop starts at 1 because the text before the first " id=" holds no item.
      for (int i=1; i<lines.Length; i++)
      { 
        var info = ParseIdLine(lines[i]);
        switch (info.Id)
        {
          case "status_code":
            if (info.Val.StartsWith("Code "))
            {
              var colon = info.Val.IndexOf(':');
              if (colon > 0)
              {
                int n;
                // For "Code 12: Busy", the text between index 5 and the colon, "12", becomes
                // DownloadCode and "Busy" becomes the message. A non-numeric code such as "Code x:
                // y" gives 0.
                if (!Int32.TryParse(info.Val.Substring(5, colon - 5), out n))
                {
                  n = 0;
                }
                DownloadCode = n;
                DownloadMessage = info.Val.Substring(colon + 1).Trim();
              }
            }
            // Without a parsable "Code n:" prefix, the whole value becomes the message, unless an
            // earlier status_code item already set a code.
            if (DownloadCode == -1)
            {
              DownloadMessage = info.Val;
            }
            break;
          case "tg_hardware_pn_value":
            NodeHWNo = info.Val;
            infoList.Add(info);
            break;
          case "tg_vehicle_id_value":
            var j = info.Val.IndexOf('_');
            if (j > 0)
            {
              ChassisSeries = info.Val.Substring(0, j);
              // Skips the run of underscores after the series, so "AB__123" gives series "AB" and
              // number "123". A value with no underscore, or with one only at index 0, keeps the
              // whole text as ChassisNo.
              for (++j; j < info.Val.Length && info.Val[j] == '_'; ++j) ;
              ChassisNo = info.Val.Substring(j);
            }
            else
            {
              ChassisSeries = String.Empty;
              ChassisNo = info.Val;
            }
            VehicleId = info.Val;
            infoList.Add(info);
            break;
          default:
            // Description items are dropped, and status_code items never reach InfoList.
            if (!info.Id.EndsWith("_descr"))
            {
              infoList.Add(info);
            }
            break;
        }
      }
      return true;
    }

    /// <summary>
    /// Parses items looking like
    /// <FONT color="#2222DD">tg_vehicle_id_value</FONT>:<FONT COLOR="#0000DD"><B>0000_H4B_P02</B></FONT>
    /// <FONT color="#2222DD">tg_hardware_pn_value</FONT>: <FONT COLOR="#0000DD"><B>!HW_PART_01</B>.!Not detected!<B></B></FONT>
    /// <FONT color="#2222DD">status_code</FONT>:<FONT COLOR="#FF0000"><B>OK</B></FONT>
    /// <FONT color="#2222DD">status_t450_checksum_result</FONT>:<FONT COLOR="#FF0000"><B>nok</B></FONT>
    /// into id: 'tg_vehicle_id_value' value: '0000_H4B_P02'
    /// </summary>
    /// <param name="idline">one line of the above input</param>
    /// <returns>parsed M2MaidInfo</returns>
    private static M2MaidInfo ParseIdLine(string idline)
    {
      // The piece starts with the quote after "id=", so the id runs from index 1 to the next
      // quote. With no second quote, Substring throws and the exception leaves Parse.
      var id = idline.Substring(1, idline.IndexOf('"', 1) - 1);
      // Skips to the first '>', then one more FONT tag and a "<B>", so the value is the text
      // before the next '<'.
      var val = idline.Substring(idline.IndexOf('>') + 1);
      if (val.StartsWith("<FONT"))
      {
        val = val.Substring(val.IndexOf('>') + 1);
      }
      if (val.StartsWith("<B>"))
      {
        val = val.Substring(3);
      }
      // If no '<' follows the value, IndexOf gives -1 and Substring throws.
      val = val.Substring(0, val.IndexOf('<'));
      // A leading '!' marks a failed item, so "!abc!" becomes "abc" with status false.
      bool status = !val.StartsWith("!");
      if (!status)
      {
        val = val.Substring(1);
        if (val.EndsWith("!"))
        {
          val = val.Substring(0, val.Length - 1);
        }
      }
      return new M2MaidInfo(id.Trim(), val.Trim(), status);
    }
    #endregion

    #endregion
  }
}
