/*
 * Drives the program's SOAP production-test commands over HTTP against one running instance that
 * Env starts once for the whole class. Most tests first call Configure, which rewrites the shared
 * files and posts a full config so every test begins from the same configured program. Call, Ok
 * and Fails post one method through ProgramFixture.Soap and unwrap the answer with Answer.
 * CommandsBeforeConfigAnswerNoConfiguration starts a program of its own, because the shared one is
 * configured by the other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Cydarel.Tests
{
    /// <summary>
    /// Job 16: the SOAP production-test commands through the running program. Each test sends its
    /// own config first, so the tests do not depend on each other's order.
    /// </summary>
    public class ProductionTestTests : IClassFixture<ProductionTestTests.Env>
    {
        /// <summary>
        /// One program for the class, its test browser /bin/sleep (process name "sleep") with
        /// "%url%" as arguments, a language catalog in config-files, and a folder for the test files.
        /// </summary>
        public class Env : IDisposable
        {
            /// <summary>
            /// Every test reaches the program through this field, and Env.Dispose kills it after
            /// the last test of the class.
            /// </summary>
            public readonly ProgramFixture P;
            /// <summary>
            /// The folder name comes from a fresh Guid, so files of two runs never mix; the
            /// constructor creates it once the program is ready.
            /// </summary>
            public readonly string Files = Path.Combine(Path.GetTempPath(), "cydarel-pt-" + Guid.NewGuid().ToString("N"));

            public Env()
            {
                // The prepare callback writes into the copied program folder before the start, so
                // the program reads these config files when it starts; the empty deviceArgs still
                // start the device process, since only null leaves it out.
                P = new ProgramFixture("", "", dir =>
                {
                    // The %url% argument becomes the url given to openui, so openui with url 47
                    // runs "sleep 47", which TestUiIsOpenedAndClosed finds by its command line;
                    // terminate-on-closeui False keeps the program alive after closeui.
                    File.WriteAllText(Path.Combine(dir, "config-files", "obvinor-cfg.xml"),
                        "<obvinor-cfg><production-test-browser><path>/bin/sleep</path><args>%url%</args>" +
                        "<process><name>sleep</name><wait>5000</wait></process></production-test-browser>" +
                        "<preferences><use-single-window>True</use-single-window><terminate-on-closeui>False</terminate-on-closeui></preferences></obvinor-cfg>");
                    // LangCatalogComesFromConfigFiles asks for this file by name and expects
                    // exactly this text back.
                    File.WriteAllText(Path.Combine(dir, "config-files", "lang-fi.xml"), "<catalog lang=\"fi\"><text id=\"ok\">Kunnossa</text></catalog>");
                }).Ready();
                Directory.CreateDirectory(Files);
            }

            /// <summary>
            /// The program is killed before the folder is deleted; a failed delete is swallowed so
            /// that it cannot fail the class.
            /// </summary>
            public void Dispose()
            {
                P.Dispose();
                try
                {
                    Directory.Delete(Files, true);
                }
                catch (Exception)
                {
                }
            }
        }

        readonly ProgramFixture p;
        readonly string files;

        public ProductionTestTests(Env env)
        {
            p = env.P;
            files = env.Files;
        }

        /// <summary>
        /// Answers carry these full paths, so expected urls must be built through F too.
        /// </summary>
        string F(string name)
        {
            return Path.Combine(files, name);
        }

        /// <summary>A config with every element; "abcd" has the checksum 3b39.</summary>
        string Configure()
        {
            // cf.xml and good.bin get the same content, while bad.bin differs in its last byte,
            // which makes getfilelist compute 3b38 for it instead of 3b39.
            File.WriteAllText(F("cf.xml"), "abcd");
            File.WriteAllText(F("good.bin"), "abcd");
            File.WriteAllText(F("bad.bin"), "abce");
            // File.Delete does nothing when the file is absent; removing the log lets
            // TestResultsAndLogAreWritten see only its own lines.
            File.Delete(F("test.log"));
            // The checksum is written three ways (3b39, 3B39 and 0x3b39), and getfilelist reports
            // each as 3b39 in cks_conf, so neither case nor a 0x prefix matters; lang en and font
            // 12 Arial are what LangAndFontAreSet reads back first.
            string config = "<config><cf url=\"" + F("cf.xml") + "\" cks=\"3b39\"/>" +
                "<download url=\"" + F("good.bin") + "\" cks=\"3B39\"/><download url=\"" + F("bad.bin") + "\" cks=\"0x3b39\"/>" +
                "<testlog url=\"" + F("test.log") + "\"/><applog url=\"" + F("app.log") + "\"/><lang id=\"en\"/>" +
                "<font size=\"12\" family=\"Arial\"/><login user=\"op\" passwd=\"pw\"/><chassis id=\"A-123\"/><exe path=\"/bin/true\"/></config>";
            // The text that was sent is returned so that ConfigIsReturnedByGetConfig can compare
            // getconfig's answer with it.
            Ok("config", config);
            return config;
        }

        /// <summary>The element inside Body of an answer; getlang and getlangcatalog answer without an envelope.</summary>
        static XmlElement Answer(string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            // SelectSingleNode yields null for the answers without an envelope, and ?? then takes
            // the root element instead.
            return (XmlElement)doc.SelectSingleNode("/Envelope/Body/*") ?? doc.DocumentElement;
        }

        XmlElement Call(string method)
        {
            return Answer(p.Soap(method));
        }

        /// <summary>
        /// The raw answer is the assertion message, so a failure shows the whole answer; the
        /// command attribute must echo the command's name.
        /// </summary>
        void Ok(string command, string method)
        {
            string text = p.Soap(method);
            var a = Answer(text);
            Assert.True(a.Name == "status" && a.GetAttribute("ok") == "1" && a.GetAttribute("command") == command, text);
        }

        /// <summary>
        /// Static and given the program explicitly, so the fresh program in
        /// CommandsBeforeConfigAnswerNoConfiguration can use it as well; the reason only has to be
        /// contained in the message.
        /// </summary>
        static void Fails(ProgramFixture program, string method, string reason)
        {
            string text = program.Soap(method);
            var a = Answer(text);
            Assert.True(a.GetAttribute("ok") == "0" && a.SelectSingleNode("error/@code").Value == "104", text);
            Assert.Contains(reason, a.SelectSingleNode("error/message").InnerText);
        }

        [Fact]
        public void CommandsBeforeConfigAnswerNoConfiguration()
        {
            // The null prepare leaves the copied folder as built, and no config is ever posted to
            // this program.
            using (var fresh = new ProgramFixture("", "", null).Ready())
            {
                // Every one of these commands must answer with code 104 when no config has been
                // received.
                foreach (string m in new[] { "<getconfig/>", "<getteststatus/>", "<setteststatus testing=\"1\"/>", "<savetestresults file=\"x\"/>",
                    "<appendtestlog>x</appendtestlog>", "<getfile file=\"x\"/>", "<getfilelist/>", "<getlangcatalog file=\"x\"/>", "<getlang/>",
                    "<setlang lang=\"x\"/>", "<getfont/>", "<setfont size=\"1\"/>", "<endtesting/>", "<openui url=\"x\"/>", "<closeui/>" })
                    Fails(fresh, m, "No configuration");
            }
        }

        [Fact]
        public void ConfigIsReturnedByGetConfig()
        {
            string config = Configure();
            var a = Call("<getconfig/>");
            Assert.Equal("config", a.Name);
            // The sent config also goes through XmlDocument, so the program must give back the
            // same elements and attributes in the same order.
            Assert.Equal(Answer("<Envelope><Body>" + config + "</Body></Envelope>").OuterXml, a.OuterXml);
        }

        [Fact]
        public void RejectedConfigLeavesNoConfiguration()
        {
            // The good config is sent first, so the next step also shows that a refused config
            // leaves no configuration in place.
            Configure();
            // Element names are case-sensitive: Config with a capital C is refused.
            Fails(p, "<Config><lang id=\"en\"/></Config>", "Not a config node");
            Fails(p, "<getconfig/>", "No configuration");
            Fails(p, "<config><download url=\"" + F("good.bin") + "\" cks=\"xyz\"/></config>", "Invalid checksum 'xyz'");
            Fails(p, "<getlang/>", "No configuration");
        }

        [Fact]
        public void TestStatusIsSetAndEnded()
        {
            Configure();
            // XmlDocument's OuterXml writes a space before "/>" on empty elements, which the
            // expected strings include.
            Assert.Equal("<teststatus testing=\"0\" done=\"0\" total=\"0\" />", Call("<getteststatus/>").OuterXml);
            Ok("setteststatus", "<setteststatus testing=\"1\" done=\"3\" total=\"10\"/>");
            Assert.Equal("<teststatus testing=\"1\" done=\"3\" total=\"10\" />", Call("<getteststatus/>").OuterXml);
            // endtesting clears only testing; done and total keep their last values, 3 and 10.
            Ok("endtesting", "<endtesting/>");
            Assert.Equal("<teststatus testing=\"0\" done=\"3\" total=\"10\" />", Call("<getteststatus/>").OuterXml);
            Fails(p, "<setteststatus done=\"many\"/>", "Invalid number in attribute \"done\"");
        }

        [Fact]
        public void TestResultsAndLogAreWritten()
        {
            Configure();
            // Only the command's inner XML lands in the file, without the savetestresults element
            // itself.
            Ok("savetestresults", "<savetestresults file=\"" + F("results.xml") + "\"><result id=\"1\">pass</result><result id=\"2\">fail</result></savetestresults>");
            Assert.Equal("<result id=\"1\">pass</result><result id=\"2\">fail</result>", File.ReadAllText(F("results.xml")));
            Ok("appendtestlog", "<appendtestlog>step 1 ok</appendtestlog>");
            // The entity &amp; is logged as &, so the log gets the element's text, and each append
            // adds one line.
            Ok("appendtestlog", "<appendtestlog>step 2 &amp; done</appendtestlog>");
            Assert.Equal(new[] { "step 1 ok", "step 2 & done" }, File.ReadAllLines(F("test.log")));
        }

        [Fact]
        public void GetFileReturnsTheTextEscaped()
        {
            Configure();
            // The characters <, & and the quotes must be escaped in the answer for it to load;
            // InnerText then gives back the original text.
            File.WriteAllText(F("note.txt"), "a < b & \"c\"\nline 2");
            var a = Call("<getfile file=\"" + F("note.txt") + "\"/>");
            Assert.Equal("file", a.Name);
            Assert.Equal(F("note.txt"), a.GetAttribute("name"));
            Assert.Equal("a < b & \"c\"\nline 2", a.InnerText);
            Fails(p, "<getfile file=\"" + F("missing.txt") + "\"/>", "not found");
        }

        [Fact]
        public void FileListHasChecksums()
        {
            Configure();
            // Only the two download entries are listed; the cf file is not among them.
            var files = Call("<getfilelist/>");
            Assert.Equal("filelist", files.Name);
            Assert.Equal(2, files.ChildNodes.Count);
            var good = (XmlElement)files.ChildNodes[0];
            var bad = (XmlElement)files.ChildNodes[1];
            // good.bin matches its configured 3B39, giving ok 1; bad.bin computes 3b38 against
            // 3b39, giving ok 0.
            Assert.Equal(new[] { F("good.bin"), "3b39", "3b39", "1" }, new[] { good.GetAttribute("url"), good.GetAttribute("cks_conf"), good.GetAttribute("cks"), good.GetAttribute("ok") });
            Assert.Equal(new[] { F("bad.bin"), "3b39", "3b38", "0" }, new[] { bad.GetAttribute("url"), bad.GetAttribute("cks_conf"), bad.GetAttribute("cks"), bad.GetAttribute("ok") });
        }

        [Fact]
        public void LangCatalogComesFromConfigFiles()
        {
            Configure();
            // The bare file name is looked up in config-files, and the catalog comes back exactly
            // as Env wrote it.
            Assert.Equal("<catalog lang=\"fi\"><text id=\"ok\">Kunnossa</text></catalog>", Call("<getlangcatalog file=\"lang-fi.xml\"/>").OuterXml);
            Fails(p, "<getlangcatalog file=\"lang-xx.xml\"/>", "Language catalog 'lang-xx.xml' not found");
        }

        [Fact]
        public void LangAndFontAreSet()
        {
            Configure();
            // The starting values are the lang id and the font from Configure's config.
            Assert.Equal("<language lang=\"en\" />", Call("<getlang/>").OuterXml);
            Ok("setlang", "<setlang lang=\"fi\"/>");
            Assert.Equal("<language lang=\"fi\" />", Call("<getlang/>").OuterXml);
            Assert.Equal("<font size=\"12\" family=\"Arial\" />", Call("<getfont/>").OuterXml);
            // A family name that contains a space is kept whole.
            Ok("setfont", "<setfont size=\"14\" family=\"DejaVu Sans\"/>");
            Assert.Equal("<font size=\"14\" family=\"DejaVu Sans\" />", Call("<getfont/>").OuterXml);
        }

        [Fact]
        public void TestUiIsOpenedAndClosed()
        {
            Configure();
            // Only sleep processes whose /proc cmdline is exactly /bin/sleep and 47,
            // NUL-separated, are counted, so other sleep processes on the machine are ignored; a
            // process that exits between listing and reading throws, and the catch drops it.
            Func<Process[]> ui = () => Process.GetProcessesByName("sleep")
                .Where(s => { try { return File.ReadAllText("/proc/" + s.Id + "/cmdline") == "/bin/sleep\0" + "47\0"; } catch (Exception) { return false; } })
                .ToArray();
            try
            {
                Ok("openui", "<openui url=\"47\"/>");
                // Exactly one browser process must be running for this url.
                Assert.Single(ui());
                Ok("closeui", "<closeui/>");
                // Polled for up to five seconds, since the process may still be ending when
                // closeui answers.
                ProgramFixture.WaitFor(() => ui().Length == 0, 5000, "UI process gone");
                // A second closeui with no UI open must still answer ok.
                Ok("closeui", "<closeui/>");
                // The pause leaves time for a termination, if one were coming, to happen before
                // HasExited is checked.
                System.Threading.Thread.Sleep(500);
                Assert.False(p.Program.HasExited, "terminate-on-closeui is off");
            }
            finally
            {
                // Kills any browser that a failed step left behind, so it cannot be counted by a
                // later run.
                foreach (var s in ui())
                    s.Kill();
            }
        }
    }
}
