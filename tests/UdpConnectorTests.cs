/*
 * Tests UdpConnector over real loopback sockets. The first test checks that the data handler
 * receives each datagram's sender endpoint, in send order. The second checks status reporting: a
 * repeated StartServer reports Connected again with no Disconnected, and a repeated StopServer
 * reports one Disconnected and releases the port. Handlers run on other threads, so the lists are
 * locked and the asserts wait first.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
                // Waiting for the first datagram before sending the second fixes the order that
                // received[0] and received[1] are checked in.
                Assert.True(TestHost.WaitUntil(() => received.Count == 1));
                second.Send(new byte[] { 2 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                Assert.True(TestHost.WaitUntil(() => received.Count == 2));
                Assert.Equal(first.Client.LocalEndPoint, received[0]);
                Assert.Equal(second.Client.LocalEndPoint, received[1]);
            }
            connector.StopServer();
            connector.Dispose();
        }

        [Fact]
        public void RestartReportsNoLossAndStopFreesThePort()
        {
            int port = TestHost.FreeUdpPort();
            var statuses = new List<LinkStatus>();
            var connector = new UdpConnector(IPAddress.Loopback, 9, IPAddress.Loopback, port);
            connector.RegisterLinkStatusHandler(status => { lock (statuses) statuses.Add(status); });
            connector.StartServer();
            // The receive pending on the replaced client fails, and is no loss of the link.
            connector.StartServer();
            // The sleep gives any late status report time to arrive before the list is checked.
            Thread.Sleep(500);
            Assert.Equal(new[] { LinkStatus.Connected, LinkStatus.Connected }, statuses.ToArray());

            // A stopped server lets the port be bound again (a restarted discovery link binds it),
            // and stopping it again does nothing.
            connector.StopServer();
            connector.StopServer();
            // This bind succeeds only if the stopped connector released the port; otherwise the
            // constructor throws SocketException.
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
            }
            Thread.Sleep(500);
            // Exactly one Disconnected shows the second StopServer reported nothing.
            Assert.Equal(new[] { LinkStatus.Connected, LinkStatus.Connected, LinkStatus.Disconnected }, statuses.ToArray());
        }
    }
}
