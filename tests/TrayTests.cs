/*
 * Drives the tray controller on a UI thread of its own and feeds its status pipe from three ends:
 * the real agent run in-process, a named pipe server owned by the test that writes raw frames, and
 * RecordingService, which only takes the agent's service name. The controller is created on first
 * use of Tray and shared by every later test. Tests read its private fields by reflection and
 * click menu items through the UI thread's SynchronizationContext. Messages reaching the tray's
 * pipe client collect in Received. Because state carries over between tests, they rely on
 * ByNameOrderer's ordinal order, with Exit, which ends the message loop, last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GatewayStandIn;
using Microsoft.Win32;
using SystemTrayController;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// The tray controller, built once under the X display with the stand-in service database, and
    /// the agent's status pipe that reaches it. A process has one tray and so one pipe client (a
    /// client keeps reconnecting); its tests run in the order of their names, Exit last.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// Assigned only in the Tray getter and never cleared, so every test after the first reuses
        /// the same controller.
        /// </summary>
        private static AgentServiceControllerContext _tray;
        /// <summary>
        /// The UI thread's context, captured once the loop is idle; Click sends through it.
        /// </summary>
        private static SynchronizationContext _ui;
        private static Thread _uiThread;
        /// <summary>
        /// Every access locks it, as the pipe client's handler and the test code both use it.
        /// </summary>
        private static readonly List<string> Received = new List<string>();

        private static AgentServiceControllerContext Tray
        {
            get
            {
                // The first access builds the controller on a new thread and blocks until its
                // message loop is idle; later accesses return the same instance.
                if (_tray == null)
                {
                    var ready = new ManualResetEventSlim();
                    _uiThread = new Thread(() =>
                    {
                        _tray = new AgentServiceControllerContext();
                        // The handler is registered before the loop starts, so messages from the
                        // client's first connection are recorded.
                        Field<PipeClient>("_pipeClient").RegisterIncomingPipeMessageHandler((sender, message) => { lock (Received) Received.Add(message); });
                        // Idle is raised by the running loop, where SynchronizationContext.Current
                        // is the Windows Forms context; it fires repeatedly, and setting the event
                        // again does nothing more.
                        Application.Idle += (sender, e) => { _ui = SynchronizationContext.Current; ready.Set(); };
                        Application.Run(_tray);
                    });
                    // Windows Forms needs a single-threaded apartment; as a background thread it
                    // does not keep the test process alive if Exit is never clicked.
                    _uiThread.SetApartmentState(ApartmentState.STA);
                    _uiThread.IsBackground = true;
                    _uiThread.Start();
                    Assert.True(ready.Wait(30000));
                }
                return _tray;
            }
        }

        private static T Field<T>(string name)
        {
            return (T)typeof(AgentServiceControllerContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_tray);
        }

        private static MenuItem Item(string name)
        {
            return Field<MenuItem>(name);
        }

        private static void Click(string text)
        {
            // The item is found by its text anywhere in the context menu tree, taking the first
            // match in Flatten's order, so of two items with the same text the earlier one wins.
            MenuItem item = Flatten(Field<NotifyIcon>("_notifyIcon").ContextMenu.MenuItems).First(i => i.Text == text);
            // Send runs the click on the UI thread and waits for it, so an exception from the
            // click handler comes back to the caller, as Job5 expects.
            _ui.Send(_ => item.PerformClick(), null);
        }

        private static IEnumerable<MenuItem> Flatten(Menu.MenuItemCollection items)
        {
            // Depth-first, each item before its own subitems.
            return items.Cast<MenuItem>().SelectMany(i => new[] { i }.Concat(Flatten(i.MenuItems)));
        }

        private static bool Shows(string primary, bool primaryChecked, string secondary, bool secondaryChecked)
        {
            // An empty address means the item shows only its "Primary: " or "Secondary: " prefix.
            return Item("_primaryGWMenuItem").Text == "Primary: " + primary && Item("_primaryGWMenuItem").Checked == primaryChecked
                && Item("_secondaryGWMenuItem").Text == "Secondary: " + secondary && Item("_secondaryGWMenuItem").Checked == secondaryChecked;
        }

        /// <summary>
        /// The messages received, pings ("1") aside, are these.
        /// </summary>
        private static bool ReceivedInOrder(params string[] messages)
        {
            // The filtered list must match exactly, so an extra, missing or reordered status
            // message fails the check.
            lock (Received)
                return Received.Where(m => m != "1").SequenceEqual(messages);
        }

        /// <summary>
        /// A service of the agent's name that only records its custom commands, and takes its
        /// time to stop.
        /// </summary>
        private sealed class RecordingService : ServiceBase
        {
            /// <summary>
            /// Custom command codes as they arrive, such as LOGGING_LEVEL_UPDATE sent by the tray's
            /// log level items.
            /// </summary>
            public readonly List<int> Commands = new List<int>();
            private readonly Thread _run;
            private readonly int _stopMilliseconds;

            public RecordingService(int stopMilliseconds = 0)
            {
                _stopMilliseconds = stopMilliseconds;
                ServiceName = AgentConstants.AGENTSERVICENAME;
                // ServiceBase.Run blocks until the service stops, so it runs on a thread of its
                // own whose end marks the stop.
                _run = new Thread(() => Run(new ServiceBase[] { this }));
                _run.Start();
                Assert.True(TestHost.WaitUntil(() => File.Exists(Path.Combine(TestHost.ServiceFolder, ServiceName + ".state"))));
                new ServiceController(ServiceName).WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }

            protected override void OnCustomCommand(int command)
            {
                lock (Commands) Commands.Add(command);
            }

            protected override void OnStop()
            {
                // Holds the stop back by the given delay, so the tray's restart has to wait beyond
                // it.
                Thread.Sleep(_stopMilliseconds);
            }

            public bool Stopped
            {
                // True once Run has returned, waiting up to ten seconds for that.
                get { return _run.Join(10000); }
            }

            public void Stop()
            {
                new ServiceController(ServiceName).Stop();
                Assert.True(_run.Join(10000));
            }
        }

        [Fact]
        public void Job2a_AgentStatusReachesTheTrayThroughThePipe()
        {
            Gateway primary = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            try
            {
                using (new AgentConfig(primary))
                {
                    var run = new Thread(() => ServiceBase.Run(new ServiceBase[] { new DGWStatusAgent() }));
                    run.Start();
                    Assert.True(TestHost.WaitUntil(() => TestHost.RoutesAre(TestHost.RoutesThrough("127.0.0.1", 12))));

                    // The tray shows the service's state at start, and as a newly connected
                    // client it gets the agent's current state at once.
                    Assert.NotNull(Tray);
                    Assert.Equal("MNIS Status Agent: Running", Field<NotifyIcon>("_notifyIcon").Text);
                    Assert.True(TestHost.WaitUntil(() => Shows("127.0.0.1", true, "", false)));
                    // Clearing here drops the initial state, so the checks below see only what the
                    // gateway's loss causes.
                    lock (Received) Received.Clear();

                    // The only gateway goes away: its status is sent, its routes deleted, and no
                    // gateway is active (type 0).
                    primary.Stop();
                    // The primary's address stays in its item, only unchecked, after the gateway
                    // is lost.
                    Assert.True(TestHost.WaitUntil(() => Shows("127.0.0.1", false, "", false)));
                    Assert.True(ReceivedInOrder("2,1,127.0.0.1", "3,0,"));
                    Assert.Empty(TestHost.Routes());
                    // The agent pings every service_monitor_timer (1 s here).
                    Assert.True(TestHost.WaitUntil(() => { lock (Received) return Received.Contains("1"); }, 3000));

                    // Stopping through the service controller ends ServiceBase.Run, and the tray
                    // picks up the Stopped state by itself.
                    new ServiceController(AgentConstants.AGENTSERVICENAME).Stop();
                    Assert.True(run.Join(10000));
                    Assert.True(TestHost.WaitUntil(() => Field<NotifyIcon>("_notifyIcon").Text == "MNIS Status Agent: Stopped"));
                }
            }
            finally
            {
                primary.Stop();
            }
        }

        [Fact]
        public void Job2b_FramesJoinedOrSplitAcrossReadsArriveWhole()
        {
            Assert.NotNull(Tray);
            lock (Received) Received.Clear();
            string longAddress = new string('a', 60);
            // With one server instance, WaitForConnection returns when the tray's pipe client,
            // which keeps reconnecting, attaches to this server in place of the agent.
            using (var server = new NamedPipeServerStream(AgentConstants.NAMEDPIPE, PipeDirection.InOut, 1))
            {
                server.WaitForConnection();
                Func<string, byte[]> frame = text => new[] { (byte)text.Length }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
                // Two frames in one write, read at once.
                byte[] two = frame("2,2,127.0.0.9").Concat(frame("3,2,127.0.0.9")).ToArray();
                // Both 14-byte frames, 28 bytes in all, go out in one write, so the client must
                // split a single read into two messages.
                server.Write(two, 0, two.Length);
                server.Flush();
                Assert.True(TestHost.WaitUntil(() => Shows("", false, "127.0.0.9", true)));
                // A frame longer than one read, sent in two parts.
                byte[] split = frame("2,1," + longAddress);
                // The long frame is 65 bytes, a length byte and 64 characters; the first write
                // sends 20 of them and the pause lets the client read those alone before the other
                // 45 arrive.
                server.Write(split, 0, 20);
                server.Flush();
                Thread.Sleep(300);
                server.Write(split, 20, split.Length - 20);
                server.Flush();
                Assert.True(TestHost.WaitUntil(() => ReceivedInOrder("2,2,127.0.0.9", "3,2,127.0.0.9", "2,1," + longAddress)));
                Assert.True(TestHost.WaitUntil(() => Shows(longAddress, false, "127.0.0.9", true)));
            }
        }

        [Fact]
        public void Job3_ServiceStateChangesReachTheTray()
        {
            Assert.NotNull(Tray);
            var service = new RecordingService();
            try
            {
                // While a service of the agent's name runs, the icon reports Running and the
                // secondary address left by Job2b is still shown; only stopping the service blanks
                // both items.
                Assert.True(TestHost.WaitUntil(() => Field<NotifyIcon>("_notifyIcon").Text == "MNIS Status Agent: Running"));
                Assert.False(Item("_secondaryGWMenuItem").Text == "Secondary: ");
            }
            finally
            {
                service.Stop();
            }
            Assert.True(TestHost.WaitUntil(() => Field<NotifyIcon>("_notifyIcon").Text == "MNIS Status Agent: Stopped"));
            Assert.True(Shows("", false, "", false));
        }

        [Fact]
        public void Job4_ChosenLogLevelIsWrittenAndSentToTheService()
        {
            Assert.NotNull(Tray);
            // The registry starts at level 1 so that the change to 2 can be seen; LogLevelSetting
            // puts the earlier value back afterwards.
            using (new LogLevelSetting(1))
            {
                var service = new RecordingService();
                try
                {
                    // Clicking Level2 must both write 2 to the registry and send
                    // LOGGING_LEVEL_UPDATE to the running service; the checks on the three items
                    // show that only the chosen one is marked.
                    Click("Level2");
                    // Registry.GetValue returns an object, hence Convert.ToInt32.
                    Assert.Equal(2, Convert.ToInt32(Registry.GetValue(TestHost.RegistryKey, AgentConstants.VALUENAME, null)));
                    Assert.True(TestHost.WaitUntil(() => service.Commands.Contains(AgentConstants.LOGGING_LEVEL_UPDATE)));
                    Assert.True(Item("_logLevel2SvcMenuItem").Checked);
                    Assert.False(Item("_logLevel1SvcMenuItem").Checked || Item("_logLevel3SvcMenuItem").Checked);
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Fact]
        public void Job5_OpenFolderItemsCreateTheAgentsFolders()
        {
            Assert.NotNull(Tray);
            // AgentConfig with no elements only saves midarix.xml and restores it on Dispose,
            // which works in the folder this test deletes and the click must recreate.
            using (new AgentConfig(""))
            {
                string configFolder = Path.GetDirectoryName(TestHost.ConfigFile);
                Directory.Delete(configFolder, true);
                // Under Mono the folder cannot be handed to the desktop shell; the folder is made first.
                Assert.ThrowsAny<Exception>(() => Click("Open Configuration Folder"));
                Assert.True(Directory.Exists(configFolder));
                Assert.ThrowsAny<Exception>(() => Click("Open Log Folder"));
                // The log folder is taken from the log file's path.
                Assert.True(Directory.Exists(Path.GetDirectoryName(TestHost.LogFile)));
            }
        }

        [Fact]
        public void Job6_ApplyConfigurationRestartsTheService()
        {
            Assert.NotNull(Tray);
            Gateway gateway = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            try
            {
                using (new AgentConfig(gateway))
                using (var agent = new InstalledAgent())
                {
                    // The real agent process starts from the installed command, and its process id
                    // is read back from the pid file.
                    ServiceController service = agent.Start();
                    Process first = agent.Process;

                    Click("Apply Configuration");
                    Assert.True(first.WaitForExit(10000));
                    service.WaitForStatus(ServiceControllerStatus.Running, InstalledAgent.Patience);
                    // The new process id shows that the service came back as a fresh process
                    // rather than as the first one.
                    Assert.NotEqual(first.Id, agent.Process.Id);
                    agent.Stop(service);

                    // A service that takes longer than half a second to stop is started again too.
                    var slow = new RecordingService(1500);
                    // This click meets RecordingService, which now holds the agent's name and
                    // sleeps 1.5 s in OnStop; the name must still reach Running again afterwards.
                    Click("Apply Configuration");
                    Assert.True(slow.Stopped);
                    service.WaitForStatus(ServiceControllerStatus.Running, InstalledAgent.Patience);
                    agent.Stop(service);
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void Job7_ExitHidesTheIconAndEndsTheMessageLoop()
        {
            Assert.NotNull(Tray);
            // The icon is fetched before Exit so that its Visible flag can still be read once the
            // loop has ended.
            NotifyIcon icon = Field<NotifyIcon>("_notifyIcon");
            // Keeping the tray's pipe client connected here means Exit finds a read pending on it.
            using (var server = new NamedPipeServerStream(AgentConstants.NAMEDPIPE, PipeDirection.InOut, 1))
            {
                server.WaitForConnection();
                Click("Exit");
            }
            // The UI thread ends when Application.Run returns, so the join confirms that the
            // message loop stopped.
            Assert.True(_uiThread.Join(10000));
            Assert.False(icon.Visible);

            // The pipe client, disconnected while its read was pending, does not connect again.
            using (var server = new NamedPipeServerStream(AgentConstants.NAMEDPIPE, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // BeginWaitForConnection allows a bounded wait: no client within two seconds means
                // the tray's pipe client did not try again.
                Assert.False(server.BeginWaitForConnection(null, null).AsyncWaitHandle.WaitOne(2000));
            }
        }
    }
}
