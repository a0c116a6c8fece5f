/*
 * Starts a separate program for each test, each with its own options, prepared files or device
 * process. The tests then check the results through the desktop (tray icon, menu and dialogs via
 * Desktop), the log, the files in the copied program folder and the SOAP answers. Tests that
 * expect a dialog at start answer it before any Ready, because Ready is not meant for programs
 * that stop at a dialog. The last test uses ObvinorCfg directly, with no program, to check how a
 * configuration file is read and saved.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Cydarel.Tests
{
    /// <summary>Start options, the start files, the tray and the program's own SOAP commands.</summary>
    public class StartTests
    {
        [Fact]
        public void OptionsTakeEffectTrayShowsStateAndLogIsWritten()
        {
            // The null deviceArgs start no device process, so nothing listens behind COM1.
            using (var p = new ProgramFixture("-n -m -x other-cfg.xml", null, null).Ready())
            {
                // Clicking the icon opens the state window; its title is matched as a regular
                // expression, where " +" and ".*" absorb the spacing and the text between port,
                // connection state and monitoring mode.
                Desktop.ClickIcon(1);
                Desktop.WaitWindow("^Web Server Port: " + p.Port + "MasterID: +NOT Connected .*passive monitoring");
                Assert.True(File.Exists(Path.Combine(p.Folder, "config-files", "other-cfg.xml")));
                // Log opens the file with shared access, because the program is still writing it.
                Assert.Contains("Web server listening on 127.0.0.1:" + p.Port, p.Log());
                Assert.DoesNotContain("ConnectMasterIDThread", p.Log());
            }
        }

        [Fact]
        public void QuestionMarkShowsUsageOnly()
        {
            // No Ready here: with -? the program shows only the usage dialog.
            using (var p = new ProgramFixture("-?", null, null))
            {
                Desktop.Answer("^Cydarel$", "Return");
                // Once the dialog is closed, no server has ever listened and no log exists, so -?
                // stops before both are started.
                Assert.False(ProgramFixture.Connects(p.Port));
                Assert.False(File.Exists(p.LogFile));
            }
        }

        [Fact]
        public void MissingTimeParametersAskAndCreateTheDefaultFile()
        {
            // Deleting the copied timeparameter.xml makes the program ask about it at start.
            using (var p = new ProgramFixture("-n", null, dir => File.Delete(Path.Combine(dir, "timeparameter.xml"))))
            {
                Desktop.Answer("^Cydarel$", "Tab Return");                      // continue? No
                Desktop.Answer("^Problem in configuration file$", "Return");    // create default? Yes
                Desktop.Answer("^Cydarel$", "Return");                          // created
                // Answering this way ends the program and leaves the created default file behind.
                Assert.True(p.Program.WaitForExit(10000));
                var doc = new XmlDocument();
                doc.Load(Path.Combine(p.Folder, "timeparameter.xml"));
                Assert.NotNull(doc.SelectSingleNode("/time_parameters/time_parameter[@class='default']/comment"));
                // The value comes from the created default file, not from the fast copy that was
                // deleted.
                Assert.Equal("22000", doc.SelectSingleNode("//time_parameter[@class='default']/thread/port_open_ms").InnerText);
            }
        }

        [Fact]
        public void BrokenTimeParametersMayContinueWithDefaults()
        {
            // An unclosed root element makes the file fail to parse.
            using (var p = new ProgramFixture("-n", null, dir => File.WriteAllText(Path.Combine(dir, "timeparameter.xml"), "<time_parameters>")))
            {
                Desktop.Answer("^Cydarel$", "Return");                          // continue? Yes
                // Ready is called only after the dialog, once the program has continued with
                // defaults.
                p.Ready();
                Assert.Contains("getversion", p.Soap("<getversion/>"));
            }
        }

        [Fact]
        public void ConfigurationIsReadAndABrokenOneRewritten()
        {
            // A config outside the program folder, given to -x as a full path.
            string custom = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(custom, "<obvinor-cfg version=\"7\"><production-test-browser><path>b</path><args>%url%</args></production-test-browser>" +
                "<preferences><cache-cfg-file>my-cache.xml</cache-cfg-file></preferences></obvinor-cfg>");
            try
            {
                // Its cache-cfg-file names my-cache.xml, and the program creates that file in
                // config-files.
                using (var p = new ProgramFixture("-n -x " + custom, null, null).Ready())
                    Assert.True(File.Exists(Path.Combine(p.Folder, "config-files", "my-cache.xml")));
                // A broken obvinor-cfg.xml is rewritten at start with defaults, which name a
                // chrome.exe browser and use-single-window True.
                using (var p = new ProgramFixture("-n", null, dir => File.WriteAllText(Path.Combine(dir, "config-files", "obvinor-cfg.xml"), "<obvinor-cfg>")).Ready())
                {
                    var doc = new XmlDocument();
                    doc.Load(Path.Combine(p.Folder, "config-files", "obvinor-cfg.xml"));
                    Assert.Contains("chrome.exe", doc.SelectSingleNode("/obvinor-cfg/production-test-browser/path").InnerText);
                    Assert.Equal("True", doc.SelectSingleNode("/obvinor-cfg/preferences/use-single-window").InnerText);
                }
            }
            finally
            {
                File.Delete(custom);
            }
        }

        [Fact]
        public void AboutAndExitFromTheTray()
        {
            using (var p = new ProgramFixture("-n", null, null).Ready())
            {
                // Menu items are chosen by position: item 3 brings up the CydaRel dialog, and item
                // 4 ends the program.
                Desktop.Menu(3);
                Desktop.Answer("^CydaRel$", "Return");
                Desktop.Menu(4);
                Assert.True(p.Program.WaitForExit(10000));
                Assert.Contains("Stopping for good", p.Log());
            }
        }

        [Fact]
        public void TerminateAndCloseuiEndTheProgram()
        {
            using (var p = new ProgramFixture("-n", null, null).Ready())
            {
                // terminate answers ok before the program exits.
                Assert.Contains("ok=\"1\"", p.Soap("<terminate/>"));
                Assert.True(p.Program.WaitForExit(10000));
            }
            using (var p = new ProgramFixture("-n", null, dir => File.WriteAllText(Path.Combine(dir, "config-files", "obvinor-cfg.xml"),
                "<obvinor-cfg><production-test-browser><path>/bin/true</path><args/></production-test-browser>" +
                "<preferences><terminate-on-closeui>True</terminate-on-closeui></preferences></obvinor-cfg>")).Ready())
            {
                // An empty config element is accepted, and closeui needs it, since without a
                // config closeui only answers No configuration.
                Assert.Contains("ok=\"1\"", p.Soap("<config/>"));
                Assert.Contains("ok=\"1\"", p.Soap("<closeui/>"));
                Assert.True(p.Program.WaitForExit(10000));
            }
        }

        [Fact]
        public void PortOptionAndAutodetect()
        {
            // With -c5 alone the program logs its connect attempt, yet checkconnection still
            // reports ok 0; adding -a finds the device on COM1, which ProgramFixture's environment
            // maps to the device's port.
            using (var p = new ProgramFixture("-c5", "", null).Ready())
            {
                ProgramFixture.WaitFor(() => p.Log().Contains("_ppp.Init returns"), 30000, "connect attempt");
                Assert.Contains("<connection ok=\"0\"", p.Soap("<checkconnection/>"));
            }
            using (var p = new ProgramFixture("-c5 -a", "", null).Connected())
                Assert.Contains("Init returns COM1", p.Log());
        }

        [Fact]
        public void ProgramCommandsAndErrorAnswers()
        {
            using (var p = new ProgramFixture("-n", null, null).Ready())
            {
                // The answer must carry the version of the assembly holding M2Main that the tests
                // were built against.
                Assert.Contains("command=\"getversion\">Cydarel v " + typeof(M2Main).Assembly.GetName().Version, p.Soap("<getversion/>"));
                Assert.Contains("computername=\"" + Environment.MachineName + "\"", p.Soap("<getclient/>"));
                Assert.Contains(">False</status>", p.Soap("<singlewindow>false</singlewindow>"));
                // The answer is False both with a value of false and without any value.
                Assert.Contains(">False</status>", p.Soap("<singlewindow/>"));
                // An unknown command gets code 103, and the message shows its name in lower case.
                Assert.Contains("<error code=\"103\"><message>Unknown SOAP command! nosuch", p.Soap("<NoSuch/>"));
                // A body that is not XML still gets an answer, with ok 0.
                Assert.Contains("ok=\"0\"", p.Post("/obvinorsoapserver", "not xml").Text);
                Assert.Contains("SOAP Body missing", p.Post("/obvinorsoapserver", "<Envelope><Head/></Envelope>").Text);
            }
        }

        [Fact]
        public void ConfigurationKeepsThePreferencesWhenSavedOrIncomplete()
        {
            string f = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(f, "<obvinor-cfg><production-test-browser><path>b</path><args>%url%</args></production-test-browser><preferences>" +
                    "<use-single-window>False</use-single-window><terminate-on-closeui>True</terminate-on-closeui><cache-cfg-file>c.xml</cache-cfg-file></preferences></obvinor-cfg>");
                // One load and save followed by a fresh load must keep all three preferences as
                // written.
                new ObvinorCfg(f).SaveXml(f);
                var cfg = new ObvinorCfg(f);
                Assert.Equal(new object[] { false, true, "c.xml" }, new object[] { cfg.UseSingleWindow, cfg.TerminateOnCloseui, cfg.CacheCfgFile });

                // This file has no args element and sets only one preference.
                string noArgs = "<obvinor-cfg><production-test-browser><path>b</path><process><name>b</name></process></production-test-browser>" +
                    "<preferences><terminate-on-closeui>True</terminate-on-closeui></preferences></obvinor-cfg>";
                File.WriteAllText(f, noArgs);
                // Merely loading an incomplete file must leave it unchanged on disk, character for
                // character.
                new ObvinorCfg(f);
                Assert.Equal(noArgs, File.ReadAllText(f));
            }
            finally
            {
                File.Delete(f);
            }
        }
    }
}
