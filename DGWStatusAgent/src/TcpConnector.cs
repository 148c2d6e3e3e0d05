/*
 * Keeps one TCP connection from a fixed local endpoint to a fixed remote endpoint and cuts its
 * byte stream into length-prefixed frames. Connect starts an asynchronous connect; ConnectCallback
 * then obtains the stream, raises Connected and posts the first read. Each ReadCallback appends
 * bytes to a shared buffer, hands every complete frame to MessageReceived with the remote
 * endpoint, and posts the next read, so reading continues until an error or a zero-byte read.
 * Writes are asynchronous and need the stream set by ConnectCallback. Failures are reported
 * through LinkStatusChange as Disconnected or LinkLost rather than thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
using log4net;
using log4net.Config;

namespace DGWStatusAgent
{
    /// <summary>
    /// Encapsulates establishing a TCP connection and reading and writing from that connection.
    /// </summary>
    internal sealed class TcpConnector : ITcpClientConnector, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced by Connect and cleared by Disconnect and Dispose, while the async callbacks on
        /// pool threads read it too.
        /// </summary>
        private TcpClient _tcpClient = null;
        private readonly IPAddress _remoteIpAddress = null;
        private readonly IPAddress _localIpAddress = null;
        private readonly int _remotePort = 0;
        private readonly int _localPort = 0;
        private readonly IPEndPoint _remoteEndpoint = null;
        private NetworkStream _stream = null;
        /// <summary>
        /// Bytes received but not yet cut into frames; a frame split across reads waits here until
        /// its remaining bytes arrive.
        /// </summary>
        private List<byte> _incomingMessageBuffer = new List<byte>();
        private bool _disposed = false;
        /// <summary>
        /// Lets us know we are intentionally closing out the TCP connection.
        /// </summary>
        private bool _shuttingDown = false;

        /// <summary>
        /// Handlers get each complete frame, including its two-byte length prefix, on the thread
        /// that completed the read.
        /// </summary>
        public event MessageRecivedHandle MessageReceived;
        public event LinkStatusUpdate LinkStatusChange;

        /// <summary>
        /// Accessor for the remote IP Endpoint, which is composed of the IP address and port
        /// of the remote side of the connection.
        /// </summary>
        public IPEndPoint RemoteEndpoint
        {
            get { return _remoteEndpoint; }
        }

        /// <summary>
        /// Constructs a new object that can be used to send and receive TCP
        /// messages.
        /// </summary>
        /// <param name="remoteIpAddress">IP address of the machine to send messages to and from.</param>
        /// <param name="remotePort">TCP Port of the machine to send messages to and from.</param>
        /// <param name="localIpAddress">The local IP Address that the TCP connection uses.</param>
        /// <param name="localPort">The local TCP Port that the connection uses.</param>
        public TcpConnector(IPAddress remoteIpAddress, int remotePort, IPAddress localIpAddress, int localPort)
        {
            _remoteIpAddress = remoteIpAddress;
            _localIpAddress = localIpAddress;
            _remotePort = remotePort;
            _localPort = localPort;
            _remoteEndpoint = new IPEndPoint(_remoteIpAddress, _remotePort);
            _shuttingDown = false;
        }

        /// <summary>
        /// Any previous client is closed before a new one is bound to the local endpoint, so a
        /// repeated call replaces the connection. Returns at once; the outcome arrives through
        /// LinkStatusChange.
        /// </summary>
        public void Connect()
        {
            log.InfoFormat("TcpConnector.Connect: TCP Connection attempt from {0}:{1} to {2}:{3}.", _localIpAddress, _localPort, _remoteIpAddress, _remotePort);
            // Cleared so a failure on the new connection is logged as a lost link again.
            _shuttingDown = false;
            IPEndPoint localEp = new IPEndPoint(_localIpAddress, _localPort);
            if(_tcpClient != null)
            {
                log.Error("TcpConnector.Connect: There is an existing connection!  Closing it down.");
                _tcpClient.Close();
            }
            _tcpClient = new TcpClient(localEp);
            _tcpClient.BeginConnect(_remoteIpAddress, _remotePort, new AsyncCallback(ConnectCallback), null);
        }

        public void Disconnect()
        {
            // Set before closing so the pending read that fails as a result is not logged as a
            // lost link; ReadCallback still raises LinkLost. Partial frames are dropped so a later
            // connection does not start mid-frame. No status event is raised here.
            _shuttingDown = true;

            // Discard messages that have not been completely received.
            if (_incomingMessageBuffer != null)
            {
                _incomingMessageBuffer.Clear();
            }

            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }

            if(_stream != null)
            {
                NetworkStream s = _stream;
                _stream = null;
                s.Dispose();
            }
        }

        /// <summary>
        /// Nothing is thrown to the caller: any failure to start the write, including a null stream
        /// before ConnectCallback has run, raises Disconnected. Completion is handled in
        /// WriteCallback.
        /// </summary>
        public void WriteData(byte[] dataToWrite)
        {
            try
            {
                // Start an asynchronous write. 
                _stream.BeginWrite(dataToWrite, 0, dataToWrite.Length, new AsyncCallback(WriteCallback), null);
            }
            catch (System.IO.IOException ex)
            {
                log.WarnFormat("TcpConnector.WriteData: TCP Write failed to {0}:{1}  Encountered exception {2}", _remoteEndpoint.Address, _remoteEndpoint.Port, ex);
                // Socket errors reach here wrapped in IOException, so the error code comes from
                // the inner exception.
                SocketException se = ex.InnerException as SocketException;
                if (se != null)
                {
                    log.WarnFormat("TcpConnector.WriteData: Socket error code: {0}", se.ErrorCode);
                }
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
            catch (System.ObjectDisposedException ode)
            {
                log.ErrorFormat("TcpConnector.WriteData: Network stream is closed {0}", ode);
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
            catch (Exception ex)
            {
                if (ex is ArgumentNullException || ex is ArgumentOutOfRangeException)
                {
                    log.Error("TcpConnector.WriteData: ArgumentNullException or ArgumentOutOfRangeException.");
                }
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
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

        /// <summary>
        /// EndConnect throws when the connect is refused or times out, which the catch turns into
        /// Disconnected.
        /// </summary>
        private void ConnectCallback(IAsyncResult result)
        {
            try
            {
                _tcpClient.EndConnect(result);
                // Linger on with a zero timeout makes Close reset the connection and drop unsent
                // data instead of waiting for it to drain.
                _tcpClient.LingerState = new LingerOption(true, 0);
                _stream = _tcpClient.GetStream();
                log.InfoFormat("TcpConnector.ConnectCallback: TCP Connect successful with {0}:{1}", _remoteEndpoint.Address, _remoteEndpoint.Port);
                if (LinkStatusChange != null)
                {
                    // Raised after the stream is set, so handlers can write at once.
                    LinkStatusChange(LinkStatus.Connected);
                }
                // The buffer travels as the async state so ReadCallback can find the bytes this
                // read filled.
                byte[] buffer = new byte[_tcpClient.ReceiveBufferSize];
                _stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), buffer);
            }
            catch (Exception ex)
            {
                log.WarnFormat("TcpConnector.ConnectCallback: TCP Connect failed with {0}:{1}  Encountered exception {2}", _remoteEndpoint.Address, _remoteEndpoint.Port, ex);
                SocketException se = ex as SocketException;
                if (se != null)
                {
                    log.WarnFormat("TcpConnector.ConnectCallback: Socket error code: {0}", se.ErrorCode);
                }
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// A throwing EndRead raises LinkLost and a zero-byte read raises Disconnected; neither
        /// posts another read, so the read loop ends there.
        /// </summary>
        private void ReadCallback(IAsyncResult result)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = _stream.EndRead(result);
            }
            catch
            {
                // This gets thrown if the network cable is pulled, _or_ we are deliberately shutting down the connection.
                if (_shuttingDown == false)
                {
                    log.WarnFormat("TcpConnector.ReadCallback: TCP Link lost with {0}:{1}", _remoteEndpoint.Address, _remoteEndpoint.Port);
                }
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.LinkLost);
                }
                return;
            }
            if (bytesRead == 0)
            {
                // If there are zero bytes to read, the remote side has shut down the connection.
                log.WarnFormat("TcpConnector.ReadCallback: TCP Link disconnected with {0}:{1}", _remoteEndpoint.Address, _remoteEndpoint.Port);
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
            else
            {
                byte[] recvBuf = result.AsyncState as byte[];
                // Only the first bytesRead bytes are valid; a buffer filled with 300 bytes appends
                // just those 300.
                _incomingMessageBuffer.AddRange(recvBuf.Take(bytesRead));

                // One read can complete several frames, so CheckBuffer runs until it finds none;
                // leftover bytes wait for the next read.
                byte[] msg = CheckBuffer();
                while(msg != null)
                {
                    if(MessageReceived != null)
                    {
                        MessageReceived(msg, RemoteEndpoint);
                    }
                    msg = CheckBuffer();
                }
                try
                {
                    // Perform another read until we disconnect.
                    byte[] newReadBuffer = new byte[_tcpClient.ReceiveBufferSize];
                    // Reposting only after the frames are dispatched keeps one read pending at a
                    // time, so bytes are appended in arrival order.
                    _stream.BeginRead(newReadBuffer, 0, newReadBuffer.Length, new AsyncCallback(ReadCallback), newReadBuffer);
                }
                catch (Exception ex)
                {
                    log.WarnFormat("TcpConnector.ReadCallback: TCP Read failed with {0}:{1}  Encountered exception {2}", _remoteEndpoint.Address, _remoteEndpoint.Port, ex);
                    SocketException se = ex as SocketException;
                    if (se != null)
                    {
                        log.WarnFormat("TcpConnector.ReadCallback: Socket error code: {0}", se.ErrorCode);
                    }
                    if (LinkStatusChange != null)
                    {
                        LinkStatusChange(LinkStatus.Disconnected);
                    }
                }
            }
        }

        private void WriteCallback(IAsyncResult result)
        {
            // A write that fails after it started, as when the peer resets the connection, is
            // reported like one that fails to start.
            try
            {
                // After Disconnect or Dispose the stream is null and the completion is ignored.
                if (_stream != null)
                {
                    _stream.EndWrite(result);
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("TcpConnector.WriteCallback: TCP Write failed to {0}:{1}  Encountered exception {2}", _remoteEndpoint.Address, _remoteEndpoint.Port, ex);
                if (LinkStatusChange != null)
                {
                    LinkStatusChange(LinkStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// Returns prefix plus payload only once all of it is buffered, removing those bytes;
        /// otherwise returns null and leaves the buffer untouched. For a prefix of 5 and 9 buffered
        /// bytes, the first 7 form the frame and 2 remain. A prefix of 0 yields a 2-byte frame.
        /// </summary>
        private byte[] CheckBuffer()
        {
            byte[] msg = null;
            if (_incomingMessageBuffer.Count >= 2)
            {
                ushort msgSize = Utils.GetU16Bit((_incomingMessageBuffer.GetRange(0, 2)).ToArray(), 0);
                if (_incomingMessageBuffer.Count >= msgSize + 2)
                {
                    msg = _incomingMessageBuffer.GetRange(0, msgSize + 2).ToArray();
                    _incomingMessageBuffer.RemoveRange(0, msgSize + 2);
                }
            }
            return msg;
        }

        /// <summary>
        /// Guarded by _disposed so repeated calls do nothing. Unlike Disconnect it disposes the
        /// stream before closing the client and sets no shutdown flag or event; the buffer
        /// reference is released too.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                if (_incomingMessageBuffer != null)
                {
                    _incomingMessageBuffer.Clear();
                    _incomingMessageBuffer = null;
                }

                if (_stream != null)
                {
                    NetworkStream s = _stream;
                    _stream = null;
                    s.Dispose();
                }

                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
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
