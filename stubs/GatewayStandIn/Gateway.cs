// Stand-in for a data gateway, a network device that cannot be had here. It answers the agent's
// control channel requests (keep-alive, set options, GW info query, status) on address:ciPort and
// its discovery requests on 0.0.0.0:discoveryPort, using the agent's own message classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DGWStatusAgent;

namespace GatewayStandIn
{
    public class Gateway
    {
        private readonly IPAddress _address;
        private readonly int _discoveryPort;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<OpCode> _answered = new List<OpCode>();
        private TcpListener _listener;
        private UdpClient _discovery;
        private volatile bool _stopped;

        public Gateway(IPAddress address, int ciPort, int discoveryPort, GWType type, ushort site, byte network, GWOperationStatusType status)
        {
            _address = address;
            CiPort = ciPort;
            _discoveryPort = discoveryPort;
            Type = type;
            Site = site;
            Network = network;
            Status = status;
        }

        public IPAddress Address { get { return _address; } }
        public int CiPort { get; private set; }
        public GWType Type { get; private set; }
        public ushort Site { get; private set; }
        public byte Network { get; private set; }
        public GWOperationStatusType Status { get; private set; }

        /// <summary>
        /// A copy of every request answered so far, by opcode, in arrival order.
        /// </summary>
        public OpCode[] Answered
        {
            get
            {
                lock (_answered)
                {
                    return _answered.ToArray();
                }
            }
        }

        public void Start()
        {
            _listener = new TcpListener(_address, CiPort);
            // A restarted gateway takes its port again while the old connections linger.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            CiPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            if (_discoveryPort != 0)
            {
                _discovery = new UdpClient();
                _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
                new Thread(DiscoveryLoop) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            _discovery?.Close();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (!_stopped)
                {
                    // A frame is a two-byte length, then that many bytes (opcode and payload).
                    byte[] header = ReadExactly(stream, 2);
                    byte[] body = ReadExactly(stream, Utils.GetU16Bit(header, 0));
                    byte[] frame = new byte[header.Length + body.Length];
                    header.CopyTo(frame, 0);
                    body.CopyTo(frame, header.Length);
                    MnisCtrlChnlMessage answer = Answer(MnisMessageFactory.GetMnisMessage(frame, (ushort)frame.Length));
                    if (answer != null && answer.ConstructForSend())
                    {
                        stream.Write(answer.WireBuffer, 0, answer.WireBuffer.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private MnisCtrlChnlMessage Answer(MnisMessage request)
        {
            MnisCtrlChnlMessage answer = null;
            if (request is KeepAliveRequestMessage)
            {
                answer = new KeepAliveResponseMessage();
            }
            else if (request is SetOptionsRequestMessage setOptions)
            {
                answer = new SetOptionsResponseMessage
                {
                    RequestId = setOptions.RequestId,
                    ResponseCode = CI_ResponseCode.Success,
                    CurrentCIVersion = Constants.CI_CURRENT_PROTOCOL_VERSION,
                    OldestCIVersion = Constants.CI_OLDEST_PROTOCOL_VERSION
                };
            }
            else if (request is GWInfoQueryRequestMessage infoQuery)
            {
                answer = new GWInfoQueryResponseMessage
                {
                    RequestId = infoQuery.RequestId,
                    GWType = (byte)Type,
                    GWSiteID = Site,
                    CAINetworkID = Network
                };
            }
            else if (request is MnisCIDataGwStatusReq statusRequest)
            {
                answer = new MnisCIDataGwStatusRes
                {
                    RequestId = statusRequest.RequestId,
                    NumSystemEntries = 1,
                    SystemId = Site,
                    SystemType = (byte)Type,
                    GWOperationStatus = (byte)Status
                };
            }
            if (answer != null)
            {
                Report(request.OpCode);
            }
            return answer;
        }

        private void DiscoveryLoop()
        {
            while (!_stopped)
            {
                IPEndPoint requester = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = _discovery.Receive(ref requester);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                var request = MnisMessageFactory.GetMnisDiscMessage(data, (ushort)data.Length) as MnisDataGwDiscoveryReq;
                if (request == null)
                {
                    continue;
                }
                var response = new MnisDataGwDiscoveryRes { RequestId = request.RequestId, DataGwCITcpPort = (ushort)CiPort };
                response.ConstructForSend();
                // The response leaves from this gateway's own address, which the agent links to.
                using (var sender = new UdpClient(new IPEndPoint(_address, 0)))
                {
                    sender.Send(response.WireBuffer, response.WireBuffer.Length, requester);
                }
                Report(request.OpCode);
            }
        }

        private void Report(OpCode request)
        {
            lock (_answered)
            {
                _answered.Add(request);
            }
            Console.WriteLine("{0} {1}:{2} answered {3}", DateTime.Now.ToString("HH:mm:ss.fff"), _address, CiPort, request);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("Connection closed");
                }
                read += n;
            }
            return buffer;
        }
    }
}
