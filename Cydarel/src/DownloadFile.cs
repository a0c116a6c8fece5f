/*
 * Holds a download URL, set by the constructor, and two public 16-bit checksum fields that the
 * constructor leaves at zero.
 */
namespace Cydarel
{
    using System;
    using System.Windows.Forms;
    using System.Xml.XPath;

    using log4net;
    using PppNet;
    using System.Windows.Forms.Design;
using HttpServer.M2Stream;

    public class DownloadFile
    {
        public string url;
        public UInt16 cks_conf;
        public UInt16 cks;
        public DownloadFile(string fileurl)
        {
            this.url = fileurl;
        }

    }
}
