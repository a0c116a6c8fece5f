/*
 * Tests the rule-driven rewriting of pages, scripts, styles and SVG, and the selective response
 * cache. They run first on the classes inside this process and then through the running program
 * and the unit's web server. The in-process class saves the static single-window flag and the
 * replacement-file folder in its constructor, points the folder at a fresh temp directory and
 * restores both in Dispose. Each test writes the patch-cfg it needs and builds a new LegacyToHtml5
 * from it, and the cache tests capture what TrySendResponse writes in a memory stream. The gateway
 * class shares one program whose www folder and config-files are prepared in the fixture callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Cydarel.Html5Patch;
using HttpServer.M2Stream;
using Xunit;

namespace Cydarel.Tests
{
	/// <summary>
	/// The patching (LegacyToHtml5 over XmlPatch's rules) and the selective cache, in process.
	/// PatchReplace.ReplacementFileDir and Ppp.UseSingleWindow are static: each test sets what it
	/// needs before building its objects, and the tests of one class never run side by side.
	/// </summary>
	public class PatchAndCacheTests : IDisposable
	{
		/// <summary>
		/// One temp folder for each test, since xUnit makes a new instance of the class for every
		/// test; it holds patch-cfg.xml, cache-cfg.xml and patch-files.
		/// </summary>
		private readonly string dir;
		/// <summary>
		/// The static settings as they were before this test; Dispose puts them back so later tests
		/// see them unchanged.
		/// </summary>
		private readonly bool singleWindowBefore;
		private readonly string replacementDirBefore;

		public PatchAndCacheTests()
		{
			dir = Path.Combine(Path.GetTempPath(), "cydarel-patch-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "patch-files"));
			singleWindowBefore = Ppp.UseSingleWindow;
			replacementDirBefore = PatchReplace.ReplacementFileDir;
			// Rules with type='file' read their replacement text from here, so each test sees only
			// the files it wrote itself.
			PatchReplace.ReplacementFileDir = Path.Combine(dir, "patch-files");
		}

		public void Dispose()
		{
			Ppp.UseSingleWindow = singleWindowBefore;
			PatchReplace.ReplacementFileDir = replacementDirBefore;
			// The recursive delete removes the folder together with every cfg and patch file the
			// test wrote.
			Directory.Delete(dir, true);
		}

		private LegacyToHtml5 Patcher(string rules)
		{
			// The rule elements are wrapped in the patch-cfg root; without that root the file is
			// rewritten with no rules, as the missing-root test shows.
			string file = Path.Combine(dir, "patch-cfg.xml");
			File.WriteAllText(file, "<patch-cfg>" + rules + "</patch-cfg>");
			return new LegacyToHtml5(file);
		}

		private static byte[] Bytes(string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		private static string Text(byte[] b)
		{
			return Encoding.UTF8.GetString(b);
		}

		// Each row takes one branch of PatchRulesGroup.Apply / PatchReplace.Apply, through
		// FixCSS without HTML5 so the ie11 part leaves the text as it is.
		[Theory]
		// path text: only the exact path; the pattern is replaced once
		[InlineData("<replace><path type='text'>/s/a.css</path><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/s/a.css", false, "a a", "X a")]
		[InlineData("<replace><path type='text'>/s/a.css</path><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/s/a.css.bak", false, "a a", "a a")]
		// path regex; do='all' replaces every occurrence
		[InlineData("<replace do='all'><path type='regex'>\\.css$</path><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/s/a.css", false, "a a", "X X")]
		[InlineData("<replace do='all'><path type='regex'>\\.css$</path><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/s/a.js", false, "a a", "a a")]
		// condition text absent, condition regex present
		[InlineData("<replace><condition type='text'>zz</condition><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/a.css", false, "a a", "a a")]
		[InlineData("<replace><condition type='regex'>^a\\s</condition><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/a.css", false, "a a", "X a")]
		// regex pattern: every match with group substitution; once with a literal replacement
		[InlineData("<replace do='all'><pattern type='regex'>(a)(\\d)</pattern><replacement type='regex'>$2$1</replacement></replace>", "/a.css", false, "a1 a2", "1a 2a")]
		[InlineData("<replace><pattern type='regex'>a\\d</pattern><replacement type='text'>$0</replacement></replace>", "/a.css", false, "a1 a2", "$0 a2")]
		// a regex that can match empty text: every position once, and the loop ends
		[InlineData("<replace do='all'><pattern type='regex'>x*</pattern><replacement type='text'>-</replacement></replace>", "/a.css", false, "ab", "-a-b-")]
		// no pattern: the whole text becomes the replacement
		[InlineData("<replace><replacement type='text'>whole</replacement></replace>", "/a.css", false, "a a", "whole")]
		// replacement from a file in patch-files/
		[InlineData("<replace><pattern type='text'>a</pattern><replacement type='file'>part.txt</replacement></replace>", "/a.css", false, "a a", "<b>part</b> a")]
		// a final rule stops the next one, a non-final one does not
		[InlineData("<replace is-final='true'><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace><replace><pattern type='text'>a</pattern><replacement type='text'>Y</replacement></replace>", "/a.css", false, "a a", "X a")]
		[InlineData("<replace><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace><unknown/><replace><pattern type='text'>a</pattern><replacement type='text'>Y</replacement></replace>", "/a.css", false, "a a", "X Y")]
		// a group with an option condition: when it holds, its rule applies and, as the rule is
		// not final, so does the later rule; when not, only the later rule applies
		[InlineData("<rules-group name='sw'><condition type='option'>single-window</condition><replace><pattern type='text'>a</pattern><replacement type='text'>W</replacement></replace></rules-group><replace><pattern type='text'>a</pattern><replacement type='text'>Y</replacement></replace>", "/a.css", true, "a a", "W Y")]
		[InlineData("<rules-group name='sw'><condition type='option'>single-window</condition><replace><pattern type='text'>a</pattern><replacement type='text'>W</replacement></replace></rules-group><replace><pattern type='text'>a</pattern><replacement type='text'>Y</replacement></replace>", "/a.css", false, "a a", "Y a")]
		// a replace rule ignores an option condition
		[InlineData("<replace><condition type='option'>single-window</condition><pattern type='text'>a</pattern><replacement type='text'>X</replacement></replace>", "/a.css", false, "a a", "X a")]
		public void Rules_ApplyAsTheirPathConditionPatternAndFinalitySay(string rules, string path, bool singleWindow, string input, string expected)
		{
			// part.txt is written for every row, though only the file-replacement row reads it.
			File.WriteAllText(Path.Combine(dir, "patch-files", "part.txt"), "<b>part</b>");
			// The flag is read when text is patched, not when the rules are loaded: the FixHtml
			// test flips it between calls on one patcher and gets different results.
			Ppp.UseSingleWindow = singleWindow;
			LegacyToHtml5 patcher = Patcher(rules);

			// Every input is ASCII, so its character count equals its UTF-8 byte count.
			byte[] output = patcher.FixCSS(path, Bytes(input), input.Length, false);

			Assert.Equal(expected, Text(output));
		}

		[Fact]
		public void FixHtml_AppliesIe11FixesThenRules_WithTheSingleWindowFlagOfTheCall()
		{
			File.WriteAllText(Path.Combine(dir, "patch-files", "logo.html"), "<img src=\"/local/logo.png\"/>");
			// The first rule only matches what the ie11 fix wrote; the second is limited to
			// /menu/ pages and takes its text from patch-files/.
			LegacyToHtml5 patcher = Patcher(
				"<replace><pattern type='text'><![CDATA[<!DOCTYPE html>]]></pattern><replacement type='text'><![CDATA[<!DOCTYPE html><!--patched-->]]></replacement></replace>" +
				"<replace><path type='regex'>^/menu/</path><condition type='text'>LOGO</condition><pattern type='text'>LOGO</pattern><replacement type='file'>logo.html</replacement></replace>");
			// The page has no doctype, contains a script that opens a window, and carries the LOGO
			// marker, which gives one input for each fix checked below.
			string page = "<html><head><title>t</title></head><body><script>function open_frmw(){frmw=open('g.html');}</script>LOGO</body></html>";

			// All three calls go to the same patcher, so only the static flag and the path change
			// between them.
			Ppp.UseSingleWindow = true;
			string single = Text(patcher.FixHtml("/menu/main.html", Bytes(page), page.Length, 49555, "127.0.0.1:49555", true, 11.0));
			Ppp.UseSingleWindow = false;
			string multi = Text(patcher.FixHtml("/menu/main.html", Bytes(page), page.Length, 49555, "127.0.0.1:49555", true, 11.0));
			string other = Text(patcher.FixHtml("/other.html", Bytes(page), page.Length, 49555, "127.0.0.1:49555", true, 11.0));

			// In the single-window result the ie11 fix wrote the doctype and the first rule then
			// tagged it, the open call is commented out, and LOGO became the file content.
			Assert.Equal("<!DOCTYPE html><!--patched--><html><head><meta http-equiv=\"x-ua-compatible\" content=\"IE=9\"></meta><title>t</title></head>" +
				"<body><script>function open_frmw(){//frmw=open('g.html');}</script><img src=\"/local/logo.png\"/></body></html>", single);
			// Without single window the open call stays, but the /menu/ rule still replaces LOGO.
			Assert.Contains("{frmw=open('g.html');}", multi);
			Assert.Contains("<img src=\"/local/logo.png\"/>", multi);
			// For a path outside /menu/, only the first rule applies because it has no path, so
			// LOGO is left in place.
			Assert.StartsWith("<!DOCTYPE html><!--patched--><html>", other);
			Assert.Contains("LOGO", other);
		}

		[Fact]
		public void FixSvgJsCss_ApplyTheirIe11Fix_AndRulesOnlyWhereAPathIsGiven()
		{
			LegacyToHtml5 patcher = Patcher("<replace do='all'><pattern type='text'>LEGACY</pattern><replacement type='text'>NEW</replacement></replace>");
			Ppp.UseSingleWindow = false;

			// ie11's XML writer puts a UTF-8 byte order mark in front of the SVG.
			string svg = Text(patcher.FixSvg(Bytes("<svg width=\"300\" height=\"150\"><text>LEGACY</text></svg>"), 0, true)).TrimStart('\uFEFF');
			// Scripts and styles get both: d.clear() is commented out, display:inline is removed,
			// and LEGACY becomes NEW.
			string js = Text(patcher.FixJS("/a.js", Bytes("d.clear(); LEGACY"), 0, true));
			string css = Text(patcher.FixCSS("/a.css", Bytes("p { display:inline; } LEGACY"), 0, true));

			Assert.Equal("<svg width=\"400\" height=\"300\" xmlns=\"http://www.w3.org/2000/svg\"><text>LEGACY</text></svg>", svg);
			Assert.Equal("//d.clear(); NEW", js);
			Assert.Equal("p { } NEW", css);
		}

		[Fact]
		public void Ie11Fixes_KeepIrefExpressions_TruncatedInputTags_AndSvgSizesWithUnits()
		{
			LegacyToHtml5 patcher = Patcher("");
			Ppp.UseSingleWindow = false;

			// The iref read is rewritten to fall back to getAttribute when the property is
			// missing.
			string js = Text(patcher.FixJS("/a.js", Bytes("if(tr.iref==id)go();"), 0, true));
			// HTML cut off inside a tag only gains the doctype, and the open input tag is left as
			// it is.
			string html = Text(patcher.FixHtml("/a.html", Bytes("<html><body><input type=\"text\""), 0, 49555, "127.0.0.1:49555", true, 11.0));
			// Sizes with units, 100% and 2cm, keep their values and only gain the namespace,
			// unlike the plain 300 by 150 in the previous test.
			string svg = Text(patcher.FixSvg(Bytes("<svg width=\"100%\" height=\"2cm\"><text>t</text></svg>"), 0, true)).TrimStart('\uFEFF');

			Assert.Equal("if((tr.iref?tr.iref:tr.getAttribute(\"iref\"))==id)go();", js);
			Assert.Equal("<!DOCTYPE html><html><body><input type=\"text\"", html);
			Assert.Equal("<svg width=\"100%\" height=\"2cm\" xmlns=\"http://www.w3.org/2000/svg\"><text>t</text></svg>", svg);
		}

		[Fact]
		public void PatchCfg_MissingOrWithoutItsRoot_IsWrittenWithNoRules()
		{
			string missing = Path.Combine(dir, "missing.xml");
			string foreign = Path.Combine(dir, "foreign.xml");
			// missing.xml does not exist, and foreign.xml has a cache-cfg root; both constructors
			// rewrite their file as an empty patch-cfg, so the foreign rule is dropped.
			File.WriteAllText(foreign, "<cache-cfg><replace><replacement type='text'>x</replacement></replace></cache-cfg>");

			var fromMissing = new LegacyToHtml5(missing);
			var fromForeign = new LegacyToHtml5(foreign);

			Assert.Equal("<patch-cfg />", File.ReadAllText(missing));
			Assert.Equal("<patch-cfg />", File.ReadAllText(foreign));
			Assert.Equal("<patch-cfg />", fromMissing.CfgAsXml());
			byte[] css = Bytes("p { }");
			// With no rules and no HTML5 fix, FixCSS is expected to return the same array it was
			// given, not a copy.
			Assert.Same(css, fromForeign.FixCSS("/a.css", css, css.Length, false));
		}

		[Fact]
		public void PatchCfg_CfgAsXml_ReadsBackToTheSameRules()
		{
			File.WriteAllText(Path.Combine(dir, "patch-files", "part.txt"), "file content");
			// These rules cover each kind of element the writer has to keep: a nested group, path
			// and option conditions, a regex with an escaped ampersand, a file replacement and a
			// one-space replacement.
			LegacyToHtml5 first = Patcher(
				"<rules-group name='pages'><path type='regex'>\\.html$</path><condition type='option'>single-window</condition>" +
				"<replace do='all' is-final='true'><condition type='text'><![CDATA[<body>]]></condition><pattern type='regex'>(a)&amp;(b)</pattern><replacement type='regex'>$2$1</replacement></replace>" +
				"<rules-group name='inner'><replace><pattern type='text'>x</pattern><replacement type='text'> </replacement></replace></rules-group>" +
				"</rules-group>" +
				"<replace><path type='text'>/a.css</path><pattern type='text'>y</pattern><replacement type='file'>part.txt</replacement></replace>");

			string xml = first.CfgAsXml();
			string copy = Path.Combine(dir, "copy.xml");
			File.WriteAllText(copy, xml);
			string again = new LegacyToHtml5(copy).CfgAsXml();

			// Writing the output and loading it again gives identical XML, so the writer and the
			// reader agree on every element above.
			Assert.Equal(xml, again);
			Assert.Contains("<replacement type=\"file\">part.txt</replacement>", xml);
			// Markup inside a condition is written back as CDATA, and the one-space replacement
			// keeps its space.
			Assert.Contains("<condition type=\"text\"><![CDATA[<body>]]></condition>", xml);
			Assert.Contains("<replacement type=\"text\"> </replacement>", xml);
		}

		/// <summary>The bytes TrySendResponse writes for the path, null when it does not answer.</summary>
		private static string Served(SelectiveCache cache, string path)
		{
			// TrySendResponse writes into this stream, and its bytes become the returned text.
			var net = new MemoryStream();
			// The stand-in builds its responses on a connection only; this one writes to memory.
			var res = (M2HttpResponse)Activator.CreateInstance(typeof(M2HttpResponse),
				BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { net }, null);
			return cache.TrySendResponse(path, res) ? Encoding.UTF8.GetString(net.ToArray()) : null;
		}

		private static void Store(SelectiveCache cache, string path, string contentType)
		{
			// Header and body are stored separately; Served shows them written one after the
			// other, as in "H /s/a.css|B /s/a.css".
			cache.Store(path, contentType, Bytes("H " + path + "|"), Bytes("B " + path));
		}

		[Fact]
		public void Cache_StoresByTheFirstMatchingFilterOfTheType_AndInvalidates()
		{
			string file = Path.Combine(dir, "cache-cfg.xml");
			// text/css has a filter with no action placed before a regex filter that caches,
			// text/html has only an invalidate filter, and the untyped content caches /img/.
			File.WriteAllText(file,
				"<cache-cfg cfg-rest-path='/cfg/'>" +
				"<content type='text/css'><path type='text'>/nocache/</path><path action='cache' type='regex'>\\.css$</path></content>" +
				"<content type='text/html'><path action='invalidate' type='text'>/reset.html</path></content>" +
				"<content><path action='cache' type='text'>/img/</path></content>" +
				"</cache-cfg>");
			SelectiveCache cache = SelectiveCache.ParseOrCreateFile(file);

			Store(cache, "/s/a.css", "text/css");
			Store(cache, "/nocache/b.css", "text/css");
			Store(cache, "/img/c.css.txt", "text/css");
			Store(cache, "/img/d.gif", "image/gif");
			Store(cache, "/e.gif", "image/gif");
			Store(cache, "/page.html", "text/html");

			// /s/a.css does not contain /nocache/, reaches the regex filter with action cache, and
			// is served back.
			Assert.Equal("H /s/a.css|B /s/a.css", Served(cache, "/s/a.css"));
			// an earlier filter without action matches first and keeps it out
			Assert.Null(Served(cache, "/nocache/b.css"));
			// a listed type does not fall back to the untyped filters
			Assert.Null(Served(cache, "/img/c.css.txt"));
			// an unlisted type does
			Assert.Equal("H /img/d.gif|B /img/d.gif", Served(cache, "/img/d.gif"));
			// /e.gif is also of an unlisted type, but no untyped filter matches it.
			Assert.Null(Served(cache, "/e.gif"));
			// text/html has only an invalidate filter, so the page itself is not stored.
			Assert.Null(Served(cache, "/page.html"));

			// Storing /reset.html matches its invalidate filter and drops every cached entry, the
			// image included.
			Store(cache, "/reset.html", "text/html");

			Assert.Null(Served(cache, "/s/a.css"));
			Assert.Null(Served(cache, "/img/d.gif"));
			// an instance made without a cfg has no cfg resources to look in
			Assert.Null(Served(new SelectiveCache(), "/s/a.css"));
		}

		[Fact]
		public void Cache_DefaultFromTheResource_CachesStaticTypesAndServesTheCfgResources()
		{
			// No cache-cfg.xml exists yet in the fresh folder, so ParseOrCreateFile writes the
			// default from the resource.
			string file = Path.Combine(dir, "cache-cfg.xml");
			LegacyToHtml5 patcher = Patcher("<replace><pattern type='text'>a</pattern><replacement type='text'>b</replacement></replace>");

			SelectiveCache cache = SelectiveCache.ParseOrCreateFile(file);
			// Registers patch-cfg.xml under the cfg path, with the patcher's CfgAsXml producing
			// its text when it is requested.
			cache.RegisterCfgXmlResource("patch-cfg.xml", patcher.CfgAsXml);
			foreach (string type in new[] { "image/gif", "image/jpeg", "image/png", "text/css", "text/javascript", "text/html", "text/plain" })
				Store(cache, "/x/" + type, type);

			Assert.Equal(SelectiveCache.DefaultFilters().CfgAsXml(), File.ReadAllText(file));
			// Of the seven types stored, the five image, style and script types are served back,
			// while HTML and plain text were not cached.
			foreach (string type in new[] { "image/gif", "image/jpeg", "image/png", "text/css", "text/javascript" })
				Assert.Equal("H /x/" + type + "|B /x/" + type, Served(cache, "/x/" + type));
			Assert.Null(Served(cache, "/x/text/html"));
			Assert.Null(Served(cache, "/x/text/plain"));
			// The default file sets the cfg path /cydarel-cfg/, and cache-cfg.xml is served as the
			// file's text under a UTF-8 XML header.
			string cacheCfg = Served(cache, "/cydarel-cfg/cache-cfg.xml");
			Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\n", cacheCfg);
			Assert.EndsWith("\r\n\r\n" + File.ReadAllText(file), cacheCfg);
			Assert.EndsWith("\r\n\r\n" + patcher.CfgAsXml(), Served(cache, "/cydarel-cfg/patch-cfg.xml"));
			// The bare cfg path names no resource, so it is not answered.
			Assert.Null(Served(cache, "/cydarel-cfg/"));
		}
	}

	/// <summary>
	/// Jobs 11 and 12 through the running program: pages from the MasterID stand-in (its --www
	/// folder) patched by the ie11 fixes and the rules of a test patch-cfg.xml, the default
	/// cache-cfg written from the resource, and the configuration resources.
	/// </summary>
	public class PatchAndCacheGatewayTests : IClassFixture<PatchAndCacheGatewayTests.Env>
	{
		public class Env : IDisposable
		{
			/// <summary>
			/// A random folder name keeps the pages of separate runs apart.
			/// </summary>
			public readonly string Www = Path.Combine(Path.GetTempPath(), "cydarel-www-" + Guid.NewGuid().ToString("N"));
			public readonly ProgramFixture P;

			public Env()
			{
				Directory.CreateDirectory(Www);
				// --www makes the unit serve files from this folder, and the callback prepares
				// config-files for the program.
				P = new ProgramFixture("", "--www " + Www, dir =>
				{
					string cfg = Path.Combine(dir, "config-files");
					Directory.CreateDirectory(Path.Combine(cfg, "patch-files"));
					File.WriteAllText(Path.Combine(cfg, "patch-files", "foot.html"), "<footer>patched</footer>");
					// Two rules: FOOTER on /page.html becomes the content of foot.html, and every
					// "red" in a .css file becomes "green".
					File.WriteAllText(Path.Combine(cfg, "patch-cfg.xml"),
						"<patch-cfg>\n" +
						"  <replace><path type=\"text\">/page.html</path><pattern type=\"text\">FOOTER</pattern><replacement type=\"file\">foot.html</replacement></replace>\n" +
						"  <replace do=\"all\"><path type=\"regex\">\\.css$</path><pattern type=\"text\">red</pattern><replacement type=\"text\">green</replacement></replace>\n" +
						"</patch-cfg>\n");
					// The program writes the default cache-cfg from its resource.
					File.Delete(Path.Combine(cfg, "cache-cfg.xml"));
				}).Ready();
				// Every test goes through the unit, so the program is handed out only once its
				// link reports ok.
				ProgramFixture.WaitFor(() => P.Soap("<checkconnection/>").Contains("ok=\"1\""), 30000, "connection");
			}

			public void Dispose()
			{
				// The program is disposed before its www folder is removed.
				P.Dispose();
				Directory.Delete(Www, true);
			}
		}

		private readonly Env env;

		public PatchAndCacheGatewayTests(Env env)
		{
			this.env = env;
		}

		[Fact]
		public void Page_IsPatchedByTheIe11FixesAndTheRules_EachTime()
		{
			File.WriteAllText(Path.Combine(env.Www, "page.html"),
				"<html><head><title>G</title></head><body><script>function open_frmw(){frmw=open('g.html');}</script><p>FOOTER</p></body></html>");
			HttpAnswer first = env.P.Get("/page.html");
			// The file changes between the two GETs, so the second answer shows whether the page
			// was fetched again or served from a cache.
			File.WriteAllText(Path.Combine(env.Www, "page.html"), "<html><body>second FOOTER</body></html>");
			HttpAnswer second = env.P.Get("/page.html");

			Assert.Equal(200, first.Status);
			// doctype and compatibility meta (ie11 fix), single window (obvinor-cfg), the rule's file
			Assert.Equal("<!DOCTYPE html><html><head><meta http-equiv=\"x-ua-compatible\" content=\"IE=9\"></meta><title>G</title></head>" +
				"<body><script>function open_frmw(){//frmw=open('g.html');}</script><p><footer>patched</footer></p></body></html>", first.Text);
			// Content-Length has to match the patched body, which is longer than the file on disk.
			Assert.Equal(first.Body.Length.ToString(), first.Field("Content-Length"));
			// pages are not cached
			Assert.Equal("<!DOCTYPE html><html><body>second <footer>patched</footer></body></html>", second.Text);
			Assert.Equal(second.Body.Length.ToString(), second.Field("Content-Length"));
		}

		[Fact]
		public void StaticFile_IsPatched_AndTheSecondGetIsAnsweredFromTheCache()
		{
			// The ie11 fix removes display:inline and the rule turns red into green, giving "p {
			// color: green; }".
			File.WriteAllText(Path.Combine(env.Www, "style.css"), "p { color: red; display:inline; }");
			HttpAnswer first = env.P.Get("/style.css");
			// The file now says blue, so a second answer that is green with the same header can
			// only come from the cache; the default filters cache text/css.
			File.WriteAllText(Path.Combine(env.Www, "style.css"), "p { color: blue; }");
			HttpAnswer second = env.P.Get("/style.css");

			Assert.Equal(200, first.Status);
			Assert.Equal("p { color: green; }", first.Text);
			Assert.Equal(first.Body.Length.ToString(), first.Field("Content-Length"));
			Assert.Equal(first.Header, second.Header);
			Assert.Equal("p { color: green; }", second.Text);
		}

		[Fact]
		public void CfgRestPath_ServesPatchCfgAndCacheCfg()
		{
			// /cydarel-cfg/ is the cfg-rest-path of the default cache-cfg that the program wrote.
			HttpAnswer patch = env.P.Get("/cydarel-cfg/patch-cfg.xml");
			HttpAnswer cache = env.P.Get("/cydarel-cfg/cache-cfg.xml");

			Assert.Equal(200, patch.Status);
			Assert.StartsWith("text/xml", patch.Field("Content-Type"));
			XElement rules = XElement.Parse(patch.Text);
			Assert.Equal("patch-cfg", rules.Name.LocalName);
			// The served patch-cfg lists the test's two rules in order, each with its path.
			Assert.Equal(new[] { "/page.html", "\\.css$" }, rules.Elements("replace").Select(r => (string)r.Element("path")));
			Assert.Equal("foot.html", (string)rules.Element("replace").Element("replacement"));
			Assert.Equal(200, cache.Status);
			// The cache-cfg is served exactly as the file on disk reads.
			Assert.Equal(File.ReadAllText(Path.Combine(env.P.Folder, "config-files", "cache-cfg.xml")), cache.Text);
			Assert.Equal("/cydarel-cfg/", (string)XElement.Parse(cache.Text).Attribute("cfg-rest-path"));
		}
	}
}
