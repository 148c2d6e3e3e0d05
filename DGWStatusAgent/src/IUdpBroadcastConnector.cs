/*
 * Contract for a UDP endpoint that is started and stopped as a server and reports data and link
 * status through registered handlers.
 */
using System.Net;
using System.Net.Sockets;

namespace DGWStatusAgent
{
    internal interface IUdpBroadcastConnector
    {
        void StartServer();
        void StopServer();

        /// <summary>
        /// Unlike the TCP contract, each write names its own destination address and port.
        /// </summary>
        void WriteData(IPAddress remoteAddress, int remotePort, byte[] dataToWrite);

        void RegisterIncomingDataHandler(MessageRecivedHandle hndl);
        void DeregisterIncomingDataHandler(MessageRecivedHandle hndl);
        void RegisterLinkStatusHandler(LinkStatusUpdate hndl);
        void DeregisterLinkStatusHandler(LinkStatusUpdate hndl);
    }
}
