/*
 * Runs a tray icon that shows the service's status and offers start, stop, restart, log viewing
 * and exit from its menu. A one-second timer refreshes the status, swaps the icon and updates
 * which menu items are enabled. The menu is rebuilt every time it opens, and each rebuild rescans
 * the plugin folders for log directories. Service commands run through ACMServiceDelegate's
 * elevated child process rather than here, so their effect appears only at later timer ticks. Each
 * selected log file opens in a PreviewLogsWindow.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using VideoOS.ACMServer.TrayController.LogWindow;
using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VideoOS.ACMServer.TrayController
{
    public class ViewManager : ApplicationContext
    {
        private readonly IContainer _components;
        private readonly NotifyIcon _notifyIcon;
        private readonly ACMServiceManager _acmServiceManager;
        /// <summary>
        /// This is a Windows Forms timer, so Timer_Tick runs on the UI thread and can touch the
        /// icon and menu items directly.
        /// </summary>
        Timer _timer = new Timer();
        /// <summary>
        /// These item fields stay null until the menu first opens, and EnableDisableStartStopItems
        /// checks for that.
        /// </summary>
        ToolStripItem _statusToolStripItem;
        ToolStripMenuItem _startACMServiceMenuItem;
        ToolStripMenuItem _stopACMServiceMenuItem;
        ToolStripMenuItem _exitMenuItem;
        ToolStripMenuItem _restartACMServiceMenuItem;
        ToolStripMenuItem ViewACMServerLogs;
        String ProgramDataFolder;
        String ACMServerLogsFolderPath;
        /// <summary>
        /// FindAllPlugins fills these lists together: each plugin's folder name, its logs folder
        /// path and its menu item.
        /// </summary>
        List<String> allPluginNames = new List<String>();
        List<ToolStripMenuItem> allPluginMenuItems = new List<ToolStripMenuItem>();
        List<String> allPluginFolderPaths = new List<String>();
        public ViewManager()
        {
            _acmServiceManager = new ACMServiceManager();
            _acmServiceManager.Refresh();
            _components = new Container();

            _timer.Tick += Timer_Tick;
            _timer.Interval = 1000;
            _timer.Enabled = true;

            _notifyIcon = new NotifyIcon(_components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = GetCurrentIcon(),
                Visible = true,
            };
            // No items are created here; ContextMenuStripOpening fills the empty strip each time
            // it opens.
            _notifyIcon.ContextMenuStrip.Opening += this.ContextMenuStripOpening;
            _notifyIcon.MouseUp += NotifyIconOnMouse;
            FindAllPlugins();
        }

        /// <summary>
        /// Clears the three plugin lists and rebuilds them from the plugin folder, so each call
        /// reflects the folders present at that moment.
        /// </summary>
        private void FindAllPlugins()
        {
            
            ProgramDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            ACMServerLogsFolderPath = Path.Combine(ProgramDataFolder, "VideoOS", "ServiceHost", "logs");
            allPluginNames.Clear();
            allPluginFolderPaths.Clear();
            allPluginMenuItems.Clear();
            String PluginName;
            String pluginsFolderPath = Path.Combine(ProgramDataFolder, "VideoOS", "ServiceHost", "Services", "VideoOSACMServerService", "Plugins");
            // Only subfolders whose names end in AcmServerPlugin count. A missing Plugins folder
            // gives an empty array instead of an exception.
            String[] allPlugins = Directory.Exists(pluginsFolderPath) ? Directory.GetDirectories(pluginsFolderPath, "*AcmServerPlugin") : new String[0];
            foreach (string dirPath in allPlugins)
            {
                PluginName= Path.GetFileName(dirPath);
                
                // A plugin without a logs subfolder gets no menu item, and a repeated name is
                // added only once.
                if (Directory.Exists(Path.Combine(dirPath, "logs")) && !allPluginNames.Contains(PluginName))
                {
                    allPluginNames.Add(PluginName);
                    // Declaring the path inside the loop gives each click handler its own captured
                    // folder path.
                    String folderPath = Path.Combine(dirPath, "logs");
                    allPluginFolderPaths.Add(folderPath);
                    // Removes the suffix to build the label. For example, a folder named
                    // FooAcmServerPlugin gives the item "View Foo logs".
                    PluginName = PluginName.Replace("AcmServerPlugin", "");
                    ToolStripMenuItem stripMenuItem = new ToolStripMenuItem("View " + PluginName + " logs");
                    stripMenuItem.Click += new EventHandler((currSender, args) => ShowPluginLogsClick(currSender, args, folderPath)); 
                    allPluginMenuItems.Add(stripMenuItem);
                }
            }
        }

        /// <summary>
        /// The Start and Stop items share this handler. It decides from the current status, not
        /// from which item was clicked: Running means stop, and anything else means start.
        /// </summary>
        private void StartStopItemClick(object sender, EventArgs e)
        {
            if(_acmServiceManager.ServiceStatus() == ServiceControllerStatus.Running)
            {
                ACMServiceDelegate.StopService();
            }
            else {
                ACMServiceDelegate.StartService();
            }

        }
        /// <summary>
        /// The replaced icon is disposed only after the new one is assigned, which frees its handle
        /// once the tray no longer shows it.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _acmServiceManager.Refresh();
            var previousIcon = _notifyIcon.Icon;
            _notifyIcon.Icon = GetCurrentIcon();
            previousIcon?.Dispose();
            EnableDisableStartStopItems();
            Console.WriteLine("Checked server status, it is: " + _acmServiceManager.ServiceStatus().ToString());
        }


        /// <summary>
        /// A null status (service missing) and statuses such as Paused fall through to the Unknown
        /// icon.
        /// </summary>
        private Icon GetCurrentIcon()
        {
            switch (_acmServiceManager.ServiceStatus())
            {
                case ServiceControllerStatus.Stopped:
                    return Properties.Resources.ACM_Server_Manager_Stopped;
                case ServiceControllerStatus.StopPending:
                    return Properties.Resources.ACM_Server_Manager_Stopping;
                case ServiceControllerStatus.Running:
                    return Properties.Resources.ACM_Server_Manager_Running;
                case ServiceControllerStatus.StartPending:
                    return Properties.Resources.ACM_Server_Manager_Starting;
            }
            return Properties.Resources.ACM_Server_Manager_Unknown;
        }

        /// <summary>
        /// When the service is not running, Restart simply starts it.
        /// </summary>
        private void RestartItemClick(object sender, EventArgs e)
        {
            if (_acmServiceManager.ServiceStatus() == ServiceControllerStatus.Running)
            {
                ACMServiceDelegate.RestartService();
            }
            else
            {
                ACMServiceDelegate.StartService();
            }

        }

        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            if (eventHandler != null) { item.Click += eventHandler; }
            return item;
        }

        /// <summary>
        /// Disposing the NotifyIcon removes it from the tray right away, and Application.Exit then
        /// ends Application.Run in Main.
        /// </summary>
        private void ExitItemClick(object sender, EventArgs e)
        {
            _notifyIcon.Dispose();
            _notifyIcon.Icon = null;
            Application.Exit();
        }

        /// <summary>
        /// The dialog result is ignored: on cancel FileNames is empty, so nothing opens. Each
        /// selected file gets its own modeless window centred on the screen.
        /// </summary>
        private void ShowACMLogsClick(object sender, EventArgs e)
        {
            OpenFileDialog OpenFileDialog = new OpenFileDialog();
            OpenFileDialog.Filter = "Log Files|*.log|All files (*.*)|*.*";
            OpenFileDialog.FilterIndex = 1;
            OpenFileDialog.Multiselect = true;
            OpenFileDialog.InitialDirectory = ACMServerLogsFolderPath;
            OpenFileDialog.ShowDialog();
            
            if (OpenFileDialog.FileNames.Length > 0) { 
                foreach(var file in OpenFileDialog.FileNames)
                {
                    var LogViewer = new PreviewLogsWindow(file);
                    LogViewer.Closing += (arg1, arg2) => LogViewer = null;
                    LogViewer.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    LogViewer.Show();
                }
            }
        }

        /// <summary>
        /// Works like ShowACMLogsClick, except that filePath holds a plugin's logs folder, which
        /// the dialog opens in.
        /// </summary>
        private void ShowPluginLogsClick(object sender, EventArgs e, String filePath)
        {
            Console.WriteLine(filePath);
            OpenFileDialog OpenFileDialog = new OpenFileDialog();
            OpenFileDialog.Filter = "Log Files|*.log|All files (*.*)|*.*";
            OpenFileDialog.FilterIndex = 1;
            OpenFileDialog.Multiselect = true;
            OpenFileDialog.InitialDirectory = filePath;
            OpenFileDialog.ShowDialog();

            if (OpenFileDialog.FileNames.Length > 0)
            {
                foreach (var file in OpenFileDialog.FileNames)
                {
                    var LogViewer = new PreviewLogsWindow(file);
                    LogViewer.Closing += (arg1, arg2) => LogViewer = null;
                    LogViewer.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    LogViewer.Show();
                }
            }
        }

        /// <summary>
        /// By default a NotifyIcon shows its menu only on right click. For a left click, the
        /// non-public ShowContextMenu is invoked by reflection so the menu opens as a right click
        /// would. If that method is not found, the strip is shown at the mouse position instead.
        /// </summary>
        private void NotifyIconOnMouse(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi != null) mi.Invoke(_notifyIcon, null); else _notifyIcon.ContextMenuStrip.Show(Control.MousePosition);
            }
        }

        /// <summary>
        /// Returns early until the menu has been built once, because the timer starts ticking
        /// before any item exists.
        /// </summary>
        private void EnableDisableStartStopItems()
        {

            if (_startACMServiceMenuItem == null
                || _stopACMServiceMenuItem == null
                || _restartACMServiceMenuItem == null
                || _exitMenuItem == null
                || _statusToolStripItem == null)
            { return; }

            // Only Running enables Stop and Restart, and only Stopped enables Start. Pending, null
            // and other statuses disable all three, while Exit stays enabled in every case.
            switch (_acmServiceManager.ServiceStatus())
            {
                case ServiceControllerStatus.Stopped:
                    _startACMServiceMenuItem.Enabled = true;
                    _stopACMServiceMenuItem.Enabled = false;
                    _restartACMServiceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
                case ServiceControllerStatus.StopPending:
                    _startACMServiceMenuItem.Enabled = false;
                    _stopACMServiceMenuItem.Enabled = false;
                    _restartACMServiceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
                case ServiceControllerStatus.Running:
                    _startACMServiceMenuItem.Enabled = false;
                    _stopACMServiceMenuItem.Enabled = true;
                    _restartACMServiceMenuItem.Enabled = true;
                    _exitMenuItem.Enabled = true;
                    break;
                case ServiceControllerStatus.StartPending:
                    _startACMServiceMenuItem.Enabled = false;
                    _stopACMServiceMenuItem.Enabled = false;
                    _restartACMServiceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
                default:
                    _startACMServiceMenuItem.Enabled = false;
                    _stopACMServiceMenuItem.Enabled = false;
                    _restartACMServiceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
            }
            _statusToolStripItem.Text = "Status: " + _acmServiceManager.ServiceStatus().ToString();
        }
        /// <summary>
        /// Rebuilds the whole menu on each opening so the status, version and plugin list are
        /// current.
        /// </summary>
        private void ContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            try
            {
                _notifyIcon.ContextMenuStrip.Items.Clear();
                // This must run before the plugin items are added, because it clears
                // allPluginMenuItems and refills it with new items.
                FindAllPlugins();
                _acmServiceManager.Refresh();
                e.Cancel = false;
                _statusToolStripItem = new ToolStripLabel("Status: " + _acmServiceManager.ServiceStatus().ToString());
                _notifyIcon.ContextMenuStrip.Items.Add(_statusToolStripItem);
                // Reading Version throws if the service assembly is missing, and that exception
                // lands in the catch below.
                _notifyIcon.ContextMenuStrip.Items.Add("Version: " + _acmServiceManager.Version);
                _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                _startACMServiceMenuItem = ToolStripMenuItemWithHandler("Start ACM Server service", this.StartStopItemClick);
                _notifyIcon.ContextMenuStrip.Items.Add(_startACMServiceMenuItem);
                _stopACMServiceMenuItem = ToolStripMenuItemWithHandler("Stop ACM Server service", this.StartStopItemClick);
                _notifyIcon.ContextMenuStrip.Items.Add(_stopACMServiceMenuItem);
                _restartACMServiceMenuItem = ToolStripMenuItemWithHandler("Restart ACM Server service", this.RestartItemClick);
                _notifyIcon.ContextMenuStrip.Items.Add(_restartACMServiceMenuItem);
                _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                ViewACMServerLogs = ToolStripMenuItemWithHandler("View ACM Server logs", this.ShowACMLogsClick);
                _notifyIcon.ContextMenuStrip.Items.Add(ViewACMServerLogs);
                foreach (var item in allPluginMenuItems)
                {
                    _notifyIcon.ContextMenuStrip.Items.Add(item);
                }
                _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                _exitMenuItem = ToolStripMenuItemWithHandler("&Exit", this.ExitItemClick);
                _notifyIcon.ContextMenuStrip.Items.Add(_exitMenuItem);
                // Items 0 and 1 are the status and version lines; disabling them leaves them as
                // read-only text.
                _notifyIcon.ContextMenuStrip.Items[0].Enabled = false;
                _notifyIcon.ContextMenuStrip.Items[1].Enabled = false;
                // Applies the enabled states now instead of waiting for the next timer tick.
                EnableDisableStartStopItems();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Cancelling the opening stops a partly built menu from appearing after a failure.
                e.Cancel = true;
                MessageBox.Show(ex.Message, @"An Error Has Occured", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
