using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using GatewayStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("DGWStatusAgent.Tests.ByNameOrderer", "DGWStatusAgent.Tests")]

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The machine-wide places the agent uses, and a service database and route file of the test
    /// run's own (the stand-ins read them from the environment, as do the agents the tests start).
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dgw-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string ServiceFolder = Path.Combine(Folder, "scm");
        public static readonly string RouteFile = Path.Combine(Folder, "routes.txt");
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + AgentConstants.DEFAULT_CONFIG_DIRECTORY + "midarix.xml";
        public static readonly string LogFile;
        public const string RegistryKey = AgentConstants.LOCALMACHINEROOT + "\\" + AgentConstants.KEYPATH;

        static TestHost()
        {
            Directory.CreateDirectory(ServiceFolder);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Folder, true);
            Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", ServiceFolder);
            Environment.SetEnvironmentVariable("ROUTE_TABLE_FILE", RouteFile);
            LogCfg.setloglevel(3);
            LogFile = LogManager.GetRepository().GetAppenders().OfType<FileAppender>().First().File;
        }

        public static string[] Routes()
        {
            return File.Exists(RouteFile) ? File.ReadAllLines(RouteFile) : new string[0];
        }

        public static string[] RoutesThrough(string nextHop, byte network)
        {
            return new[] { network, network + 1, network + 2 }
                .Select(n => string.Format("{0}.0.0.0 255.0.0.0 {1}", n, nextHop)).ToArray();
        }

        public static bool RoutesAre(params string[] expected)
        {
            return Routes().Select(r => string.Join(" ", r.Split(' ').Take(3))).OrderBy(r => r)
                .SequenceEqual(expected.OrderBy(r => r));
        }

        public static string ReadLog()
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static LinkManager LinkManagerOf(AgentService agent)
        {
            return (LinkManager)typeof(AgentService).GetField("_linkManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent);
        }

        public static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public static Gateway StartGateway(string address, GWType type, byte network, GWOperationStatusType status, int discoveryPort = 0)
        {
            var gateway = new Gateway(IPAddress.Parse(address), 0, discoveryPort, type, 7, network, status);
            gateway.Start();
            return gateway;
        }
    }

    /// <summary>
    /// Writes midarix.xml for one test (for gateways: timers of one second), and puts back what was
    /// there.
    /// </summary>
    internal sealed class AgentConfig : IDisposable
    {
        private readonly string _saved;

        public AgentConfig(params Gateway[] gateways)
            : this("<keepalive_timer value=\"1\"/><reconnect_timer value=\"1\"/><broadcast_timer value=\"1\"/>"
                + "<service_monitor_timer value=\"1\"/><gateway_list>"
                + string.Concat(gateways.Select(g => string.Format("<remote_gateway ip=\"{0}\" port=\"{1}\"/>", g.Address, g.CiPort)))
                + "</gateway_list>")
        {
        }

        public AgentConfig(string elements)
        {
            _saved = File.Exists(TestHost.ConfigFile) ? File.ReadAllText(TestHost.ConfigFile) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(TestHost.ConfigFile));
            File.WriteAllText(TestHost.ConfigFile, "<status_agent_config>" + elements + "</status_agent_config>");
            // The agent's configuration is a singleton whose gateway list each load adds to.
            CfgMgr.Instance.RemoteIpPortList.Clear();
        }

        public void Dispose()
        {
            if (_saved == null)
                File.Delete(TestHost.ConfigFile);
            else
                File.WriteAllText(TestHost.ConfigFile, _saved);
        }
    }

    /// <summary>
    /// Sets the agent's LoggingLevel registry value (none: the key removed) for one test, and puts
    /// back what was there. Mono keeps the registry in files and a process keeps each key it has
    /// read, so the value is flushed at once and a running agent sees it only if it has not read
    /// the key before.
    /// </summary>
    internal sealed class LogLevelSetting : IDisposable
    {
        private readonly object _saved = Registry.GetValue(TestHost.RegistryKey, AgentConstants.VALUENAME, null);

        public LogLevelSetting(int? level)
        {
            Set(level);
        }

        public static void Set(object level)
        {
            if (level == null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(AgentConstants.KEYPATH, false);
                return;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentConstants.KEYPATH))
            {
                key.SetValue(AgentConstants.VALUENAME, level);
                key.Flush();
            }
        }

        public void Dispose()
        {
            Set(_saved);
        }
    }

    /// <summary>
    /// Installs DGWStatusAgent.exe in the service control manager stand-in with the README's start
    /// command (and a line that records its process id), and removes it again.
    /// </summary>
    internal sealed class InstalledAgent : IDisposable
    {
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
        private readonly string _pidFile = Path.Combine(TestHost.ServiceFolder, "agent.pid");

        public InstalledAgent()
        {
            File.Delete(_pidFile);
            File.WriteAllText(Path.Combine(TestHost.ServiceFolder, AgentConstants.AGENTSERVICENAME + ".service"), string.Format(
                "echo $$ > '{0}'; MONO_IOMAP=all LD_PRELOAD='{1}' exec mono '{2}'\n",
                _pidFile, Path.Combine(TestHost.BinFolder, "libIphlpapi.so"), Path.Combine(TestHost.BinFolder, "DGWStatusAgent.exe")));
            // The test host's own log file is closed, so only the agent writes the shared log.
            LogManager.Shutdown();
        }

        public ServiceController Start()
        {
            var service = new ServiceController(AgentConstants.AGENTSERVICENAME);
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, Patience);
            return service;
        }

        public void Stop(ServiceController service)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, Patience);
        }

        public Process Process
        {
            get
            {
                Assert.True(TestHost.WaitUntil(() => File.Exists(_pidFile) && File.ReadAllText(_pidFile).Trim().Length > 0));
                return Process.GetProcessById(int.Parse(File.ReadAllText(_pidFile).Trim()));
            }
        }

        public void Dispose()
        {
            try
            {
                Process process = Process;
                if (!process.WaitForExit(0))
                    process.Kill();
            }
            catch (Exception)
            {
            }
            foreach (string kind in new[] { "service", "state", "control" })
                File.Delete(Path.Combine(TestHost.ServiceFolder, AgentConstants.AGENTSERVICENAME + "." + kind));
        }
    }
}
