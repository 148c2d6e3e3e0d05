using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GatewayStandIn;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// Agent job 4: discovery, aimed at a loopback port instead of the broadcast address.
    /// </summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Sent from the gateway's own address because the link endpoint is that address with
        /// DataGwCITcpPort, as the endpoint assertion below checks.
        /// </summary>
        private static void Respond(Gateway gateway, int agentPort)
        {
            var response = new MnisDataGwDiscoveryRes { RequestId = 1, DataGwCITcpPort = (ushort)gateway.CiPort };
            Assert.True(response.ConstructForSend());
            using (var sender = new UdpClient(new IPEndPoint(gateway.Address, 0)))
                sender.Send(response.WireBuffer, response.WireBuffer.Length, new IPEndPoint(IPAddress.Loopback, agentPort));
        }

        [Fact]
        public void DiscoveryResponsesCreateOneLinkPerGatewayAtMostTwo()
        {
            int discoveryPort = TestHost.FreeUdpPort(), agentPort = TestHost.FreeUdpPort();
            Gateway first = TestHost.StartGateway("127.0.0.1", GWType.PrimaryGW, 12, GWOperationStatusType.PrimaryGWActive, discoveryPort);
            Gateway second = TestHost.StartGateway("127.0.0.2", GWType.SecondaryGW, 20, GWOperationStatusType.SecondaryGWActive);
            Gateway third = TestHost.StartGateway("127.0.0.3", GWType.SecondaryGW, 30, GWOperationStatusType.SecondaryGWActive);
            try
            {
                using (new AgentConfig(""))
                {
                    CfgMgr.Instance.load();
                    // Joined as AgentService joins them: discovery responses go to the link manager.
                    var links = new LinkManager(false, "0.0.0.0");
                    links.RegisterSystemStatusUpdateHandler((sender, status) => { });
                    var broadcast = new BroadcastManager("0.0.0.0", agentPort);
                    broadcast.RegisterMnisMessageReceivedHandler((sender, message, endpoint) =>
                    {
                        if (message.OpCode == OpCode.DATA_GW_DISCOVERY_RES)
                            links.HandleDataGWDiscoveryResp(sender, message, endpoint);
                    });
                    broadcast.CreateLink();
                    broadcast.InitializeLink(LinkStatusType.UDP, "127.0.0.1", discoveryPort);

                    // The first gateway answers the discovery request itself.
                    Assert.True(TestHost.WaitUntil(() => links.ciLinks.Count == 1));
                    Respond(second, agentPort);
                    // Each link count is awaited before the next response goes out, so the second
                    // gateway is linked before the third answers.
                    Assert.True(TestHost.WaitUntil(() => links.ciLinks.Count == 2));
                    // This response arrives with two links already up, so it should make no third
                    // link.
                    Respond(third, agentPort);
                    // Repeated requests (every second) bring the first gateway's response again.
                    Assert.True(TestHost.WaitUntil(() => first.Answered.Count(o => o == OpCode.DATA_GW_DISCOVERY_REQ) >= 3));

                    // Sorted as strings, so the order in which the links were made does not
                    // matter. The first gateway has answered at least three times by now, so a
                    // duplicate link for it would show here.
                    Assert.Equal(new[] { "127.0.0.1:" + first.CiPort, "127.0.0.2:" + second.CiPort },
                        links.ciLinks.Values.Select(l => l.RemoteEndPoint.ToString()).OrderBy(e => e));
                    Assert.True(TestHost.WaitUntil(() => first.Answered.Contains(OpCode.MNIS_CI_DATA_SET_OPTION_REQ)
                        && second.Answered.Contains(OpCode.MNIS_CI_DATA_SET_OPTION_REQ)));
                    // An empty list means the agent sent the third gateway no request that it
                    // answers, not even a keep-alive.
                    Assert.Empty(third.Answered);

                    broadcast.RemoveLinks();
                    links.RemoveLinks();
                }
            }
            finally
            {
                first.Stop();
                second.Stop();
                third.Stop();
            }
        }
    }
}
