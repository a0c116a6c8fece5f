/*
 * Keeps in-memory copies of selected responses and replays them for later requests to the same
 * path. Rules come from a cache-cfg XML element, read from a file or an embedded resource, and are
 * grouped by exact content type, with a catch-all list for other types. Store applies the first
 * rule whose path test matches, which either caches the response or clears every entry.
 * TrySendResponse checks the cache first, then a configurable REST prefix that serves the current
 * rules as XML. Cache reads and writes all take the lock on the Cache dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Resources;
using System.Xml;
using HttpServer.M2Stream;

namespace Cydarel.Html5Patch
{
	public class SelectiveCache
	{
		private readonly Dictionary<string, CacheFilter[]> ContentTypeMap;
		private readonly CacheFilter[] OtherTypesFilters;

		private readonly Dictionary<string, CacheEntry> Cache;
		private readonly string CfgRestPath;
		private readonly Dictionary<string, RestResourceEntry> CfgRestResources;

		/// <summary>
		/// Builds rules from the embedded cache-cfg resource, read as a byte array and decoded as
		/// UTF-8.
		/// </summary>
		public static SelectiveCache DefaultFilters()
		{
			var doc = new XmlDocument();
			var cfgStr = new ResourceManager("Cydarel.DefaultConfig", Assembly.GetExecutingAssembly()).GetObject("cache-cfg") as byte[];
			if (cfgStr != null)
				doc.LoadXml(Encoding.UTF8.GetString(cfgStr, 0, cfgStr.Length));
			return Parse(doc.DocumentElement);
		}

		/// <summary>
		/// Uses the file's top-level cache-cfg element if there is one; otherwise it falls back to
		/// the defaults and writes them to the file, replacing whatever the file held.
		/// </summary>
		public static SelectiveCache ParseOrCreateFile(string file)
		{
			if (File.Exists(file))
			{
				var doc = new XmlDocument();
				// A null resolver keeps Load from fetching any external DTD or entity the file
				// references.
				doc.XmlResolver = null;
				doc.Load(file);
				var cfgElem = doc.SelectSingleNode("cache-cfg") as XmlElement;
				if (cfgElem != null)
					return Parse(cfgElem);
			}

			var ret = DefaultFilters();
			File.WriteAllText(file, ret.CfgAsXml());
			return ret;
		}

		/// <summary>
		/// Each content element adds its path rules to the list for its type attribute, and a blank
		/// or '*' type feeds the catch-all list. Repeated types are joined in document order: two
		/// text/html elements with 2 and 1 rules give one 3-rule array, so rules from the earlier
		/// element win Store's first-match scan.
		/// </summary>
		private static SelectiveCache Parse(XmlElement ctx)
		{
			var typeMap = new Dictionary<string, CacheFilter[]>();
			var filters = new List<CacheFilter>();
			foreach (XmlElement contentElem in ctx.SelectNodes("content"))
			{
				string t = contentElem.GetAttribute("type");
				CacheFilter[] fa = CacheFilter.ParseFilters(contentElem);
				if (string.IsNullOrWhiteSpace(t) || t == "*")
					filters.AddRange(fa);
				else
				{
					if (typeMap.ContainsKey(t))
					{
						CacheFilter[] af = typeMap[t];
						var nf = new CacheFilter[af.Length + fa.Length];
						af.CopyTo(nf, 0);
						fa.CopyTo(nf, af.Length);
						typeMap[t] = nf;
					}
					else
						typeMap.Add(t, fa);
				}
			}
			// A missing cfg-rest-path attribute yields an empty string here, not null.
			return new SelectiveCache(typeMap, filters.ToArray(), ctx.GetAttribute("cfg-rest-path"));
		}

		private SelectiveCache(Dictionary<string, CacheFilter[]> contentTypeMap, CacheFilter[] otherTypesFilters, string cfgRestPath)
		{
			this.ContentTypeMap = contentTypeMap;
			this.OtherTypesFilters = otherTypesFilters;
			this.Cache = new Dictionary<string, CacheEntry>();
			this.CfgRestPath = cfgRestPath;
			this.CfgRestResources = new Dictionary<string, RestResourceEntry>();
			// Registers the live configuration as cache-cfg.xml so TrySendResponse can serve it
			// under CfgRestPath.
			RegisterCfgXmlResource("cache-cfg.xml", CfgAsXml);
		}

		/// <summary>
		/// Sets up only the cache dictionary; the rule lists, REST path and REST resources stay
		/// unset.
		/// </summary>
		public SelectiveCache()
		{
			Cache = new Dictionary<string, CacheEntry>();
		}

		public void Invalidate()
		{
			lock (Cache)
				Cache.Clear();
		}

		/// <summary>
		/// The content-type lookup is an exact, case-sensitive key match, so a value carrying
		/// parameters such as a charset falls to the catch-all list. Example: with rules [text
		/// '/api' invalidate, none cache], '/api/x' clears the whole cache and is not stored, while
		/// '/index.html' is cached.
		/// </summary>
		public void Store(string path, string contentType, byte[] header, byte[] body)
		{
			CacheFilter[] src;
			if (!ContentTypeMap.TryGetValue(contentType, out src))
				src = OtherTypesFilters;
			if (src != null)
				foreach (CacheFilter filter in src)
				{
					bool isMatch = false;
					switch (filter.Type)
					{
						case ExprType.none:
							isMatch = true;
							break;
						case ExprType.regex:
							isMatch = filter.PathRegex.IsMatch(path);
							break;
						case ExprType.text:
							// Text rules are plain prefix matches on the path.
							isMatch = path.StartsWith(filter.PathExpr, StringComparison.InvariantCulture);
							break;
					}
					if (isMatch)
					{
						switch (filter.Action)
						{
							case CacheAction.invalidate:
								Invalidate();
								break;
							case CacheAction.cache:
								// Overwrites any earlier entry for the path; the arrays are kept
								// by reference, so later changes to them show up in replies.
								lock (Cache)
									Cache[path] = new CacheEntry(header, body);
								break;
						}
						// Stops at the first match even when its action is none, so later rules
						// never see that path.
						break;
					}
				}
		}

		/// <summary>
		/// Returns true after writing a full response, and false when the caller has to produce one
		/// itself.
		/// </summary>
		public bool TrySendResponse(string path, M2HttpResponse response)
		{
			CacheEntry ce;
			bool isSending;
			// Only the lookup is locked, so sending the arrays does not hold up Store or
			// Invalidate.
			lock (Cache)
				isSending = Cache.TryGetValue(path, out ce);
			if (isSending)
			{
				response.StartSending();
				response.SendBuffer(ce.Header, ce.Header.Length);
				response.SendBuffer(ce.Body, ce.Body.Length);
				return true;
			}
			// The path must be strictly longer than the prefix. Example: prefix '/cfg/' and path
			// '/cfg/cache-cfg.xml' look up 'cache-cfg.xml', while '/cfg/' alone looks up nothing.
			if (CfgRestPath != null && path.Length > CfgRestPath.Length && path.StartsWith(CfgRestPath, StringComparison.InvariantCulture))
			{
				RestResourceEntry rrr;
				var rest = path.Substring(CfgRestPath.Length);
				if (CfgRestResources.TryGetValue(rest, out rrr))
					return rrr.Send(response);
			}
			return false;
		}

		/// <summary>
		/// Adds or replaces a resource by name; the delegate runs on each request, so the served
		/// XML reflects the rules at that moment.
		/// </summary>
		public void RegisterCfgXmlResource(string name, XmlStringResource str)
		{
			var res = new XmlStringResourceEntry(str);
			CfgRestResources[name] = res;
		}

		/// <summary>
		/// The length has to be the body's byte count, because Content-Length and Connection: Close
		/// are what tell the client where the body ends.
		/// </summary>
		public static byte[] MinimalHttpTextResponseHeader(string contentType, int length)
		{
			return Encoding.UTF8.GetBytes(string.Format("HTTP/1.0 200 OK\r\n" +
				"Content-Type: {0}; charset=utf-8\r\n" +
				"Cache-Control: no-cache\r\n" +
				"Content-Length: {1}\r\n" +
				"Connection: Close\r\n" +
				"\r\n", contentType, length));
		}

		/// <summary>
		/// Builds a cache-cfg document from the current rules and re-parses it with XDocument so
		/// ToString returns indented text without an XML declaration.
		/// </summary>
		public string CfgAsXml()
		{
			var doc = new XmlDocument();
			doc.LoadXml("<cache-cfg/>");
			ToXmlCfg(doc.DocumentElement);
			return System.Xml.Linq.XDocument.Parse(doc.InnerXml).ToString();
		}

		/// <summary>
		/// Writes one content element per mapped type, then an untyped one for the catch-all list,
		/// which Parse reads back as catch-all.
		/// </summary>
		public void ToXmlCfg(XmlElement ctx)
		{
			ctx.SetAttribute("cfg-rest-path", CfgRestPath ?? "");
			foreach (KeyValuePair<string, CacheFilter[]> pair in ContentTypeMap)
			{
				var el = ctx.OwnerDocument.CreateElement("content");
				ctx.AppendChild(el);
				el.SetAttribute("type", pair.Key);
				CacheFilter.ToXmlCfg(el, pair.Value);
			}
			if (OtherTypesFilters != null)
			{
				var el = ctx.OwnerDocument.CreateElement("content");
				ctx.AppendChild(el);
				CacheFilter.ToXmlCfg(el, OtherTypesFilters);
			}
		}

		private enum CacheAction
		{
			none,
			cache,
			invalidate
		}

		private enum ExprType
		{
			none,
			text,
			regex
		}

		private class CacheFilter
		{
			public readonly CacheAction Action;
			public readonly ExprType Type;
			public readonly string PathExpr;
			public readonly Regex PathRegex;

			public CacheFilter(CacheAction action, ExprType type, string pathExpr)
			{
				this.Action = action;
				this.Type = type;
				this.PathExpr = pathExpr;
				this.PathRegex = (type == ExprType.regex) ? new Regex(pathExpr) : null;
			}

			public static CacheFilter ParseFilter(XmlElement ctx)
			{
				CacheAction act = CacheAction.none;
				// The two-argument TryParse is case-sensitive and leaves none on a missing or
				// unknown value, so action='Cache' gives none.
				Enum.TryParse(ctx.GetAttribute("action"), out act);
				ExprType exprType = ExprType.none;
				Enum.TryParse(ctx.GetAttribute("type"), out exprType);
				// InnerText keeps surrounding whitespace, so any padding becomes part of a text
				// prefix or regex.
				string expr = ctx.InnerText;
				return new CacheFilter(act, exprType, expr);
			}

			public static CacheFilter[] ParseFilters(XmlElement ctx)
			{
				var ret = new List<CacheFilter>();
				foreach (XmlElement item in ctx.SelectNodes("path"))
				{
					var cf = ParseFilter(item);
					if (cf != null)
						ret.Add(cf);
				}
				return ret.ToArray();
			}

			/// <summary>
			/// Writes rules in order so Parse rebuilds the same first-match order. An expression is
			/// written only when the type isn't none, so text under a none rule is dropped.
			/// </summary>
			public static void ToXmlCfg(XmlElement ctx, CacheFilter[] filters)
			{
				foreach (CacheFilter filter in filters)
				{
					var el = ctx.OwnerDocument.CreateElement("path");
					ctx.AppendChild(el);
					if (filter.Action != CacheAction.none)
						el.SetAttribute("action", filter.Action.ToString());
					if (filter.Type != ExprType.none)
					{
						el.SetAttribute("type", filter.Type.ToString());
						string expr = filter.PathExpr;
						// Expressions containing <, > or & go into a CDATA section.
						var txt = (expr.IndexOfAny(new[] { '<', '>', '&' }) >= 0) ?
							ctx.OwnerDocument.CreateCDataSection(expr) as XmlNode :
							ctx.OwnerDocument.CreateTextNode(expr) as XmlNode;
						el.AppendChild(txt);
					}
				}
			}
		}

		/// <summary>
		/// Raw header and body bytes of a stored response, sent back unchanged.
		/// </summary>
		private class CacheEntry
		{
			public readonly byte[] Header;
			public readonly byte[] Body;

			public CacheEntry(byte[] header, byte[] body)
			{
				this.Header = header;
				this.Body = body;
			}
		}

		public delegate bool CfgRestResponse(M2HttpResponse M2HttpResponse);
		public delegate string XmlStringResource();

		/// <summary>
		/// A named resource under CfgRestPath; Send writes a complete response and reports whether
		/// it did.
		/// </summary>
		private interface RestResourceEntry
		{
			bool Send(M2HttpResponse response);
		}

		private class XmlStringResourceEntry : SelectiveCache.RestResourceEntry
		{
			public readonly XmlStringResource XmlStr;

			public XmlStringResourceEntry(XmlStringResource xmlStr)
			{
				this.XmlStr = xmlStr;
			}

			/// <summary>
			/// Builds the XML fresh on each call; Content-Length uses the UTF-8 byte count.
			/// </summary>
			public bool Send(M2HttpResponse response)
			{
				byte[] xmlBody = Encoding.UTF8.GetBytes(XmlStr());
				byte[] xmlHeader = SelectiveCache.MinimalHttpTextResponseHeader("text/xml", xmlBody.Length);
				response.StartSending();
				response.SendBuffer(xmlHeader, xmlHeader.Length);
				response.SendBuffer(xmlBody, xmlBody.Length);
				return true;
			}
		}
	}
}
