/*
 * Two identically shaped delegates carrying an M-NIS message, its sender and remote endpoint.
 */
using System.Net;

namespace DGWStatusAgent
{
    public delegate void MnisMessageHandler(object sender, MnisMessage message, IPEndPoint remoteEndpoint);
    public delegate void MnisMessageReceived(object sender, MnisMessage message, IPEndPoint remoteEndpoint);
}
