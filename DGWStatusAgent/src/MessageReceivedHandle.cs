/*
 * Callback type for raw received bytes together with the sender's endpoint.
 */
using System.Net;

namespace DGWStatusAgent
{
    public delegate void MessageRecivedHandle(byte[] receivedBytes, IPEndPoint dataFrom);
}
