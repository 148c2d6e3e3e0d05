/*
 * Adds and removes Windows IPv4 routes for three consecutive networks of the form N.0.0.0 through
 * a given gateway, calling the IP Helper API directly. AddRoute and DeleteRoute take the same
 * path: ask the OS which local address reaches the remote host, map that address to an IPv4
 * interface index, then build one MIB_IPFORWARDROW per destination and pass it to the native
 * create or delete call. Native status codes are only logged, and neither public method returns a
 * result. No state is kept between calls, so each delete rebuilds its rows from scratch.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace DGWStatusAgent
{
    internal class RouteManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Members after Other count up by one, so Local is 2, NetMGMT is 3 and BGP is 14; the last
        /// three have explicit values.
        /// </summary>
        public enum ForwardProtocol   //protocol that added route. see MIB_IPPROTO in ipexport.h
        {
            // protocol types.
            Other = 1,
            Local,
            NetMGMT,
            ICMP,
            EGP,
            GGP,
            Hello,
            RIP,
            IS_IS,
            ES_IS,
            CISCO,
            BBN,
            OSPF,
            BGP,
            NT_AUTOSTATIC = 10002,
            NT_STATIC = 10006,
            NT_STATIC_NON_DOD = 10007
        }

        public enum ForwardType //route type see  MIB_IPROUTE_TYPE_... in ipexport.h
        {
            Other = 1,
            Invalid = 2,
            Direct = 3,
            Indirect = 4
        }
        #region IphlpApi.dll member

        /// <summary>
        /// Both imports take the row by reference and return the Win32 status code, which the
        /// callers compare with the AgentConstants codes.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "CreateIpForwardEntry")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        [DllImport("Iphlpapi.dll", EntryPoint = "DeleteIpForwardEntry")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);
        #endregion

        /// <summary>
        /// Marshalled field by field in declaration order, so the order and sizes here must match
        /// the native row; the two enum fields are int-backed and take 4 bytes each. Fields the
        /// callers do not set stay zero.
        /// </summary>
        public struct MIB_IPFORWARDROW  // see MIB_IPFORWARDROW in ipexport.h
        {
            public UInt32 dwForwardDest;        //destination net
            public UInt32 dwForwardMask;        //destination net mask
            public Int32 dwForwardPolicy;       //conditions of multi-path route  set it to 0
            public UInt32 dwForwardNextHop;     //gateway
            public Int32 dwForwardIfIndex;      //route interface index
            public ForwardType dwForwardType;        //route type
            public ForwardProtocol dwForwardProto;   //protocol that added route
            public Int32 dwForwardAge;             //route age  set it to 0
            public Int32 dwForwardNextHopAS;       //autonomous system number of forward route, set it to 0
            public Int32 dwForwardMetric1;         //route metric,
            public Int32 dwForwardMetric2;         //alternatives of route metric, set them to -1
            public Int32 dwForwardMetric3;
            public Int32 dwForwardMetric4;
            public Int32 dwForwardMetric5;
        }

        public void AddRoute(byte caiNetworkID, IPAddress remoteAddress)
        {
            log.WarnFormat("RouteHandler.AddRoute: [{0}]", remoteAddress.ToString());
            IPEndPoint endPoint = GetIFAddressForRemoteIP(remoteAddress);
            // If no adapter carries the address returned by the routing query, the index is 0 and
            // that value still goes into each row.
            int interfaceIndex = GetInterfaceId(endPoint.Address);

            string networkdestIP = null;
            
            // Send the sim bangers over the DME.
            networkdestIP = caiNetworkID.ToString() + ".0.0.0";
            CreateRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
            networkdestIP = (caiNetworkID + 1).ToString() + ".0.0.0";
            CreateRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
            networkdestIP = (caiNetworkID + 2).ToString() + ".0.0.0";
            CreateRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
        }

        /// <summary>
        /// Rebuilds the three rows AddRoute made and deletes each. The interface is looked up again
        /// at delete time, so the rows match the earlier ones only while the remote host is still
        /// reached through the same local address.
        /// </summary>
        public void DeleteRoute(byte caiNetworkID, IPAddress remoteAddress)
        {
            log.WarnFormat("RouteHandler.DeleteRoute: [{0}]", remoteAddress.ToString());
            IPEndPoint endPoint = GetIFAddressForRemoteIP(remoteAddress);
            int interfaceIndex = GetInterfaceId(endPoint.Address);

            string networkdestIP = null;

            // Delete the sim banger routes.
            networkdestIP = caiNetworkID.ToString() + ".0.0.0";
            DeleteRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
            networkdestIP = (caiNetworkID + 1).ToString() + ".0.0.0";
            DeleteRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
            networkdestIP = (caiNetworkID + 2).ToString() + ".0.0.0";
            DeleteRouteEntry(networkdestIP, remoteAddress.ToString(), interfaceIndex);
        }

        /// <summary>
        /// Finds the IP Address field of the interface that the remoteIp can be reached on.
        /// </summary>
        /// <param name="remoteIp">Remote IP to find interface for.</param>
        /// <returns>The local IP address and Port the remoteIP is reachalbe on.</returns>
        private IPEndPoint GetIFAddressForRemoteIP(IPAddress remoteIp)
        {
            // From http://stackoverflow.com/questions/18822504/c-sharp-how-to-get-current-ip-address-used-in-a-particular-network-interface-i
            // Disposed when the method returns or the query throws.
            using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Port 0 is a placeholder; only the address matters to the query. Serialize yields the
            // socket address bytes, which are copied into a plain array for IOControl.
            IPEndPoint ep = new IPEndPoint(remoteIp, 0);
            SocketAddress socketAddr = ep.Serialize();
            byte[] remoteAddrBytes = new byte[socketAddr.Size];
            for (int i = 0; i < socketAddr.Size; i++)
            {
                remoteAddrBytes[i] = socketAddr[i];
            }

            byte[] resultAddrBytes = new byte[remoteAddrBytes.Length];
            // RoutingInterfaceQuery makes the OS write the local socket address it would use to
            // reach the remote one into the output buffer, sized like the input since both are
            // IPv4 addresses.
            socket.IOControl(IOControlCode.RoutingInterfaceQuery, remoteAddrBytes, resultAddrBytes);

            for(int i = 0; i < socketAddr.Size; i++)
            {
                socketAddr[i] = resultAddrBytes[i];
            }

            // Create turns the overwritten socket address back into an IPEndPoint that now holds
            // the local interface address.
            return (IPEndPoint)ep.Create(socketAddr);
        }

        /// <summary>
        /// Scans each IPv4-capable adapter for a unicast IPv4 address equal to interfaceIP and
        /// returns that adapter's IPv4 index, or 0 when none matches. The break leaves only the
        /// inner loop, so a later adapter with the same address would override the index.
        /// </summary>
        private int GetInterfaceId(IPAddress interfaceIP)
        {
            int index = 0;
            NetworkInterface[] nets = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface net in nets)
            {
                if (net.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IPInterfaceProperties settings = net.GetIPProperties();
                    
                    foreach (IPAddressInformation ip in settings.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                            interfaceIP.Equals(ip.Address))
                        {
                            IPv4InterfaceProperties p = settings.GetIPv4Properties();

                            log.DebugFormat("RouteHandler.GetInterfaceId: Interface ID[{0}]", p.Index);
                            index = p.Index;
                            break;
                        }
                    }
                }
            }

            return index;
        }

        /// <summary>Creates the route entry.</summary>
        /// <param name="destIPStr">Destination net IP.</param>
        /// <param name="defaultgateway">Gateway IP.</param>
        /// <param name="interfaceIndex">Index of the interface.</param>
        private void CreateRouteEntry(string destIPStr, string defaultgateway, int interfaceIndex)
        {
            MIB_IPFORWARDROW routeInfo = new MIB_IPFORWARDROW();
            int result = 0;

            // Set up the routing table.
            log.InfoFormat("RouteHandler.CreateRouteEntry: Gateway[{0}] on Interface[{1}]", defaultgateway, interfaceIndex);
            routeInfo.dwForwardDest = IpToInt32(destIPStr); //destination net IP
            routeInfo.dwForwardNextHop = IpToInt32(defaultgateway);
            routeInfo.dwForwardMask = IpToInt32(AgentConstants.NETMASK);
            routeInfo.dwForwardIfIndex = interfaceIndex;
            routeInfo.dwForwardProto = ForwardProtocol.NetMGMT;
            // The delete path sets the same protocol and metric so both methods build an identical
            // row.
            routeInfo.dwForwardMetric1 = 30;

            // An existing route with the same key is logged as an error but otherwise ignored.
            result = CreateIpForwardEntry(ref routeInfo);

            if (result == AgentConstants.NO_ERROR)
            {
                log.Info("RouteHandler.CreateRouteEntry: Route Added Successfully");
            } else if (result == AgentConstants.ERROR_ACCESS_DENIED)
            {
                // unlikely error
                log.Error("RouteHandler.CreateRouteEntry: Route Add failed - access denied!");
            } else if (result == AgentConstants.ERROR_INVALID_PARAMETER)
            {
                // one of the args is invalid
                log.Error("RouteHandler.CreateRouteEntry: Invalid Parameter");
            }
            else if (result == AgentConstants.ERROR_OBJECT_ALREADY_EXISTS)
            {
                log.Error("RouteHandler.CreateRouteEntry: Entry already exists!");
            }
            else
            {
                log.ErrorFormat("RouteHandler.CreateRouteEntry: Unknown Error: {0}", result);
            }
        }

        /// <summary>delete a route to destnation net</summary>
        /// <param name="destIPStr">destination net</param>
        /// <param name="defaultgateway">gateway of route</param>
        /// <param name="interfaceIndex">index of net interface which correspond ro route</param>
        private void DeleteRouteEntry(string destIPStr, string defaultgateway, int interfaceIndex)
        {
            // Filled exactly like CreateRouteEntry so the row describes the route that call added.
            MIB_IPFORWARDROW routeInfo = new MIB_IPFORWARDROW();
            int result = 0;

            log.InfoFormat("RouteHandler.DeleteRouteEntry: Gateway[{0}] on Interface[{1}]", defaultgateway, interfaceIndex);
            routeInfo.dwForwardDest = IpToInt32(destIPStr); //destination net IP
            routeInfo.dwForwardNextHop = IpToInt32(defaultgateway);
            routeInfo.dwForwardMask = IpToInt32(AgentConstants.NETMASK);
            routeInfo.dwForwardIfIndex = interfaceIndex;
            routeInfo.dwForwardProto = ForwardProtocol.NetMGMT;
            routeInfo.dwForwardMetric1 = 30;
            result = DeleteIpForwardEntry(ref routeInfo);

            if(result == AgentConstants.NO_ERROR)
            {
                log.Info("AgentService.DeleteRouteEntry: Old entry successfully deleted");
            } else if (result == AgentConstants.ERROR_NOT_FOUND)
            {
                log.Info("AgentService.DeleteRouteEntry: Entry does NOT exist");
            }
            else if (result == AgentConstants.ERROR_INVALID_PARAMETER)
            {
                log.Error("AgentService.DeleteRouteEntry: Could not delete old gateway - input parameter invalid!");
            }
            else if (result == AgentConstants.ERROR_ACCESS_DENIED)
            {
                log.Error("AgentService.DeleteRouteEntry: Could not delete old gateway - access denied!");
            }
            else
            {
                log.ErrorFormat("AgentService.DeleteRouteEntry: Unknown error {0}", result);
            }
            
        }

        private UInt32 IpToInt32(string ipAddress)
        {
            return(BitConverter.ToUInt32( 
                System.Net.IPAddress.Parse(ipAddress).GetAddressBytes().ToArray(), 0));
        }
    }
} 
