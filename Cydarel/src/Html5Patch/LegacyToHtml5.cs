using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Cydarel.Html5Patch
{
	/// <summary>
	/// The fixes of LegacyToHtml5ie11, with the single-window flag as it is at the time of the
	/// call, followed by the patch rules of the patch-cfg file applied with the request path.
	/// </summary>
	public class LegacyToHtml5
	{
		private const string RootName = "patch-cfg";

		/// <summary>
		/// Top-level rules (rules-group and replace elements under the root), in document order.
		/// </summary>
		private readonly PatchRulesGroup[] Rules;

		public LegacyToHtml5(string patchCfgFile)
		{
			Rules = ParseOrCreateFile(patchCfgFile);
		}

		private static PatchRulesGroup[] ParseOrCreateFile(string file)
		{
			if (File.Exists(file))
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				// Kept so a pattern or replacement made only of blanks is not read as empty.
				doc.PreserveWhitespace = true;
				doc.Load(file);
				// As for cache-cfg, a file without the root element is overwritten with the default.
				var cfgElem = doc.SelectSingleNode(RootName) as XmlElement;
				if (cfgElem != null)
					return Parse(cfgElem);
			}

			// The default is the plainest configuration: no rules.
			var ret = new PatchRulesGroup[0];
			File.WriteAllText(file, CfgAsXml(ret));
			return ret;
		}

		private static PatchRulesGroup[] Parse(XmlElement ctx)
		{
			var rules = new List<PatchRulesGroup>();
			// Elements that are neither rules-group nor replace parse as null and are skipped.
			foreach (XmlElement elem in ctx.SelectNodes("*"))
			{
				PatchRulesGroup rule = PatchRulesGroup.Parse(elem);
				if (rule != null)
					rules.Add(rule);
			}
			return rules.ToArray();
		}

		public string CfgAsXml()
		{
			return CfgAsXml(Rules);
		}

		private static string CfgAsXml(PatchRulesGroup[] rules)
		{
			var doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement(RootName));
			foreach (PatchRulesGroup rule in rules)
				rule.ToXmlCfg(doc.DocumentElement);
			// An indenting writer, unlike a reparse, keeps text made only of blanks.
			var sw = new StringWriter();
			using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
				doc.DocumentElement.WriteTo(w);
			return sw.ToString();
		}

		/// <summary>
		/// Applies the top-level rules in order to the text of the buffer; the first one returning
		/// true (final) stops the rest. An unchanged text gives back the same buffer.
		/// </summary>
		private byte[] ApplyRules(string path, byte[] buffer)
		{
			if (Rules.Length == 0)
				return buffer;
			string src = Encoding.UTF8.GetString(buffer);
			var sb = new StringBuilder(src);
			foreach (PatchRulesGroup rule in Rules)
			{
				if (rule.Apply(path, src, sb))
					break;
			}
			string result = sb.ToString();
			return result == src ? buffer : Encoding.UTF8.GetBytes(result);
		}

		private static LegacyToHtml5ie11 Ie11()
		{
			return new LegacyToHtml5ie11(Ppp.UseSingleWindow);
		}

		/// <summary>
		/// SVG gets no request path from its caller, so only the ie11 fix applies.
		/// </summary>
		public byte[] FixSvg(byte[] buffer, int len, bool useHTML5)
		{
			return Ie11().FixSvg(buffer, len, useHTML5);
		}

		public byte[] FixHtml(string path, byte[] buffer, int len, int port, string authority, bool useHTML5, double IEVersion)
		{
			return ApplyRules(path, Ie11().FixHtml(buffer, len, port, authority, useHTML5, IEVersion));
		}

		public byte[] FixJS(string path, byte[] buffer, int len, bool useHTML5)
		{
			return ApplyRules(path, Ie11().FixJS(buffer, len, useHTML5));
		}

		public byte[] FixCSS(string path, byte[] buffer, int len, bool useHTML5)
		{
			return ApplyRules(path, Ie11().FixCSS(buffer, len, useHTML5));
		}
	}
}
