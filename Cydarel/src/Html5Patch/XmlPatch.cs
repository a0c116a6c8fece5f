/*
 * Reads, applies and writes back a tree of text-patching rules kept as XML. PatchRulesGroup gates
 * on the request path and the original text, then runs its nested rules depth-first. PatchReplace
 * rewrites the shared StringBuilder and can stop all further patching by returning true. Every
 * rule gets the same untouched src for its condition while edits pile up in one StringBuilder, so
 * a later replace sees earlier edits in its pattern search but not in its condition. Parse and
 * ToXmlCfg mirror each other, so a parsed tree can be written back as configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Cydarel.Html5Patch
{
	/// <summary>
	/// Represents a group of rules in XML request patching configuration.
	/// </summary>
	public class PatchRulesGroup
	{
		public readonly string Name;
		/// <summary>
		/// Regular expression pattern of HTTP request path to that this group will apply.
		/// </summary>
		public readonly Regex PathRegex;
		/// <summary>
		/// Regular expression pattern of page content to that this group will apply.
		/// </summary>
		public readonly Regex ConditionRegex;

		public readonly string Path;
		public readonly string Condition;
		public readonly PatchExprType PathType;
		public readonly PatchExprType ConditionType;


		/// <summary>
		/// Nested groups.  Groups are traversed depth-first.
		/// </summary>
		public readonly PatchRulesGroup[] Nest;

		/// <summary>
		/// A rules-group element builds a group; any other element goes to ParseReplace, which
		/// gives null for names other than replace, so unknown elements are dropped. Path and
		/// condition children are read as expressions, not as nested rules.
		/// </summary>
		public static PatchRulesGroup Parse(XmlElement elem)
		{
			if (elem.LocalName != "rules-group")
				return PatchReplace.ParseReplace(elem);
			string name = elem.GetAttribute("name");
			PatchExpr path = ParseExpr(elem, "path");
			PatchExpr condition = ParseExpr(elem, "condition");
			List<PatchRulesGroup> nest = new List<PatchRulesGroup>();
			foreach (XmlElement ch in elem.SelectNodes("rules-group|replace"))
			{
				PatchRulesGroup chg = PatchRulesGroup.Parse(ch);
				if (chg != null)
					nest.Add(chg);
			}
			return new PatchRulesGroup(name, path, condition, nest.ToArray());
		}
		/// <summary>
		/// A missing child element gives type none and empty text, which disables that test in
		/// Apply. InnerText joins text and CDATA content, so values written by addExprElem read
		/// back unchanged.
		/// </summary>
		protected static PatchExpr ParseExpr(XmlElement ctx, string xpath)
		{
			PatchExprType type = PatchExprType.none;
			string expr = "";
			XmlElement xe = ctx.SelectSingleNode(xpath) as XmlElement;
			if (xe != null)
			{
				Enum.TryParse<PatchExprType>(xe.GetAttribute("type"), out type); // lenient
				expr = xe.InnerText;
			}
			return new PatchExpr { Type = type, Expr = expr };
		}

		public PatchRulesGroup(string name, PatchExpr path, PatchExpr condition, params PatchRulesGroup[] nest)
		{
			Name = name;
			PathType = path.Type;
			// Each expression fills exactly one of the text field and the compiled regex: the
			// regex type fills only the Regex, every other type keeps the raw text.
			Path = path.Type == PatchExprType.regex ? null : path.Expr;
			PathRegex = path.Type == PatchExprType.regex ? new Regex(path.Expr) : null;
			ConditionType = condition.Type;
			Condition = condition.Type == PatchExprType.regex ? null : condition.Expr;
			ConditionRegex = condition.Type == PatchExprType.regex ? new Regex(condition.Expr) : null;
			// PatchReplace calls this constructor with no nested groups, which C# passes as an
			// empty params array, so Nest is never null for Apply to loop over.
			Nest = nest;
		}
		public PatchRulesGroup(string name, string pathExpr, string conditionExpr, params PatchRulesGroup[] nest)
		{
			this.Name = name;
			ParseStr(pathExpr, null, out Path, out PathRegex, out PathType);
			ParseStr(conditionExpr, null, out Condition, out ConditionRegex, out ConditionType);
			List<PatchRulesGroup> nst = new List<PatchRulesGroup>();
			foreach (PatchRulesGroup n in nest)
				if (n != null)
					nst.Add(n);
			Nest = nst.ToArray();
		}

		/// <summary>
		/// escape code: '\0' - meta-option: (ALSO escape code)
		/// escape code: '~' - regex
		/// </summary>
		protected static void ParseStr(string s, string empty, out string str, out Regex regex, out PatchExprType extyp)
		{
			if (string.IsNullOrEmpty(s))
			{
				str = empty;
				regex = null;
				extyp = PatchExprType.none;
			}
			else
			{
				// For example "~^/index" becomes a culture-invariant regex "^/index", "\0debug"
				// becomes option "debug", and "index.html" stays text.
				if (s[0] == '~')
				{
					str = null;
					regex = new Regex(s.Substring(1), RegexOptions.CultureInvariant);
					extyp = PatchExprType.regex;
				}
				else if (s[0] == 0)
				{
					str = s.Substring(1);
					regex = null;
					extyp = PatchExprType.option;
				}
				else
				{
					str = s;
					regex = null;
					extyp = PatchExprType.text;
				}
			}
		}

		/// <summary>
		/// Only direct children are searched; the first with an equal name is returned, else null.
		/// </summary>
		public PatchRulesGroup GetGroupByName(string name)
		{
			if (Nest != null)
				foreach (PatchRulesGroup rg in Nest)
					if (rg.Name == name)
						return rg;
			return null;
		}

		/// <summary>
		/// Do actual patching of string buffer using this group configuration with specified request path and data entry string body.
		/// 'sb' is StringBuilder to contain resulting data after patching.  It may contain original string as well.
		/// Return true if definitely no future patching is required.
		/// </summary>
		public virtual bool Apply(string path, string src, StringBuilder sb)
		{
			// Text needs ordinal equality with the whole path and regex needs a match anywhere
			// unless anchored; none, option and other types let every path through.
			switch (PathType)
			{
				case PatchExprType.text:
					if (path != Path)
						return false;
					break;
				case PatchExprType.regex:
					if (!PathRegex.IsMatch(path))
						return false;
					break;
			}

			// The condition tests src, the text before any rule ran, not the partly patched sb. An
			// option condition passes only when Ppp reports that option as true.
			switch (ConditionType)
			{
				case PatchExprType.regex:
					if (!ConditionRegex.IsMatch(src))
						return false;
					break;
				case PatchExprType.text:
					if (!src.Contains(Condition))
						return false;
					break;
				case PatchExprType.option:
					if (!Ppp.IsOptionTrue(Condition))
						return false;
					break;

			}
			// Children run in document order; the first one returning true skips its later
			// siblings and, through this return, every enclosing group's later rules too.
			int i;
			for (i = 0; i < Nest.Length; i++)
			{
				if (Nest[i].Apply(path, src, sb))
					return true;
			}
			// No child was final, so later siblings still apply.
			return false;
		}
		public virtual void ToXmlCfg(XmlElement ctx)
		{
			XmlElement e = ctx.OwnerDocument.CreateElement("rules-group");
			e.SetAttribute("name", Name);
			addExprElem(e, "path", Path, PathRegex, PathType);
			addExprElem(e, "condition", Condition, ConditionRegex, ConditionType);
			ctx.AppendChild(e);
			foreach (PatchRulesGroup rg in Nest)
				rg.ToXmlCfg(e);
		}
		/// <summary>
		/// A type of none is left out, so it reads back as none. A regex is written as its pattern
		/// string; text holding &lt;, &gt; or &amp; goes into a CDATA section.
		/// </summary>
		protected void addExprElem(XmlElement ctx, string name, string txt, Regex rex, PatchExprType extype)
		{
			if (extype != PatchExprType.none)
			{
				XmlElement pe = ctx.OwnerDocument.CreateElement(name);
				ctx.AppendChild(pe);
				pe.SetAttribute("type", extype.ToString());
				string txt2 = rex == null ? (txt ?? "") : rex.ToString();
				XmlNode xxt = (txt2.IndexOfAny(new char[] { '<', '>', '&' }) < 0) ? (XmlNode)ctx.OwnerDocument.CreateTextNode(txt2) : ctx.OwnerDocument.CreateCDataSection(txt2);
				pe.AppendChild(xxt); // lenient-blat
			}
		}
	}

	/// <summary>
	/// Represents a PatchRuleGroup with specialized ability to replace text in buffer using rule from XML configuration.
	/// </summary>
	public class PatchReplace : PatchRulesGroup
	{
		/// <summary>
		/// Read only while a replace is being constructed, since file replacements are loaded then;
		/// changing it later does not reload existing rules.
		/// </summary>
		public static string ReplacementFileDir = System.IO.Directory.GetCurrentDirectory();

		/// <summary>
		/// When IsFinal is true, subsequent groups will not apply.
		/// </summary>
		public readonly bool IsFinal;

		/// <summary>
		/// Determines if every match of ReplacementRegex in buffer should be replaced.
		/// </summary>
		public readonly PatchMultiplicity Multiplicity;
		public readonly Regex PatternRegex;
		public readonly string Pattern;
		public readonly string Replacement;
		public readonly string ReplacementFileName;

		public readonly PatchExprType PatternType;
		public readonly PatchExprType ReplacementType;

		public static PatchReplace ParseReplace(XmlElement elem)
		{
			if (elem.LocalName != "replace")
				return null;
			// Only the exact value true makes the rule final; a missing or unrecognized do
			// attribute means once.
			bool isFin = elem.GetAttribute("is-final") == "true";
			PatchMultiplicity mul;
			if (!Enum.TryParse(elem.GetAttribute("do"), out mul))
				mul = PatchMultiplicity.once;
			PatchExpr path = ParseExpr(elem, "path");
			PatchExpr cond = ParseExpr(elem, "condition");
			PatchExpr pattern = ParseExpr(elem, "pattern");
			PatchExpr replacement = ParseExpr(elem, "replacement");
			return new PatchReplace(isFin, mul, path, cond, pattern, replacement);
		}

		public PatchReplace(bool isFinal, PatchMultiplicity multiplicity,
			PatchExpr path, PatchExpr condition, PatchExpr pattern, PatchExpr replacement)
			: base(null, path, condition)
		{
			IsFinal = isFinal;
			Multiplicity = multiplicity;
			PatternType = pattern.Type;
			Pattern = pattern.Type == PatchExprType.regex ? null : pattern.Expr;
			PatternRegex = pattern.Type == PatchExprType.regex ? new Regex(pattern.Expr) : null;
			ReplacementType = replacement.Type;
			// The file is read once, here; if it is absent the message text itself becomes the
			// replacement and is written into the output.
			if (replacement.Type == PatchExprType.file)
			{
				ReplacementFileName = replacement.Expr;
				var path2 = System.IO.Path.Combine(ReplacementFileDir, ReplacementFileName);
				if (File.Exists(path2))
				{
					Replacement = File.ReadAllText(path2);
				}
				else
				{
					Replacement = "Can not find file: " + path2;
				}
			}
			else
			{
				ReplacementFileName = null;
				Replacement = replacement.Expr;
			}
		}

		public PatchReplace(string opt, string path, string condition, string pattern, string replacement)
			: base(null, path, condition)
		{
			// opt is a set of letters: F makes the rule final and A replaces every match, so "FA"
			// does both and "" neither.
			IsFinal = opt.Contains("F");
			ParseStr(pattern, null, out Pattern, out PatternRegex, out PatternType);
			// A ~ prefix marks a substitution pattern such as $1 only when the pattern is a regex;
			// otherwise the ~ stays as literal text.
			if (PatternRegex != null && !string.IsNullOrEmpty(replacement) && replacement[0] == '~')
			{
				ReplacementType = PatchExprType.regex;
				ReplacementFileName = null;
				Replacement = replacement.Substring(1);
			}
			else if (replacement != null && replacement.Length > 6 && replacement.StartsWith("%file%", StringComparison.InvariantCulture))
			{
				ReplacementType = PatchExprType.file;
				ReplacementFileName = replacement.Substring(6).TrimStart(new char[] { '/', '\\' });
				var path2 = System.IO.Path.Combine(ReplacementFileDir, ReplacementFileName);
				if (File.Exists(path2))
				{
					Replacement = File.ReadAllText(path2);
				}
				else
				{
					Replacement = "Can not find file: " + path2;
				}
			}
			else
			{
				ReplacementType = PatchExprType.text;
				ReplacementFileName = null;
				Replacement = replacement ?? "";
			}
			Multiplicity = opt.Contains("A") ? PatchMultiplicity.all : PatchMultiplicity.once;
		}

		/// <summary>
		/// The path gate matches the base, but conditions have no option case, so an option
		/// condition never blocks a replace, and Nest is not visited.
		/// </summary>
		public override bool Apply(string path, string src, StringBuilder sb)
		{
			switch (PathType)
			{
				case PatchExprType.text:
					if (path != Path)
						return false;
					break;
				case PatchExprType.regex:
					if (!PathRegex.IsMatch(path))
						return false;
					break;
			}
			switch (ConditionType)
			{
				case PatchExprType.text:
					if (!src.Contains(Condition))
						return false;
					break;
				case PatchExprType.regex:
					if (!ConditionRegex.IsMatch(src))
						return false;
					break;

			}
			if (PatternRegex != null)
			{
				// The regex runs on the current sb, earlier edits included. For pattern a(\d),
				// regex replacement b$1 and s "xa1a2", do=all appends x, b1 and b2, giving
				// "xb1b2"; do=once stops after b1 and appends the tail, giving "xb1a2".
				string s = sb.ToString();
				Match m = PatternRegex.Match(s, 0);
				if (m.Success)
				{
					sb.Clear();
					int i = 0;
					for (; ; )
					{ // old pattern == (!m.Success) this is while(m.Success)
						sb.Append(s.Substring(i, m.Index - i));
						i = m.Index;
						string r = ReplacementType == PatchExprType.regex ? m.Result(Replacement) : Replacement;
						sb.Append(r);
						int len = m.Value.Length;
						i += len;
						if (Multiplicity != PatchMultiplicity.all)
							break;
						// Matching resumes after the previous match; after a zero-length match it
						// resumes one character further, so the loop ends.
						m = m.NextMatch();
						if (!m.Success)
							break;
					}
					if (i < s.Length)
						sb.Append(s.Substring(i, s.Length - i));
				}
			}
			else if (!string.IsNullOrEmpty(Pattern))
			{
				// StringBuilder.Replace compares ordinally and replaces every non-overlapping
				// occurrence, scanning left to right.
				if (Multiplicity == PatchMultiplicity.all)
					sb.Replace(Pattern, Replacement);
				else
				{
					// Ordinal search finds the first occurrence, and only that
					// span is replaced.
					int i = sb.ToString().IndexOf(Pattern, StringComparison.Ordinal);
					if (i >= 0)
						sb.Replace(Pattern, Replacement, i, Pattern.Length);
				}
			}
			else
			{
				// With no pattern the replacement takes the place of the whole text, so a file
				// replacement serves the file's contents instead of the page.
				sb.Clear();
				sb.Append(Replacement);
			}
			// IsFinal is returned whether or not anything matched, so once path and condition
			// pass, a final rule stops all later rules.
			return IsFinal;
		}

		public override void ToXmlCfg(XmlElement ctx)
		{
			XmlElement e = ctx.OwnerDocument.CreateElement("replace");
			ctx.AppendChild(e);
			e.SetAttribute("do", Multiplicity == PatchMultiplicity.all ? "all" : "once");
			if (IsFinal)
				e.SetAttribute("is-final", "true");
			addExprElem(e, "path", Path, PathRegex, PathType);
			addExprElem(e, "condition", Condition, ConditionRegex, ConditionType);
			addExprElem(e, "pattern", Pattern, PatternRegex, PatternType);
			// A file replacement is written as its file name, not its loaded contents, so
			// reparsing reads the file again.
			addExprElem(e, "replacement", ReplacementType == PatchExprType.file ? this.ReplacementFileName : Replacement, null, ReplacementType);
			if ((Nest?.Length ?? 0) > 0)
				base.ToXmlCfg(e);
		}
	}
}
