/*
 * Contract for a TCP client link: connect, disconnect and write bytes, with handlers registered
 * for incoming data and link-status changes.
 */
using System.Net.Sockets;

namespace DGWStatusAgent
{
    internal interface ITcpClientConnector
    {
        void Connect();
        void Disconnect();
        void WriteData(byte[] dataToWrite);

        void RegisterIncomingDataHandler(MessageRecivedHandle hndl);
        void DeregisterIncomingDataHandler(MessageRecivedHandle hndl);
        void RegisterLinkStatusHandler(LinkStatusUpdate hndl);
        void DeregisterLinkStatusHandler(LinkStatusUpdate hndl);
    }
}
