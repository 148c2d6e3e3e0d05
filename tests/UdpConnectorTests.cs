using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DGWStatusAgent.Tests
{
    public class UdpConnectorTests
    {
        [Fact]
        public void EachDatagramIsReportedWithItsOwnSender()
        {
            int port = TestHost.FreeUdpPort();
            var received = new List<IPEndPoint>();
            var connector = new UdpConnector(IPAddress.Loopback, 9, IPAddress.Loopback, port);
            connector.RegisterIncomingDataHandler((data, from) => { lock (received) received.Add(from); });
            connector.StartServer();
            using (var first = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            using (var second = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0)))
            {
                first.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                Assert.True(TestHost.WaitUntil(() => received.Count == 1));
                second.Send(new byte[] { 2 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                Assert.True(TestHost.WaitUntil(() => received.Count == 2));
                Assert.Equal(first.Client.LocalEndPoint, received[0]);
                Assert.Equal(second.Client.LocalEndPoint, received[1]);
            }
            connector.StopServer();
            connector.Dispose();
        }
    }
}
