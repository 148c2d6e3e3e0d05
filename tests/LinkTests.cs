using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GatewayStandIn;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// Agent job 3: a static gateway's link, from the agent's start, against a gateway stand-in.
    /// </summary>
    public class LinkTests
    {
        private static int Count(Gateway gateway, OpCode request)
        {
            return gateway.Answered.Count(o => o == request);
        }

        [Fact]
        public void LinkRunsTheHandshakeKeepsAliveAndReconnects()
        {
            Gateway gateway = TestHost.StartGateway("127.0.0.1", GWType.SecondaryGW, 30, GWOperationStatusType.SecondaryGWActive);
            try
            {
                using (new AgentConfig(gateway))
                {
                    var agent = new AgentService("test");
                    agent.Start();
                    Link link = TestHost.LinkManagerOf(agent).ciLinks.Values.Single();

                    Assert.True(TestHost.WaitUntil(() => link.OperationStatusType == GWOperationStatusType.SecondaryGWActive));
                    Assert.Equal(new[] { OpCode.MNIS_CI_DATA_SET_OPTION_REQ, OpCode.MNIS_CI_DATA_GW_INFO_QUERY_REQ, OpCode.MNIS_CI_DATA_GW_STATUS_REQ },
                        gateway.Answered.Take(3).ToArray());
                    Assert.Equal(GWType.SecondaryGW, link.GwType);
                    Assert.Equal(7, link.GwSiteID);
                    Assert.Equal(30, link.CAINetworkID);

                    // Four keep-alives go unanswered before the link counts as down; answered ones
                    // keep it up.
                    Assert.True(TestHost.WaitUntil(() => Count(gateway, OpCode.MNIS_CI_KEEP_ALIVE_REQ) >= 6));
                    Assert.Equal(LinkStatus.Connected, link.ChnlLinkStatus);
                    Assert.True(link.KeepAliveMissed <= 1);

                    // The gateway drops the connection; the link is retried after the reconnect delay.
                    gateway.Stop();
                    Assert.True(TestHost.WaitUntil(() => link.OperationStatusType == GWOperationStatusType.Invalid));
                    gateway = new Gateway(IPAddress.Loopback, gateway.CiPort, 0, GWType.SecondaryGW, 7, 30, GWOperationStatusType.SecondaryGWActive);
                    gateway.Start();
                    Assert.True(TestHost.WaitUntil(() => link.OperationStatusType == GWOperationStatusType.SecondaryGWActive));
                    Assert.Equal(1, Count(gateway, OpCode.MNIS_CI_DATA_SET_OPTION_REQ));

                    agent.Dispose();
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void WriteToAResetPeerReportsTheLinkDown()
        {
            var statuses = new List<LinkStatus>();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connector = new TcpConnector(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, IPAddress.Loopback, 0);
            connector.RegisterLinkStatusHandler(status => { lock (statuses) statuses.Add(status); });
            connector.Connect();
            using (Socket peer = listener.AcceptSocket())
            {
                Assert.True(TestHost.WaitUntil(() => statuses.Contains(LinkStatus.Connected)));
                peer.LingerState = new LingerOption(true, 0);
                peer.Close();
            }
            // The write starts, and fails when it completes on a pool thread: the link is reported
            // down by the read that sees the reset and by the write.
            connector.WriteData(new byte[] { 0, 1, 0x8B });
            Assert.True(TestHost.WaitUntil(() => { lock (statuses) return statuses.Count(s => s != LinkStatus.Connected) == 2; }, 5000));
            connector.Disconnect();
            listener.Stop();
        }
    }
}
