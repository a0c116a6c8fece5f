/*
 * Plain mutable struct grouping production-test settings: URLs, download files, UI language and
 * font, login values, paths and raw XML. dlfilecnt is stored apart from dlfiles, and nothing here
 * keeps the two in step.
 */
using System.Collections.Generic;

namespace Cydarel
{
    public struct ProductionTestConfig
    {
        public int valid;
        public string cfurl;
        public bool? cf_cks_ok;
        public int dlfilecnt;
        public List<DownloadFile> dlfiles;
        public string testlogurl;
        public string applogurl;
        public string lang;
        public string fontsize;
        public string fontfamily;
        public string loginuser;
        public string loginpasswd;
        public string chassisid;
        public string exepath;
        public string xml_str;
    }
}
