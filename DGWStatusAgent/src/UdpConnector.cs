using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using log4net;
using log4net.Config;

namespace DGWStatusAgent
{
    /// <summary>
    /// UdpConnector establishes a UDP connection given a IP address and port.  It writes
    /// UDP datagrams to the given IP:Port, and receives all UDP datagrams to the given IP:Port.
    /// </summary>
    internal sealed class UdpConnector : IUdpBroadcastConnector, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until StartServer succeeds, and null again after a failed start or a stop.
        /// </summary>
        private UdpClient _udpClient = null;
        private readonly IPEndPoint _localEndPoint = null;
        private readonly IPEndPoint _remoteEndPoint = null;
        private bool _disposed = false;

        public event MessageRecivedHandle MessageReceived;
        public event LinkStatusUpdate LinkStatusChange;

        /// <summary>
        /// Constructs a UDP connection object for a given IP address and port
        /// </summary>
        /// <param name="remoteAddress">IP address to send UDP messages to and receive UDP messages from.</param>
        /// <param name="sendPort">Port to send and receive from.</param>
        public UdpConnector(IPAddress remoteAddress, int sendPort, IPAddress localAddress, int localPort)
        {
            _localEndPoint = new IPEndPoint(localAddress, localPort);
            _remoteEndPoint = new IPEndPoint(remoteAddress, sendPort);
        }

        /// <summary>
        /// Binds the local endpoint and begins receiving. Connected is raised once the first
        /// receive is posted, not when a peer answers.
        /// </summary>
        public void StartServer()
        {
            try
            {
                // Closing the previous client frees the local endpoint so it can be bound again.
                // It is let go first, so its failing receive is not taken for the new client's.
                if (_udpClient != null)
                {
                    UdpClient previousClient = _udpClient;
                    _udpClient = null;
                    previousClient.Close();
                }

                // Setup a new connection with our local IP & port used to receive UDP datagrams.
                _udpClient = new UdpClient(_localEndPoint);
                _udpClient.EnableBroadcast = true; // Very important, UdpClient() android app reply would be discarded if this property is not setting

                UdpState udpState = new UdpState()
                {
                    Client = _udpClient,
                    EndPoint = _localEndPoint
                };

                // Asynchronously read data.
                _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpState);

                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Connected);
                }
            }
            catch(SocketException se)
            {
                log.DebugFormat("UdpConnector.StartServer: SocketException. Socket error code: {0}. Exception info: {1}", se.ErrorCode, se);
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
                // Cleared so that WriteData returns early instead of using a client that never
                // bound.
                _udpClient = null;
            }
        }
        public void StopServer()
        {
            if (_udpClient == null)
            {
                log.Warn("UdpConnector.StopServer: The server is already stopped.");
                return;
            }
            try
            {
                // Shutdown runs before Close to stop both directions. The finally block closes and
                // clears the client and raises Disconnected even when shutdown fails.
                _udpClient.Client.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException se)
            {
                log.ErrorFormat("UdpConnector.StopServer: SocketException. Socket error code: {0}. Exception info: {1}", se.ErrorCode, se);
            }
            finally
            {
                UdpClient stoppedClient = _udpClient;
                _udpClient = null;
                stoppedClient.Close();
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// Does nothing before StartServer succeeds. Failures are swallowed here: only argument
        /// errors are logged, and the link status is not changed.
        /// </summary>
        public void WriteData(IPAddress remoteAddress, int remotePort, byte[] dataToWrite)
        {
            if (_udpClient == null)
            {
                return;
            }
            try
            {
                IPEndPoint remoteEndPoint = new IPEndPoint(remoteAddress, remotePort);
                // The client itself is the async state, so SendCallback ends the send on the
                // client that started it.
                _udpClient.BeginSend(dataToWrite, dataToWrite.Length, remoteEndPoint, new AsyncCallback(SendCallback), _udpClient);
            }
            catch (Exception ex)
            {
                if (ex is ArgumentNullException || ex is ArgumentOutOfRangeException)
                {
                    log.Error("UdpConnector.WriteData ArgumentNullException or ArgumentOutOfRangeException.");
                }
            }
        }

        public void RegisterIncomingDataHandler(MessageRecivedHandle hndl)
        {
            MessageReceived += hndl;
        }

        public void DeregisterIncomingDataHandler(MessageRecivedHandle hndl)
        {
            MessageReceived -= hndl;
        }

        public void RegisterLinkStatusHandler(LinkStatusUpdate hndl)
        {
            LinkStatusChange += hndl;
        }

        public void DeregisterLinkStatusHandler(LinkStatusUpdate hndl)
        {
            LinkStatusChange -= hndl;
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            try
            {
                UdpState udpState = (UdpState)result.AsyncState;
                IPEndPoint endPoint = new IPEndPoint(udpState.EndPoint.Address, udpState.EndPoint.Port);
                
                if(udpState.Client != null)
                {
                    // EndReceive fills endPoint with the sender's endpoint through the ref
                    // argument, so each datagram is reported with its own sender.
                    byte[] data = udpState.Client.EndReceive(result, ref endPoint);
                    if (data != null && MessageReceived != null)
                    {
                        MessageReceived(data, endPoint);
                    }
                    // Receiving is re-armed only while a client is held; otherwise this callback
                    // ends the receive loop.
                    if (_udpClient != null)
                    {
                        udpState.Client.BeginReceive(new AsyncCallback(ReceiveCallback), udpState);
                    }
                }
            }
            catch (Exception ex)
            {
                // Closing the client completes the pending receive with an exception, so stopping
                // or restarting the server also ends up here. Only a failure of the client in use
                // raises LinkLost.
                log.DebugFormat("UdpConnector.ReceiveCallback: Encountered exception to [{0}:{1}]", _remoteEndPoint.Address, _remoteEndPoint.Port, ex);
                SocketException sexc = ex as SocketException;
                if(sexc != null)
                {
                    log.DebugFormat("Socket exception error code: {0}", sexc.ErrorCode);
                }
                if (LinkStatusChange != null && ((UdpState)result.AsyncState).Client == _udpClient)
                {
                    LinkStatusChange(LinkStatus.LinkLost);
                }
            }
        }

        private void SendCallback(IAsyncResult result)
        {
            try
            {
                UdpClient u = result.AsyncState as UdpClient;
                u.EndSend(result);
            }
            catch (Exception ex)
            {
                log.DebugFormat("UdpConnector.SendCallback: Encountered exception to [{0}:{1}]",_remoteEndPoint.Address, _remoteEndPoint.Port, ex);
                SocketException sexc = ex as SocketException;
                if (sexc != null)
                {
                    log.DebugFormat("Socket exception error code: {0}", sexc.ErrorCode);
                }
                // Unreachable network or host errors are only logged; any other send failure
                // reports LinkLost.
                if (LinkStatusChange != null && (sexc == null || (sexc.SocketErrorCode != SocketError.NetworkUnreachable && sexc.SocketErrorCode != SocketError.HostUnreachable)))
                {
                    LinkStatusChange(LinkStatus.LinkLost);
                }
            }
        }

        /// <summary>
        /// Private helper class used to keep track of UDP data sending and recieving.
        /// </summary>
        private class UdpState
        {
            public UdpClient Client;
            /// <summary>
            /// The local endpoint the receive is posted on; each sender comes from EndReceive.
            /// </summary>
            public IPEndPoint EndPoint;
        }

        /// <summary>
        /// Releases only the client; a second call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                if (_udpClient != null)
                {
                    _udpClient.Close();
                    _udpClient.Dispose();
                    _udpClient = null;
                }
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
