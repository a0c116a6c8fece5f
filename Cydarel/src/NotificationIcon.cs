/*
 * Shows the application as a tray icon whose image and context menu follow the connection state,
 * and turns menu clicks into calls on M2Main. The constructor captures the creating thread's
 * dispatcher. UpdateUI, called from M2Main's connection-state handler, passes through that
 * dispatcher into UpdateUIInfo, which picks one of three set-visibility methods. Connect items set
 * M2Main's port and autodetect fields and start M2Main.ConnectMasterIDThread on a new thread,
 * while Disconnect goes through M2Main.DoDisconnect. The setters address menu entries by position,
 * so the order built in InitializeMenu must be kept.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Windows.Threading;
using PppNet;
using log4net;

namespace Cydarel
{
    /// <summary>
    /// To minimize program to windows tray, right click adds menu
    /// Display also connection status informations, connection commands, takes care of application exit
    /// </summary>
    public sealed class NotificationIcon : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NotificationIcon));

        private NotifyIcon _notifyIcon;
        private ContextMenu _notificationMenu;
        /// <summary>
        /// Icon(string) opens the file relative to the process's current directory, so constructing
        /// this class throws if any of the three .ico files is not found there.
        /// </summary>
        private Icon _iconDisconnected = new Icon("M2iconNotConnected.ico");
        private Icon _iconConnecting = new Icon("M2iconConnecting.ico");
        private Icon _iconConnected = new Icon("M2icon.ico");
        private const string AUTODETECT_STR = "Autodetect";
        private const string RECONNECT_STR = "Reconnect";
        /// <summary>
        /// Text of the last Connect submenu item clicked. It is handed to M2Main.ComPort unchanged,
        /// so it may hold a port name, the Autodetect text or a Reconnect text.
        /// </summary>
        private string connectDevice;

        // Must Invoke this from non-UI thread for UI updates
        private Dispatcher dispatcher;
        public Dispatcher Dispatcher { get { return dispatcher; } }

        private delegate void DisposeDelegate();

        public NotificationIcon()
        {
            // Captures the thread running the constructor. M2Main builds this object in Main
            // before Application.Run, so later UI updates are sent back to that thread.
            dispatcher = Dispatcher.CurrentDispatcher;

            _notifyIcon = new NotifyIcon();

            _notificationMenu = new ContextMenu(InitializeMenu());
            // The port submenu is brought up to date each time the menu opens, so ports plugged in
            // or removed after start are shown.
            _notificationMenu.Popup += new EventHandler(_notificationMenu_Popup);

            _notifyIcon.Icon = _iconDisconnected;
            _notifyIcon.ContextMenu = _notificationMenu;
            _notifyIcon.Visible = true;
            _notifyIcon.Text = "Cydarel:\nLeft click the icon for more information!";
            _notifyIcon.MouseClick += _notifyIcon_MouseClick;
            _notifyIcon.BalloonTipText = "moro";
        }

        /// <summary>
        /// Updates menu containing ports, adds RECONNECT_STR with last used port if there is one
        /// http://stackoverflow.com/questions/736258/enumerate-serial-ports-in-a-system-in-c-sharp
        /// https://social.msdn.microsoft.com/Forums/vstudio/en-US/3b9e06d1-912f-4dad-b87d-6639607f04ab/my-contextmenu-letme-type-string-in-menu-when-menu-is-closed?forum=winforms
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _notificationMenu_Popup(object sender, EventArgs e)
        {
            // remove unplugged devices
            List<string> comport_names = PppMC.GetComPortList();
            List<MenuItem> removeMenuItems = new List<MenuItem>();
            // Every item whose text is not a current port name is removed. This also drops the
            // Autodetect and Reconnect entries added on the previous opening; they are appended
            // again below so they stay last. Example: [COM1, COM3, Autodetect, Reconnect COM1]
            // with ports now COM3 and COM4 becomes [COM3], then [COM3, COM4, Autodetect, Reconnect
            // ...].
            foreach (MenuItem mi in _notificationMenu.MenuItems[0].MenuItems)
            {
                bool found = false;

                string com_port = mi.Text;
                foreach (string comport in comport_names)
                {
                    if (comport == com_port)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) removeMenuItems.Add(mi);
            }
            foreach (MenuItem mi in removeMenuItems)
            {
                _notificationMenu.MenuItems[0].MenuItems.Remove(mi);
            }
            // add plugged in devices
            foreach (string comport in comport_names)
            {
                // Only ports not already listed are added, so existing items keep their place.
                bool found = false;
                foreach (MenuItem mi in _notificationMenu.MenuItems[0].MenuItems)
                {
                    string com_port = mi.Text;
                    if (com_port == comport)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    _notificationMenu.MenuItems[0].MenuItems.Add(new MenuItem(comport, new EventHandler(menuConnectClick)));
                }
            }
            _notificationMenu.MenuItems[0].MenuItems.Add(new MenuItem(AUTODETECT_STR, new EventHandler(menuConnectClick)));

            // The Reconnect entry appears only once PppMC has a last used port; its text is
            // "Reconnect " followed by that port.
            if (!String.IsNullOrEmpty(PppMC.LastUsedCom))
            {
                _notificationMenu.MenuItems[0].MenuItems.Add(new MenuItem(
                    string.Format("{0} {1}", RECONNECT_STR, PppMC.LastUsedCom), new EventHandler(menuConnectClick)));
            }

            // make sure power up -checkbox is corrent
            _notifyIcon.ContextMenu.MenuItems[2].Checked = M2Main.UsePowerUpConnect;
        }

        public void Close()
        {
            // Dispose runs on the dispatcher thread and Invoke waits for it. As a result, the tray
            // icon is removed before StopApplication exits or restarts the process.
            dispatcher.Invoke(new DisposeDelegate(Dispose), null);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each field is set to null after disposal, so a second call does nothing. The null checks
        /// in setUIVisibilityDisconnected and ShowConnectionInfo also skip work on a closed icon.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                if (_iconConnected != null)
                {
                    _iconConnected.Dispose();
                    _iconConnected = null;
                }
                if (_iconConnecting != null)
                {
                    _iconConnecting.Dispose();
                    _iconConnecting = null;
                }
                if (_iconDisconnected != null)
                {
                    _iconDisconnected.Dispose();
                    _iconDisconnected = null;
                }
                if (_notificationMenu != null)
                {
                    _notificationMenu.Dispose();
                    _notificationMenu = null;
                }
            }
        }

        private MenuItem[] InitializeMenu()
        {
            List<string> comport_names = PppMC.GetComPortList();
            // One slot beyond the port count holds the Autodetect entry at the end; with no ports
            // found, the submenu holds only Autodetect.
            MenuItem[] comport_list = new MenuItem[comport_names.Count + 1];
            for (int i = 0; i < comport_names.Count; i++)
            {
                comport_list[i] = new MenuItem(comport_names[i], new EventHandler(menuConnectClick));
            }
            comport_list[comport_names.Count] = new MenuItem(AUTODETECT_STR, new EventHandler(menuConnectClick));
           
            // Other methods use these positions: 0 Connect, 1 Disconnect, 2 PowerUp connect, 4
            // Exit.
            MenuItem[] menu = new MenuItem[] {
                new MenuItem("Connect", comport_list),
                new MenuItem("Disconnect", new EventHandler(menuDisconnectClick)),
                new MenuItem("PowerUp connect", new EventHandler(menuPowerUpClick)),                
                new MenuItem("About", new EventHandler(menuAboutClick)),
                new MenuItem("Exit", new EventHandler(menuExitClick))
            };
            // The icon starts in the disconnected state, so Disconnect has nothing to act on yet.
            menu[1].Enabled = false;
            return menu;
        }

        void _notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowConnectionInfo(false);
            }
        }

        private void menuConnectClick(object sender, EventArgs e)
        {
            // The field is read once into a local because a finishing worker sets
            // M2Main.ConnectionThread to null. A live thread means a connect or disconnect is
            // still running, so no second one is started.
            Thread worker = M2Main.ConnectionThread;
            if (worker != null && worker.IsAlive)
            {
                PopupMessage.Show("Connection already in progress", "Cydarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MenuItem menuitem = (MenuItem)sender;
            connectDevice = menuitem.Text;

            // Autodetect is set on every click, so choosing a named port after Autodetect turns it
            // off again.
            if (menuitem.Text == AUTODETECT_STR) M2Main.Autodetect = true;
            else M2Main.Autodetect = false;
                      
            // With this cleared, connect errors from the worker show as popups and state changes
            // show the balloon.
            M2Main.ConnectedFromSoap = false;
            M2Main.ComPort = connectDevice;

            M2Main.ConnectionThread = new Thread(M2Main.ConnectMasterIDThread);
            M2Main.ConnectionThread.Name = "M2Main:ConnectMasterIDThread";
            M2Main.ConnectionThread.Start();
        }

        private void menuDisconnectClick(Object sender, EventArgs e)
        {
            // With this cleared, DoDisconnect tells the user by popup when a worker is still
            // running.
            M2Main.ConnectedFromSoap = false;
            M2Main.DoDisconnect();

        }

        private void menuPowerUpClick(Object sender, EventArgs e)
        {
            MenuItem menuitem = sender as MenuItem;
            if (menuitem != null)
            {
                menuitem.Checked = !menuitem.Checked;
                // The next ConnectMasterIDThread reads this flag and clears it after one attempt.
                // setUIVisibilityConnected also clears it and unchecks the item.
                M2Main.UsePowerUpConnect = menuitem.Checked;
                if (M2Main.UsePowerUpConnect)
                {
                    // The instruction balloon stays for 5000 ms.
                    ShowConnectionInfo("POWER OFF the MasterID and select Connect from menu!", 5000);
                }
            }
        }

        private void singleWindowTestClick(Object sender, EventArgs e)
        {
            MenuItem menuitem = sender as MenuItem;
            if (menuitem != null)
            {
                menuitem.Checked = !menuitem.Checked;
                Ppp.UseSingleWindow = menuitem.Checked;
            }
        }

        private void menuAboutClick(Object sender, EventArgs e)
        {
            PopupMessage.Show(M2Main.ProgNameAndVersion + Environment.NewLine + Environment.NewLine + 
                "Configuration version : " + M2Main.Cfg.Version + Environment.NewLine + Environment.NewLine +
                "© Brametia 2013 - 2020", "CydaRel");

        }

        private void menuExitClick(Object sender, EventArgs e)
        {
            M2Main.StopApplication(false);
        }

        private void setUIVisibilityConnected()
        {
            // Connect and PowerUp connect are disabled while connected, so a new connect can only
            // follow a disconnect.
            _notifyIcon.ContextMenu.MenuItems[0].Enabled = false;
            _notifyIcon.ContextMenu.MenuItems[1].Enabled = true;
            M2Main.UsePowerUpConnect = false;
            _notifyIcon.ContextMenu.MenuItems[2].Checked = M2Main.UsePowerUpConnect;
            _notifyIcon.ContextMenu.MenuItems[2].Enabled = false;
            _notifyIcon.ContextMenu.MenuItems[4].Enabled = true;
            _notifyIcon.Icon = _iconConnected;
        }

        private void setUIVisibilityConnecting()
        {
            // Used for both connecting and disconnecting: neither Connect nor Disconnect can be
            // chosen until the state settles.
            _notifyIcon.ContextMenu.MenuItems[0].Enabled = false;
            _notifyIcon.ContextMenu.MenuItems[1].Enabled = false;
            _notifyIcon.ContextMenu.MenuItems[2].Enabled = false;
            _notifyIcon.ContextMenu.MenuItems[4].Enabled = true;
            _notifyIcon.Icon = _iconConnecting;
        }

        private void setUIVisibilityDisconnected()
        {
            // The null check matters because a state change may arrive after Close has disposed
            // the icon and menu.
            if (_notifyIcon != null && _notifyIcon.ContextMenu != null)
            {
                _notifyIcon.ContextMenu.MenuItems[0].Enabled = true;
                _notifyIcon.ContextMenu.MenuItems[1].Enabled = false;
                _notifyIcon.ContextMenu.MenuItems[2].Enabled = true;
                _notifyIcon.Icon = _iconDisconnected;
            }
        }

        public void ShowConnectionInfo(bool forceConnected)
        {
            // Balloon time in milliseconds. It is raised to 10000 in the power-up case so the user
            // has time to switch the device on.
            int displayTime = 1000;
            string info = "Web Server Port: " + M2Main.HttpServerPort + "\nMasterID:";
            bool connected = M2Main.ConnectionMonitor.IsConnected || forceConnected;

            // Only the first matching state is shown, and a download is reported even while the
            // link is also connected. Example: with port 49555 and a connected link the text reads
            // "Web Server Port: 49555\nMasterID: Connected " followed by the last used port.
            if (M2Main.Downloading)
            {
                info += " Downloading " + M2Main.Ppp.DownloadedBytes + "/" +
                M2Main.Ppp.DownloadFileSize + " bytes ";
            }
            else if (M2Main.Ppp.IsConnected)
            {
                info += " Connected " + PppNet.PppMC.LastUsedCom + " ";
            }
            else if (M2Main.Ppp.IsConnecting)
            {
                info += " Connecting ";
                if (M2Main.UsePowerUpConnect)
                {
                    info += "- POWER UP the MasterID ";
                    displayTime = 10000;
                }
            }
            else if (M2Main.Ppp.IsDisconnecting)
            {
                info += " Disconnecting ";
            }
            else
            {
                info += " NOT Connected ";
            }
            // This suffix appears when -m was given on the command line.
            info += M2Main.IsMonitoringDisabled ? " (passive monitoring)" : "";

            ShowConnectionInfo(info, displayTime);
        }

        public void ShowConnectionInfo(String balloontext, int timeout)
        {
            string title = M2Main.ProgNameAndVersion;
            if (_notifyIcon != null)
            {
                _notifyIcon.ShowBalloonTip(timeout, title, balloontext, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// The download fields are passed as false and zero. The call blocks until UpdateUIInfo has
        /// run on the dispatcher thread.
        /// </summary>
        public void UpdateUI(bool connected, bool connecting, bool disconnecting, bool showInfo)
        {
            UpdateUI(connected, connecting, disconnecting, showInfo, false, 0, 0);
        }

        /// <summary>
        /// All values travel as one object because the delegate given to Dispatcher.Invoke takes a
        /// single argument.
        /// </summary>
        private class UIUpdateArgs
        {
            private bool connected;
            public bool Connected { get { return connected; } }
            private bool connecting;
            public bool Connecting { get { return connecting; } }
            private bool disconnecting;
            public bool Disconnecting { get { return disconnecting; } }
            private bool showInfo;
            public bool ShowInfo { get { return showInfo; } }
            private bool downloading;
            public bool Downloading { get { return downloading; } }
            private int dlBytes;
            public int DlBytes { get { return dlBytes; } }
            private int dlTotal;
            public int DlTotal { get { return dlTotal; } }
            public UIUpdateArgs(bool connected, bool connecting, bool disconnecting, bool showInfo,
                bool downloading, int dlBytes, int dlTotal)
            {
                this.connected = connected;
                this.connecting = connecting;
                this.disconnecting = disconnecting;
                this.showInfo = showInfo;
                this.downloading = downloading;
                this.dlBytes = dlBytes;
                this.dlTotal = dlTotal;
            }
            
        }
        private delegate void UpdateUIInfoDelegate(UIUpdateArgs args);
        private void UpdateUI(bool connected, bool connecting, bool disconnecting, bool showInfo,
            bool downloading, int dlBytes, int dlTotal)
        {
            UIUpdateArgs args = new UIUpdateArgs(connected, connecting, disconnecting, showInfo,
                downloading, dlBytes, dlTotal);
            // Invoke is synchronous, so the state-change handler in M2Main waits here until the
            // menu and icon are updated.
            dispatcher.Invoke(new UpdateUIInfoDelegate(UpdateUIInfo), args);
        }
        private void UpdateUIInfo(UIUpdateArgs args)
        {
            // Connected takes priority over the other flags. Connecting and disconnecting share
            // one look, and anything else counts as disconnected.
            if (args.Connected)
            {
                setUIVisibilityConnected();
            }
            else if (args.Connecting || args.Disconnecting)
            {
                setUIVisibilityConnecting();
            }
            else
            {
                setUIVisibilityDisconnected();
            }

            // M2Main passes the inverse of ConnectedFromSoap here, so the balloon is left out
            // while that flag is true.
            if (args.ShowInfo)
            {
                ShowConnectionInfo(false);
            }
        }
    }
}
