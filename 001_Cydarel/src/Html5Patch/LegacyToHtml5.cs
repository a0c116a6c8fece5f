namespace Cydarel.Html5Patch
{
	// SKELETON - to be filled
	public class LegacyToHtml5
	{
		public LegacyToHtml5(string patchCfgFile) { }
		public string CfgAsXml() { throw new System.NotImplementedException(); }
		public byte[] FixSvg(byte[] buffer, int len, bool useHTML5) { throw new System.NotImplementedException(); }
		public byte[] FixHtml(string path, byte[] buffer, int len, int port, string authority, bool useHTML5, double IEVersion) { throw new System.NotImplementedException(); }
		public byte[] FixJS(string path, byte[] buffer, int len, bool useHTML5) { throw new System.NotImplementedException(); }
		public byte[] FixCSS(string path, byte[] buffer, int len, bool useHTML5) { throw new System.NotImplementedException(); }
	}
}
