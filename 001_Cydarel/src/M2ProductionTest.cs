using System.Xml;
namespace Cydarel
{
	// SKELETON - to be filled
	public class M2ProductionTest
	{
		public M2ProductionTest(XmlNode config) { throw new System.NotImplementedException(); }
		public string getConfigXML() { throw new System.NotImplementedException(); }
		public bool OpenTestUI(XmlNode node) { throw new System.NotImplementedException(); }
		public bool CloseTestUI(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetTextFile(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetLang() { throw new System.NotImplementedException(); }
		public void SetLang(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetFont() { throw new System.NotImplementedException(); }
		public void SetFont(XmlNode node) { throw new System.NotImplementedException(); }
		public void AppendTestLog(XmlNode node) { throw new System.NotImplementedException(); }
		public void SaveTestResults(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetTestStatusAsSOAPString(XmlNode node) { throw new System.NotImplementedException(); }
		public void SetTestStatus(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetFileListAsXML(XmlNode node) { throw new System.NotImplementedException(); }
		public string GetLangCatalogPath(XmlNode node) { throw new System.NotImplementedException(); }
		public void EndTesting(XmlNode node) { throw new System.NotImplementedException(); }
	}
}
