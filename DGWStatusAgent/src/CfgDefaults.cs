/*
 * Default configuration values for the agent: the UDP broadcast port, the keep-alive,
 * reconnection, broadcast and service monitor intervals, and the local address and ports. The
 * sealed class holds only constants, with no state.
 */
namespace DGWStatusAgent
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// This class contains the default configuration values used by the
    /// GW Status Agent.
    /// </summary>
    public sealed class CfgDefaults
    {
        public const ushort BROADCAST_UDP_PORT_DEFAULT  = 50005;
        public const int KEEPALIVE_TIMEOUT_DEFAULT      = 5;
        public const int RECONNECTION_DELAY_DEFAULT     = 5;
        public const int BROADCAST_DELAY_DEFAULT        = 5;
        public const int SERVICE_MONITOR_DEFAULT        = 5;
        public const string IP_ADDR_DEFAULT             = "0.0.0.0";
        public const ushort LOCAL_UDP_PORT_DEFAULT      = 0;
        public const ushort LOCAL_TCP_PORT_DEFAULT      = 0;

        public CfgDefaults()
        {
        }
    }
}
