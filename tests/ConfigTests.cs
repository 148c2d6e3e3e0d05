/*
 * Checks CfgMgr.load against XML set up through AgentConfig. One test reads a full file and traces
 * how plain values, the gateway list and the local port pool come out. The other removes the file
 * and expects every setting at its default. Each test builds its own CfgMgr, so ports handed out
 * in one test do not carry over to another.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DGWStatusAgent.Tests
{
    /// <summary>
    /// Agent job 2: CfgMgr.load reads midarix.xml from the config folder.
    /// </summary>
    public class ConfigTests
    {
        private static CfgMgr NewCfgMgr()
        {
            // Passing true lets Activator use a non-public parameterless constructor, giving a
            // fresh object rather than CfgMgr.Instance.
            return (CfgMgr)Activator.CreateInstance(typeof(CfgMgr), true);
        }

        [Fact]
        public void LoadReadsTheFileAndHandsOutLocalPorts()
        {
            using (new AgentConfig(
                "<broadcast_port value=\"50100\"/><keepalive_timer value=\"2\"/><reconnect_timer value=\"3\"/>"
                + "<broadcast_timer value=\"x\"/><service_monitor_timer value=\"6\"/>"
                + "<local_Ip_addr value=\"127.0.0.1\"/><local_udp_port value=\"50101\"/>"
                + "<gateway_list><remote_gateway ip=\"127.0.0.5\" port=\"4005\"/><remote_gateway ip=\"0.0.0.0\" port=\"4006\"/>"
                + "<remote_gateway ip=\"127.0.0.6\" port=\"4007\"/></gateway_list>"
                + "<local_port_list><local_port value=\"40001\"/><local_port value=\"0\"/><local_port value=\"40002\"/></local_port_list>"))
            {
                CfgMgr cfg = NewCfgMgr();
                cfg.load();

                Assert.Equal(50100, cfg.BroadcastUDPPort);
                Assert.Equal(2, cfg.KeepAliveDelay);
                Assert.Equal(3, cfg.ReconnectDelay);
                // A value that is not a number keeps the default.
                Assert.Equal(CfgDefaults.BROADCAST_DELAY_DEFAULT, cfg.BroacastDelay);
                Assert.Equal(6, cfg.ServiceMonitorDelay);
                Assert.Equal("127.0.0.1", cfg.LocalIpAddr);
                Assert.Equal(50101, cfg.LocalUDPPort);
                // The 0.0.0.0 gateway is dropped.
                Assert.Equal(new[] { "127.0.0.5:4005", "127.0.0.6:4007" },
                    cfg.RemoteIpPortList.Select(g => g.RemoteIP + ":" + g.RemotePort));

                // Each local port is handed out once, then 0; a port given back is handed out again.
                Assert.Equal(40001, cfg.LocalPort);
                // The listed 0 is skipped, so the second call gives 40002 rather than 0.
                Assert.Equal(40002, cfg.LocalPort);
                // Both listed ports are out now, so the getter gives 0.
                Assert.Equal(0, cfg.LocalPort);
                cfg.freeLocalPort(40001);
                Assert.Equal(40001, cfg.LocalPort);
            }
        }

        [Fact]
        public void MissingFileLeavesTheDefaults()
        {
            using (new AgentConfig(""))
            {
                // The file is deleted after AgentConfig is set up, so load meets no file at all
                // rather than an empty one.
                File.Delete(TestHost.ConfigFile);
                CfgMgr cfg = NewCfgMgr();
                // load gives 0 for a missing file, and every field checked below keeps its
                // default.
                Assert.Equal(0, cfg.load());

                Assert.Equal(CfgDefaults.BROADCAST_UDP_PORT_DEFAULT, cfg.BroadcastUDPPort);
                Assert.Equal(CfgDefaults.KEEPALIVE_TIMEOUT_DEFAULT, cfg.KeepAliveDelay);
                Assert.Equal(CfgDefaults.RECONNECTION_DELAY_DEFAULT, cfg.ReconnectDelay);
                Assert.Equal(CfgDefaults.BROADCAST_DELAY_DEFAULT, cfg.BroacastDelay);
                Assert.Equal(CfgDefaults.SERVICE_MONITOR_DEFAULT, cfg.ServiceMonitorDelay);
                Assert.Equal(CfgDefaults.IP_ADDR_DEFAULT, cfg.LocalIpAddr);
                Assert.Equal(CfgDefaults.LOCAL_UDP_PORT_DEFAULT, cfg.LocalUDPPort);
                Assert.Empty(cfg.RemoteIpPortList);
                // With no local_port_list the pool is empty, and the first call already gives 0.
                Assert.Equal(0, cfg.LocalPort);
            }
        }
    }
}
