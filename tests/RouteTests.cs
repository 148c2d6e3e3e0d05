using System.IO;
using System.ServiceProcess;
using System.Threading;
using GatewayStandIn;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// Agent job 5: the active gateway and its routes, kept through the IP helper stand-in.
    /// </summary>
    public class RouteTests
    {
        [Fact]
        public void RoutesFollowTheActiveGateway()
        {
            Gateway primary = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            Gateway secondary = TestHost.StartGateway("127.0.0.2", GWType.SecondaryGW, 20, GWOperationStatusType.SecondaryGWActive);
            try
            {
                using (new AgentConfig(primary, secondary))
                {
                    var agent = new AgentService("test");
                    agent.Start();
                    Assert.True(TestHost.WaitUntil(() => TestHost.RoutesAre(TestHost.RoutesThrough("127.0.0.1", 12))));

                    // The primary goes away: its routes are deleted and the secondary's added.
                    primary.Stop();
                    Assert.True(TestHost.WaitUntil(() => TestHost.RoutesAre(TestHost.RoutesThrough("127.0.0.2", 20))));

                    agent.Dispose();
                    // Dispose alone must remove the secondary's routes, since its gateway is still
                    // running at this point.
                    Assert.Empty(TestHost.Routes());
                }
            }
            finally
            {
                primary.Stop();
                secondary.Stop();
            }
        }

        [Fact]
        public void AgentStopsItselfWhenTheGatewayServiceIsInstalled()
        {
            string gatewayService = Path.Combine(TestHost.ServiceFolder, AgentConstants.GWSRVCNAME + ".state");
            // Writing "Running" into the gateway service's .state file in ServiceFolder makes that
            // service appear running to the agent.
            File.WriteAllText(gatewayService, "Running");
            Gateway primary = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive);
            try
            {
                using (new AgentConfig(primary))
                {
                    var run = new Thread(() => ServiceBase.Run(new ServiceBase[] { new DGWStatusAgent() }));
                    run.Start();
                    // ServiceBase.Run returns only once the agent service stops, so the join
                    // bounds the wait for the agent to stop itself; the status request shows it
                    // still queried the gateway.
                    Assert.True(run.Join(20000));
                    Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController(AgentConstants.AGENTSERVICENAME).Status);
                    Assert.Contains(OpCode.MNIS_CI_DATA_GW_STATUS_REQ, primary.Answered);
                    Assert.Empty(TestHost.Routes());
                }
            }
            finally
            {
                primary.Stop();
                File.Delete(gatewayService);
                File.Delete(Path.Combine(TestHost.ServiceFolder, AgentConstants.AGENTSERVICENAME + ".state"));
            }
        }
    }
}
