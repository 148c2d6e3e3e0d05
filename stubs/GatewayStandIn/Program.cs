// Stand-in for a data gateway: the console program around Gateway (see Gateway.cs and README).
using System;
using System.Net;
using System.Threading;
using DGWStatusAgent;

namespace GatewayStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int ciPort = 0, discoveryPort = CfgDefaults.BROADCAST_UDP_PORT_DEFAULT;
            GWType type = GWType.PrimaryGW;
            ushort site = 1;
            byte network = 12;
            GWOperationStatusType status = GWOperationStatusType.PrimaryGWActive;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--address": address = IPAddress.Parse(value); break;
                    case "--ci-port": ciPort = int.Parse(value); break;
                    case "--discovery-port": discoveryPort = int.Parse(value); break;
                    case "--type": type = (GWType)int.Parse(value); break;
                    case "--site": site = ushort.Parse(value); break;
                    case "--network": network = byte.Parse(value); break;
                    case "--status": status = (GWOperationStatusType)int.Parse(value); break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        Environment.Exit(2);
                        break;
                }
            }
            var gateway = new Gateway(address, ciPort, discoveryPort, type, site, network, status);
            gateway.Start();
            Console.WriteLine("Gateway stand-in {0} on {1}:{2} (discovery port {3}), site {4}, network {5}, status {6}",
                type, address, gateway.CiPort, discoveryPort, site, network, status);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
