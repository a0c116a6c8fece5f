using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Cydarel.Tests
{
    /// <summary>
    /// Uses the program's windows on the test display as a person would, through xdotool; trayer
    /// hosts the tray icon at the top right corner.
    /// </summary>
    public static class Desktop
    {
        static Process trayer;

        static string XDo(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text.Trim();
            }
        }

        public static void StartTray()
        {
            if (trayer != null && !trayer.HasExited)
                return;
            trayer = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype request --height 24 --SetDockType false") { UseShellExecute = false });
            ProgramFixture.WaitFor(() => Windows("^panel$").Length > 0, 10000, "tray");
        }

        /// <summary>Ids of the visible windows whose name matches the pattern.</summary>
        public static string[] Windows(string pattern)
        {
            return XDo("search --onlyvisible --name \"" + pattern + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string WaitWindow(string pattern, int ms = 15000)
        {
            string id = null;
            ProgramFixture.WaitFor(() => (id = Windows(pattern).LastOrDefault()) != null, ms, "window " + pattern);
            return id;
        }

        /// <summary>Answers the dialog with keys, e.g. "Return" for its first button, "Tab Return" for the second.</summary>
        public static void Answer(string pattern, string keys)
        {
            string id = WaitWindow(pattern);
            // a key that comes before the dialog takes input is lost: again until it closes
            for (int i = 0; Windows(pattern).Contains(id); i++)
            {
                if (i == 5)
                    throw new TimeoutException("Dialog " + pattern + " stays");
                XDo("windowfocus --sync " + id);
                Thread.Sleep(300);
                XDo("key " + keys);
                Thread.Sleep(700);
            }
        }

        static int[] Geometry(string id)
        {
            // "X=..\nY=..\nWIDTH=..\nHEIGHT=.."
            return XDo("getwindowgeometry --shell " + id).Split('\n')
                .Where(l => l.Contains("=") && !l.StartsWith("WINDOW") && !l.StartsWith("SCREEN"))
                .Select(l => int.Parse(l.Split('=')[1])).ToArray();
        }

        /// <summary>Clicks the tray icon: 1 left, 3 right.</summary>
        public static void ClickIcon(int button)
        {
            string[] size = XDo("getdisplaygeometry").Split(' ');
            XDo(string.Format("mousemove {0} 12 click {1}", int.Parse(size[0]) - 12, button));
        }

        /// <summary>
        /// Chooses from the tray menu: 0 Connect, 1 Disconnect, 2 PowerUp connect, 3 About, 4 Exit;
        /// with sub, the entry of the Connect menu (ports, then Autodetect, then Reconnect).
        /// </summary>
        public static void Menu(int item, int sub = -1)
        {
            ClickIcon(3);
            string menu = WaitWindow("^Menu PopUp$");
            int[] g = Geometry(menu);
            XDo(string.Format("mousemove {0} {1}", g[0] + 30, g[1] + 12 + 19 * item));
            if (sub < 0)
            {
                XDo("click 1");
                return;
            }
            string submenu = null;
            ProgramFixture.WaitFor(() => (submenu = Windows("^Menu PopUp$").FirstOrDefault(w => w != menu)) != null, 5000, "submenu");
            int[] s = Geometry(submenu);
            XDo(string.Format("mousemove {0} {1} click 1", s[0] + 30, s[1] + 12 + 19 * sub));
        }
    }
}
