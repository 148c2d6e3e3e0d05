using System;
using System.ServiceProcess;
using System.Threading;
using GatewayStandIn;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// The agent as a service: started as a process the README's way, in the service control
    /// manager stand-in, against a gateway stand-in on loopback.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void Job1_StartsAsServiceAndShutsDownOnStop()
        {
            Gateway gateway = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            try
            {
                using (new AgentConfig(gateway))
                using (var agent = new InstalledAgent())
                {
                    ServiceController service = agent.Start();
                    Assert.True(TestHost.WaitUntil(() => TestHost.RoutesAre(TestHost.RoutesThrough("127.0.0.1", 12))));

                    agent.Stop(service);
                    Assert.True(agent.Process.WaitForExit(10000));
                    Assert.Contains("Shutting down", TestHost.ReadLog());
                    // Shutdown deletes the active gateway's routes.
                    Assert.Empty(TestHost.Routes());
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void Job8_LogGoesToTheLogsFolder()
        {
            // LogCfg loads the embedded DGWStatusAgent.log.config and puts its file in the logs folder.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + AgentConstants.DEFAULT_LOG_OUTPUT_DIRECTORY;
            Assert.Equal(folder.Replace('\\', '/') + "DGWStatusAgent.log", TestHost.LogFile);
        }

        [Fact]
        public void Job7_LogLevelCommandAppliesTheRegistryLevel()
        {
            Gateway gateway = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            try
            {
                using (new AgentConfig(gateway))
                using (new LogLevelSetting(null))
                using (var agent = new InstalledAgent())
                {
                    ServiceController service = agent.Start();
                    Assert.True(TestHost.WaitUntil(() => TestHost.ReadLog().Contains("Log level set to 1")));
                    Thread.Sleep(2000);
                    Assert.DoesNotContain("Sending KeepAlive", TestHost.ReadLog());

                    LogLevelSetting.Set(3);
                    service.ExecuteCommand(AgentConstants.LOGGING_LEVEL_UPDATE);
                    Assert.True(TestHost.WaitUntil(() => TestHost.ReadLog().Contains("Log level set to 3")));
                    // Debug lines, such as each keep-alive sent, now reach the log.
                    Assert.True(TestHost.WaitUntil(() => TestHost.ReadLog().Contains("Sending KeepAlive")));
                    agent.Stop(service);
                }
            }
            finally
            {
                gateway.Stop();
            }
        }
    }
}
