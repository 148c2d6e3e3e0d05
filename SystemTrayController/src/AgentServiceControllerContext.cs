using DGWStatusAgent;
using System;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace SystemTrayController
{
    /// <summary>
    /// Tray-only application context: it owns the notify icon and its menus, listens on the pipe
    /// for gateway status and watches the service through WMI, with no main form.
    /// </summary>
    internal class AgentServiceControllerContext : ApplicationContext
    {
        private NotifyIcon _notifyIcon;
        private MenuItem _gwMenuItem, _primaryGWMenuItem, _secondaryGWMenuItem;
        private MenuItem _logSvcMenuItem, _logLevel1SvcMenuItem, _logLevel2SvcMenuItem, _logLevel3SvcMenuItem;
        private MenuItem _openLogFolderMenuItem;
        private MenuItem _configSvcMenuItem;
        private MenuItem _openConfigFolderMenuItem;
        private MenuItem _applyConfigMenuItem;
        private PipeClient _pipeClient;                         // Pipe Client (IPC)
        private Control _uiControl;                             // Hands events from other threads to the UI thread

        public AgentServiceControllerContext()
        {
            // The handler is registered before Connect so that no message arriving after the
            // listener thread starts is missed.
            _pipeClient = new PipeClient();
            _pipeClient.RegisterIncomingPipeMessageHandler(OnIncomingPipeMessage);

            // Created on the UI thread, so pipe and WMI events can be handed to it.
            _uiControl = new Control();
            _uiControl.CreateControl();

            // Initialize Gateway Type Menu Item(s)
            _gwMenuItem = new MenuItem("Gateways");
            // The gateway entries are disabled because they only display state; their text and
            // check marks are set from pipe messages and service state changes.
            _primaryGWMenuItem = new MenuItem("Primary: ");
            _primaryGWMenuItem.Enabled = false;
            _gwMenuItem.MenuItems.Add(_primaryGWMenuItem);
            _secondaryGWMenuItem = new MenuItem("Secondary: ");
            _secondaryGWMenuItem.Enabled = false;
            _gwMenuItem.MenuItems.Add(_secondaryGWMenuItem);

            // Initialize Log Level Menu Item(s)
            _logSvcMenuItem = new MenuItem("Log", ChangeLogLevel);
            _logLevel1SvcMenuItem = new MenuItem("Level1", ChangeLogLevel);
            _logSvcMenuItem.MenuItems.Add(_logLevel1SvcMenuItem);
            _logLevel2SvcMenuItem = new MenuItem("Level2", ChangeLogLevel);
            _logSvcMenuItem.MenuItems.Add(_logLevel2SvcMenuItem);
            _logLevel3SvcMenuItem = new MenuItem("Level3", ChangeLogLevel);
            _logSvcMenuItem.MenuItems.Add(_logLevel3SvcMenuItem);

            _openLogFolderMenuItem = new MenuItem("Open Log Folder", OnLogFolderMenuItem);
            _logSvcMenuItem.MenuItems.Add(_openLogFolderMenuItem);

            // Initialize Configure Menu Item(s)
            _configSvcMenuItem = new MenuItem("Configuration");

            _openConfigFolderMenuItem = new MenuItem("Open Configuration Folder", OnConfigFolderMenuItem);
            _configSvcMenuItem.MenuItems.Add(_openConfigFolderMenuItem);

            _applyConfigMenuItem = new MenuItem("Apply Configuration", OnApplyConfigMenuItem);
            _configSvcMenuItem.MenuItems.Add(_applyConfigMenuItem);

            // Add Context Menu
            _notifyIcon = new NotifyIcon();
            // The icon is built from the stock application icon at 40x40, so no icon resource is
            // needed.
            _notifyIcon.Icon = new Icon(SystemIcons.Application, 40, 40);
            _notifyIcon.ContextMenu = new ContextMenu(new[] { _gwMenuItem, _logSvcMenuItem, _configSvcMenuItem, new MenuItem("Exit", Exit) });
            _notifyIcon.Text = AgentConstants.AGENTDISPLAYNAME;
            _notifyIcon.Visible = true;

            // The log level menu is checked from the registry before the icon is used, so the
            // current level shows on first open.
            GetLogLevel();

            // Initialize TR Gateway Status Agent Service
            try
            {
                // The status is read once here because the WMI watcher only reports later changes,
                // not the state at startup.
                ServiceController rtaSvcController = new ServiceController(AgentConstants.AGENTSERVICENAME);

                // ServiceController throws InvalidOperationException when the service is not
                // installed; the tray then starts without a status line.
                DisplayServiceInfo(rtaSvcController.Status.ToString());
                rtaSvcController.Close();
                rtaSvcController = null;
            }
            catch (InvalidOperationException )
            {
            }

            MonitorService();

            // Connected last: a running agent sends its current state at once, and it updates the
            // menus and icon built above.
            _pipeClient.Connect();
        }

        /// <summary>
        ///  Monitor  Service State
        /// </summary>
        private void MonitorService()
        {
            // WMI polls every second for changes to this one service; the within interval sets the
            // delay before a state change shows.
            WqlEventQuery wqlEvent = new WqlEventQuery(
                "__InstanceModificationEvent",
                new TimeSpan(00, 00, 01),
                "TargetInstance isa \"Win32_Service\" and TargetInstance.Name like '" + AgentConstants.AGENTSERVICENAME + "'");

            ManagementEventWatcher watcher = new ManagementEventWatcher(wqlEvent);
            watcher.EventArrived += new EventArrivedEventHandler(OnSrvcEvent);
            // The watcher is not kept in a field, and it raises events on a WMI thread; OnSrvcEvent
            // hands them to the UI thread.
            watcher.Start();
        }

        private void OnSrvcEvent(object sender, EventArrivedEventArgs e)
        {
            if (_uiControl.InvokeRequired)
            {
                _uiControl.BeginInvoke(new EventArrivedEventHandler(OnSrvcEvent), sender, e);
                return;
            }
            ManagementBaseObject newEvent = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string state = (string)newEvent["State"];

            // Only the Running and Stopped states are shown, so the pending states in between
            // raise no balloon.
            if (state.Equals("Running") || state.Equals("Stopped"))
            {
                DisplayServiceInfo(state);
            }
        }

        private void DisplayServiceInfo(string msg)
        {
            UpdateNotifyIcon(this, "MNIS Status Agent: ", msg);
            // NotifyIcon.Text is limited to 63 characters; "MNIS Status Agent: " plus the state
            // stays under that.
            _notifyIcon.Text = "MNIS Status Agent: " + msg;
            DefaultMenutDisplays(msg);
        }

        private void DefaultMenutDisplays(string msg)
        {
            // If the Status Agent service is stopped then set the Gateways menu items to default
            if (msg == "Stopped")
            {
                // When the service stops, the menus are reset, because no pipe message will arrive
                // to clear stale gateway states.
                _primaryGWMenuItem.Text = "Primary: ";
                _secondaryGWMenuItem.Text = "Secondary: ";
                _primaryGWMenuItem.Checked = false;
                _secondaryGWMenuItem.Checked = false;
            }
        }

        /// <summary>
        /// 1 = LogLevel 1, 2 = LogLevel 2, 3 = LogLevel 3
        /// Log files are located in "%ProgramData%\Motorola\GARLEVIK Network Interface Service Status Agent\Logs\"
        /// </summary>
        public void ChangeLogLevel(object sender, EventArgs e)
        {
            // Get the Log Level Registry key 
            string FULL_KEY = AgentConstants.LOCALMACHINEROOT + "\\" + AgentConstants.KEYPATH;

            // Set the default value
            byte LogLevelValue = AgentConstants.LOGLEVEL1;

            // Based on the selected menu item set the byte value that needs to be stored in the LogLevel registry key
            MenuItem controlMenu = sender as MenuItem;
            // The switch goes by the menu caption, so renaming a LogLevel item breaks the match
            // and writes level 1 instead.
            switch (controlMenu.Text)
            {
                case "Level1":
                    LogLevelValue = AgentConstants.LOGLEVEL1;
                    break;
                case "Level2":
                    LogLevelValue = AgentConstants.LOGLEVEL2;
                    break;
                case "Level3":
                    LogLevelValue = AgentConstants.LOGLEVEL3;
                    break;
            }

            // Set the LogLevel Registry key value
            try
            {
                // Registry.SetValue with a byte value stores REG_DWORD 1 to 3. Writing under HKLM
                // needs elevation; on failure the menu simply keeps the old check.
                Registry.SetValue(FULL_KEY, AgentConstants.VALUENAME, LogLevelValue);
            }
            catch (Exception) { }

            // Send a custom command to the Status Agent Service to reload the LogLevel
            try
            {
                ServiceController rtaServiceController = new ServiceController(AgentConstants.AGENTSERVICENAME);
                // Custom service commands must be in the range 128 to 255; 128 is the code the
                // service handles as "reload log level".
                rtaServiceController.ExecuteCommand(AgentConstants.LOGGING_LEVEL_UPDATE);
                rtaServiceController.Close();
                rtaServiceController = null;
            }
            catch (InvalidOperationException) { }

            // Get the currently set Log Level from the registry key - Used to display the current log level
            GetLogLevel();
        }


        public void GetLogLevel()
        {
            // Get the Log Level Registry key 
            string FULL_KEY = AgentConstants.LOCALMACHINEROOT + "\\" + AgentConstants.KEYPATH;

            // Get the value for the LogLevel registry key. Default LogLevel is 1
            try
            {
                // Registry.GetValue returns null when the key is missing and the default (1) when
                // only the value is missing, so both cases check Level1.
                object regLogLevelValue = Registry.GetValue(FULL_KEY, AgentConstants.VALUENAME, AgentConstants.LOGLEVEL1);

                if (regLogLevelValue != null)
                {
                    Byte logLevel = Convert.ToByte(regLogLevelValue);

                    // Based on the currently set LogLevel registry key value update the corresponding menu item.
                    switch (logLevel)
                    {
                        case AgentConstants.LOGLEVEL1:
                            _logLevel1SvcMenuItem.Checked = true;
                            _logLevel2SvcMenuItem.Checked = false;
                            _logLevel3SvcMenuItem.Checked = false;
                            break;

                        case AgentConstants.LOGLEVEL2:
                            _logLevel1SvcMenuItem.Checked = false;
                            _logLevel2SvcMenuItem.Checked = true;
                            _logLevel3SvcMenuItem.Checked = false;
                            break;

                        case AgentConstants.LOGLEVEL3:
                            _logLevel1SvcMenuItem.Checked = false;
                            _logLevel2SvcMenuItem.Checked = false;
                            _logLevel3SvcMenuItem.Checked = true;
                            break;

                        // Values other than 1 to 3 leave the check marks as they were.
                        default:
                            break;
                    }
                }
                else
                {
                    // Otherwise, if the required key does not exist then default to LogLevel 1
                    _logLevel1SvcMenuItem.Checked = true;
                    _logLevel2SvcMenuItem.Checked = false;
                    _logLevel3SvcMenuItem.Checked = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void OnLogFolderMenuItem(object sender, EventArgs e)
        {
            // Create Base folder to store log info
            string parentlogfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Paths are built under %ProgramData%; the base folder and then Logs are created, so
            // Explorer never opens a missing folder.
            parentlogfolder += AgentConstants.DEFAULT_SERVICE_DIRECTORY;

            // Create Base folder if it does not exist
            if (!Directory.Exists(parentlogfolder))
            {
                Directory.CreateDirectory(parentlogfolder);
            }

            // Create Logs folder to store log info
            string logfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            logfolder += AgentConstants.DEFAULT_LOG_OUTPUT_DIRECTORY;

            // Create Logs folder if it does not exist
            if (!Directory.Exists(logfolder))
            {
                Directory.CreateDirectory(logfolder);
            }

            // Open Logs folder
            Process.Start(logfolder);
        }

        private void OnConfigFolderMenuItem(object sender, EventArgs e)
        {
            // Create Base folder to store config info
            string parentcfgfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            parentcfgfolder += AgentConstants.DEFAULT_SERVICE_DIRECTORY;


            // Create Base folder if it does not exist
            if (!Directory.Exists(parentcfgfolder))
            {
                Directory.CreateDirectory(parentcfgfolder);
            }

            // Create Config folder to store config info
            string cfgfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            cfgfolder += AgentConstants.DEFAULT_CONFIG_DIRECTORY;

            // Create Config folder if it does not exist
            if (!Directory.Exists(cfgfolder))
            {
                Directory.CreateDirectory(cfgfolder);
            }

            // Open Config folder
            Process.Start(cfgfolder);
        }

        private void OnApplyConfigMenuItem(object sender, EventArgs e)
        {
            try
            {
                // The balloon is shown first and the 1 s sleep runs on the UI thread, so the menu
                // is frozen while the service restarts.
                DisplayServiceInfo("Restarting service");

                Thread.Sleep(1000);

                ServiceController rtaSvcController = new ServiceController(AgentConstants.AGENTSERVICENAME);

                TimeSpan timeout = TimeSpan.FromSeconds(30);

                // A stop is only sent from Running or StartPending; stopping an already stopped
                // service would throw InvalidOperationException.
                if (rtaSvcController.Status.Equals(ServiceControllerStatus.StartPending) ||
                    rtaSvcController.Status.Equals(ServiceControllerStatus.Running))
                {
                    rtaSvcController.Stop();
                    // The service is given 30 s to stop; only one that takes longer is not started
                    // again (TimeoutException is caught below).
                    rtaSvcController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }


                Thread.Sleep(1000);

                // Refresh is required because Status is cached from the last query and would still
                // show the state from before Stop.
                rtaSvcController.Refresh();

                timeout = TimeSpan.FromMilliseconds(AgentConstants.STATUS_AGENT_SVC_CONTROLLER_CMD_TIMEOUT);

                // A service still stopping is waited for, since Start would fail with
                // InvalidOperationException before it has stopped.
                if (rtaSvcController.Status.Equals(ServiceControllerStatus.StopPending) ||
                    rtaSvcController.Status.Equals(ServiceControllerStatus.Stopped)
                    )
                {
                    rtaSvcController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    rtaSvcController.Start();
                    rtaSvcController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }

                rtaSvcController.Close();
                rtaSvcController = null;
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }
        }

        public void Exit(object sender, EventArgs e)
        {
            // Hide tray icon, otherwise it will remain shown until user mouses over it
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            if (_pipeClient != null)
            {
                // The handler is deregistered first, so no message arriving during Disconnect
                // updates the disposed menus.
                _pipeClient.DeregisterIncomingPipeMessageHandler(OnIncomingPipeMessage);
                _pipeClient.Disconnect();
            }

            Application.Exit();
        }

        /// <summary>
        /// callback from PipClient
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        private void OnIncomingPipeMessage(object sender, string message)
        {
            // Pipe callbacks run on a thread pool thread; the icon and menus are changed on the UI
            // thread.
            if (_uiControl.InvokeRequired)
            {
                _uiControl.BeginInvoke(new PipeMessageHandler(OnIncomingPipeMessage), sender, message);
                return;
            }

            // Message format is "type,gwType[,state]". Fields 1 and 2 are required for
            // ACTIVE_GW with a nonzero id and for GW_STATUS, otherwise indexing throws.
            string[] msgContent = message.Split(',');

            string siteState = null;
            DGWStatusAgent.GWType id;

            if (Enum.TryParse(msgContent[0], out AgentConstants.PIPE_MESSAGE_TYPE rtaMsgtype))
            {
                switch (rtaMsgtype)
                {
                    case AgentConstants.PIPE_MESSAGE_TYPE.PING:
                        // Not used
                        break;
                    case AgentConstants.PIPE_MESSAGE_TYPE.ACTIVE_GW:

                        // Enum.Parse accepts either the name or the number of a GWType value and
                        // throws on anything else.
                        id = (GWType)System.Enum.Parse(typeof(GWType), msgContent[1]);

                        // Id 0 has no site state field, so a single space is used in the balloon,
                        // which would not show with empty text.
                        if (id != GWType.Invalid)
                        {
                            siteState = msgContent[2];
                        }
                        else
                        {
                            siteState = " ";
                        }

                        UpdateNotifyIcon(this, "Selected GW:", siteState);

                        switch (id)
                        {
                            case GWType.PrimaryGW:
                                _primaryGWMenuItem.Checked = true;
                                _secondaryGWMenuItem.Checked = false;
                                break;
                            case GWType.SecondaryGW:
                                _secondaryGWMenuItem.Checked = true;
                                _primaryGWMenuItem.Checked = false;
                                break;
                            case GWType.Invalid:
                                _primaryGWMenuItem.Checked = false;
                                _secondaryGWMenuItem.Checked = false;
                                break;
                            default:
                                break;
                        }
                        break;
                    case AgentConstants.PIPE_MESSAGE_TYPE.GW_STATUS:
                        id = (GWType)System.Enum.Parse(typeof(GWType), msgContent[1]);
                        siteState = msgContent[2];

                        switch (id)
                        {
                            case GWType.PrimaryGW:
                                // GW_STATUS only updates the text; which gateway is checked
                                // comes from ACTIVE_GW.
                                _primaryGWMenuItem.Text = "Primary: " + siteState;
                                break;
                            case GWType.SecondaryGW:
                                _secondaryGWMenuItem.Text = "Secondary: " + siteState;

                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void UpdateNotifyIcon(object sender, String title, String message)
        {
            // The 5000 ms timeout is only a hint; Windows applies its own notification duration.
            _notifyIcon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
        }

    }
}
