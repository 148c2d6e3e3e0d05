using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using System.Collections.Generic;

namespace DGWStatusAgent
{
    class CfgMgr
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Default configuration params

        // Networking
        private ushort _broadcastUDPPort = CfgDefaults.BROADCAST_UDP_PORT_DEFAULT;

        // Timer
        private int _keepAliveDelay = CfgDefaults.KEEPALIVE_TIMEOUT_DEFAULT;
        private int _reconnectionDelay = CfgDefaults.RECONNECTION_DELAY_DEFAULT;
        private int _broadcastDelay = CfgDefaults.BROADCAST_DELAY_DEFAULT;
        private int _serviceMonitorDelay = CfgDefaults.SERVICE_MONITOR_DEFAULT;

        // Remote & Local endpoints
        private List<IpPortPair> _remotegatewayIpPortList;
        private List<AvailLocalPort> _localPortList;
        private string _localIpAddr = CfgDefaults.IP_ADDR_DEFAULT;
        private ushort _localUDPPort = CfgDefaults.LOCAL_UDP_PORT_DEFAULT;

        #endregion

        /// <summary>
        /// Created eagerly by the static initializer; the private constructor means Instance is the
        /// only way to reach it.
        /// </summary>
        private static readonly CfgMgr _cfgmgr = new CfgMgr();
        private CfgMgr()
        {
            _remotegatewayIpPortList = new List<IpPortPair>();
            _localPortList = new List<AvailLocalPort>();
        }
        public static CfgMgr Instance
        {
            get { return _cfgmgr; }
        }

        #region Public Properties

        public UInt16 BroadcastUDPPort { get { return _broadcastUDPPort; } }
        public int KeepAliveDelay { get { return _keepAliveDelay; } }
        public int ReconnectDelay { get { return _reconnectionDelay; } }
        public int BroacastDelay { get { return _broadcastDelay; } }
        public int ServiceMonitorDelay { get { return _serviceMonitorDelay; } }
        public String LocalIpAddr { get { return _localIpAddr; } }
        public UInt16 LocalUDPPort { get { return _localUDPPort; } }
        public List<IpPortPair> RemoteIpPortList { get { return _remotegatewayIpPortList; } }
        /// <summary>
        /// Reading this property claims a port as a side effect. It marks the first available entry
        /// as taken and returns it. It returns 0 when the pool is empty or fully claimed; for
        /// example, with pool {5000, 5001} and 5000 taken, it returns 5001 and marks it taken.
        /// </summary>
        public UInt16 LocalPort
        {
            get
            {
                UInt16 port = 0;
                foreach (AvailLocalPort alp in _localPortList)
                {
                    if (alp.IsAvailable)
                    {
                        alp.IsAvailable = false;
                        port = alp.Port;
                        break;
                    }
                }
                return port;
            }
        }

        /// <summary>
        /// A port of 0 is ignored because 0 is the value LocalPort returns when nothing was
        /// claimed.
        /// </summary>
        public void freeLocalPort(ushort port)
        {
            if (0 != port)
            {
                AvailLocalPort alp = _localPortList.Find(x => x.Port == port);
                alp.IsAvailable = true;
            }
        }

        #endregion

        /// <summary>
        /// Returns 0 whenever it completes, including when the file or directory is missing.
        /// Gateways are appended to the existing list, while the local port pool is replaced
        /// outright.
        /// </summary>
        public int load()
        {
            try
            {
                // Plain string concatenation adds no separators, so the directory constant
                // supplies them.
                var fullPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) 
                    + AgentConstants.DEFAULT_CONFIG_DIRECTORY + "midarix.xml";

                var config = XDocument.Load(fullPath);
                var root = config.Element("status_agent_config");

                UInt16 port = xdocGetUInt16(root.Element("broadcast_port"));
                // A zero result stands for a missing element, a missing attribute or an unparsable
                // value, so the default is kept. This also means a configured 0 cannot be set.
                _broadcastUDPPort = port != 0 ? port : _broadcastUDPPort;

                // Timer values pass through the UInt16 reader, so only 1 to 65535 can override a
                // default; for example, 70000 fails to parse, reads as 0, and the default stays.
                port = xdocGetUInt16(root.Element("keepalive_timer"));
                _keepAliveDelay = port != 0 ? port : _keepAliveDelay;

                port = xdocGetUInt16(root.Element("reconnect_timer"));
                _reconnectionDelay = port != 0 ? port : _reconnectionDelay;

                port = xdocGetUInt16(root.Element("broadcast_timer"));
                _broadcastDelay = port != 0 ? port : _broadcastDelay;

                port = xdocGetUInt16(root.Element("service_monitor_timer"));
                _serviceMonitorDelay = port != 0 ? port : _serviceMonitorDelay;

                _localIpAddr = xdocGetIP(root.Element("local_Ip_addr")).ToString();

                port = xdocGetUInt16(root.Element("local_udp_port"));
                _localUDPPort = port != 0 ? port : _localUDPPort;

                // gateways with an address of 0.0.0.0 will be dropped here
                var remoteGateways = config.Descendants("remote_gateway").Select(remoteGatewayNode => new IpPortPair
                    (xdocGetIP(remoteGatewayNode, "ip"), xdocGetUInt16(remoteGatewayNode, "port"))).ToList();
                if (remoteGateways.Count > 0)
                {
                    foreach (var remoteGw in remoteGateways)
                    {
                        if (remoteGw.RemoteIP.ToString() != "0.0.0.0")
                            _remotegatewayIpPortList.Add(remoteGw);
                    }
                }
                else
                    log.Warn(@"Could not find ""remote_gateway"" element under element ""gateway_list""."
                        + @" Using gateway discovery.");

                // Entries reading as 0 are skipped so the pool never contains the "no port" value.
                _localPortList = config.Descendants("local_port").Where(localPortNode => xdocGetUInt16(localPortNode) != 0)
                    .Select(localPortNode => new AvailLocalPort(xdocGetUInt16(localPortNode))).ToList();
            }
            catch (FileNotFoundException fnfe)
            {
                // Only a missing file or directory is handled here; the fields keep their
                // initializer defaults.
                log.ErrorFormat("{0} Default configuration values will be used.", fnfe.Message);
            }
            catch (DirectoryNotFoundException dfne)
            {
                log.ErrorFormat("{0} Default configuration values will be used.", dfne.Message);
            }

            return 0;
        }

        /// <summary>
        /// A null node or a missing attribute throws NullReferenceException, which is logged and
        /// yields 0. A failed TryParse also leaves 0 in the out value, so "abc", "-1" and "70000"
        /// all return 0.
        /// </summary>
        private UInt16 xdocGetUInt16(XElement node, string configAttribute = "value")
        {
            UInt16 retVal = 0;
            try { UInt16.TryParse(node.Attribute(configAttribute).Value, out retVal); }
            catch (NullReferenceException)
            {
                log.WarnFormat(@"Could not find attribute ""{0}"" for element ""{1}"". Using Default value.",
                    configAttribute, node != null ? node.Name.ToString() : "unknown");
            }
            return retVal;
        }

        private IPAddress xdocGetIP(XElement node, string configAttribute = "value")
        {
            IPAddress retVal = IPAddress.Parse("0.0.0.0");
            try
            {
                retVal = IPAddress.Parse(node.Attribute(configAttribute).Value);
            }
            catch (NullReferenceException)
            {
                log.WarnFormat(@"Could not find attribute ""{0}"" for element ""{1}"".",
                    configAttribute, node != null ? node.Name.ToString() : "unknown");
            }
            catch (FormatException)
            {
                log.ErrorFormat(@"Element ""{0}"": value is not a valid IP address. Using Default value.",
                    node.Name);
            }

            return retVal;
        }
    }

    /// <summary>
    /// Has no setters, so its values do not change after construction; the copy constructor shares
    /// the same IPAddress object rather than parsing a new one.
    /// </summary>
    class IpPortPair
    {
        private IPAddress _remoteIpAddr;
        private ushort _remotePort;

        public IpPortPair(IpPortPair copyPair)
        {
            _remoteIpAddr = copyPair._remoteIpAddr;
            _remotePort = copyPair._remotePort;
        }

        public IpPortPair(IPAddress remoteAddr, ushort remotePort)
        {
            _remoteIpAddr = remoteAddr;
            _remotePort = remotePort;
        }

        public IPAddress RemoteIP
        {
            get { return _remoteIpAddr; }
        }
        public ushort RemotePort
        {
            get { return _remotePort; }
        }
    }
    /// <summary>
    /// Starts available; CfgMgr.LocalPort clears the flag and freeLocalPort sets it again.
    /// </summary>
    class AvailLocalPort
    {
        private ushort _localPort;
        private bool _available = true;

        public AvailLocalPort(ushort port)
        {
            _localPort = port;
        }

        public bool IsAvailable
        {
            get { return _available; }
            set { _available = value; }
        }

        public ushort Port
        {
            get { return _localPort; }
        }
    }
}
