/*
 * Wraps one connection to a data gateway. A TCP link drives a TcpConnector control channel with
 * keep-alive and reconnection timers; any other link type drives a UdpConnector discovery server
 * with a broadcast timer. The constructor builds the timers and takes a unique ID. Initialize
 * supplies the remote endpoint and starts the connector, and Deinitialize or Dispose tear it down
 * again. Connector callbacks and timer ticks are not acted on here but raised as LinkEvent,
 * TimerEvent and MnisMessageHandler events, and the subscriber calls back into LinkStatusChange
 * and HandleTimerEvent, which start and stop the timers and drive keep-alives and reconnects.
 */
using System;
using System.Linq;
using System.Net;

using log4net;
using System.Reflection;
using System.Timers;

namespace DGWStatusAgent
{
    /// <summary>
    /// Link abstraction to encapsulate connection to DGW Channels and 
    /// management of KeepAlives and reconnections
    /// use UDP broadcast to cast discovery messages
    /// </summary>
    public class Link : IDisposable
    {
        /// <summary>
        /// Each constructed Link takes the next value, starting at 1. LinkManager uses it as the
        /// dictionary key, so two links must never share one; it is only ever incremented.
        /// </summary>
        public static uint unique_connection_ID_ = 1;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private CfgMgr _cfgmgr;

        private IPAddress _remoteIP;
        private IPAddress _localIP;
        private int _remotePort;
        private int _localPort;
        private IPEndPoint _remoteEndPoint;

        private TcpConnector _ctrlChnlLink;   //Only Control channel is implemented and supported
        private UdpConnector _discChnlLink;

        /// <summary>
        /// Last status passed to LinkStatusChange; Disconnected after construction and after
        /// Deinitialize. SendCtrlChnlPacket writes only while it is Connected.
        /// </summary>
        private LinkStatus _chnlLinkStatus;
        private Timer _keepAliveTimer;
        private Timer _ctrlChnlReconnectionTimer;
        private System.Timers.Timer _broadcastTimer;
        private bool disposed = false;
        private uint _connectionID;
        private LinkStatusType _linkType;

        /// <summary>
        /// Reset to Invalid whenever a TCP link goes down in LinkStatusChange; any other value
        /// arrives only through the public setter.
        /// </summary>
        private GWOperationStatusType _gwOperationStatusType = GWOperationStatusType.Invalid;
        private GWType _gwType;
        private int _gwSiteID;
        private byte _caiNetworkID;
        /// <summary>
        /// Keep-alives sent since the last reset. HandleTimerEvent raises it on each send, and
        /// LinkManager sets it back to 0 when a keep-alive response arrives or the link comes up.
        /// </summary>
        private uint _keepAlivesMissed;

        public LinkStatus ChnlLinkStatus
        {
            get { return _chnlLinkStatus; }
        }

        public IPAddress RemoteAddress
        {
            get { return _remoteIP; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return _remoteEndPoint; }
        }

        public GWOperationStatusType OperationStatusType
        {
            get { return _gwOperationStatusType; }
            set { _gwOperationStatusType = value; }
        }
        public event MnisMessageHandler MnisMessageHandler;
        public event LinkEventHandler LinkEvent;
        public event TimerEventHandler TimerEvent;

        public uint connectionID
        {
            get { return _connectionID; }
        }

        public LinkStatusType LinkType
        {
            get { return _linkType; }
        }

        public uint KeepAliveMissed
        {
            get { return _keepAlivesMissed; }
            set { _keepAlivesMissed = value; }
        }

        public GWType GwType
        {
            get { return _gwType; }
            set { _gwType = value; }
        }

        public int GwSiteID
        {
            get { return _gwSiteID; }
            set { _gwSiteID = value; }
        }

        public byte CAINetworkID
        {
            get { return _caiNetworkID; }
            set { _caiNetworkID = value; }
        }

        public Link(LinkStatusType linkType, IPAddress localIP, int localPort)
        {
            // CfgMgr supplies the keep-alive, broadcast and reconnect delays in seconds and takes
            // back the local port in Deinitialize.
            _cfgmgr = CfgMgr.Instance;
            _linkType = linkType;
            _localIP = localIP;
            _localPort = localPort;

            _chnlLinkStatus = LinkStatus.Disconnected;
            // All three timers are built for every link type but left stopped with the default
            // interval; LinkStatusChange and RetryConnection set the interval before each Start.
            _keepAliveTimer = new Timer();
            _keepAliveTimer.Elapsed += OnHandleKeepAliveTimerElapsed;
            _ctrlChnlReconnectionTimer = new Timer();
            _ctrlChnlReconnectionTimer.Elapsed += OnHandleReconnectionAttemptTimerElapsed;
            //Initialize broadcast timer even if the connection is tcp based.. we need timer handlers for them
            _broadcastTimer = new System.Timers.Timer();
            _broadcastTimer.Elapsed += OnHandleBroadcastTimerElapsed;
            // Post-increment: this link takes the current counter value and the next link gets one
            // more, so the first two links get IDs 1 and 2.
            _connectionID = unique_connection_ID_++;

            _gwType = GWType.Invalid;
            _gwSiteID = 0;
            _caiNetworkID = 0;
            _keepAlivesMissed = 0;
        }

        public void Initialize(IPAddress remoteIP, int remotePort)
        {
            _remoteIP = remoteIP;
            _remotePort = remotePort;
            // RemoteEndPoint stays null until this call, which LinkManager checks before comparing
            // gateway addresses.
            _remoteEndPoint = new IPEndPoint(_remoteIP, _remotePort);

            log.WarnFormat("Link.Initialize: Link[{0}] RemoteEndpoint[{1}:{2}]", _connectionID, _remoteIP, _remotePort);

            // The type fixed at construction picks the connector, so a link only ever holds one of
            // _ctrlChnlLink and _discChnlLink; Deinitialize and Dispose test each for null to know
            // which one to tear down.
            if (LinkStatusType.TCP == _linkType)
            {
                _ctrlChnlLink = new TcpConnector(_remoteIP, _remotePort, _localIP, _localPort);
                // Handlers are registered before Connect, so any status change or data the
                // connector reports once connecting begins reaches this link.
                _ctrlChnlLink.RegisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));
                _ctrlChnlLink.RegisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingPacket));
                _ctrlChnlLink.Connect();
            }
            else
            {
                _discChnlLink = new UdpConnector(_remoteIP, _remotePort, _localIP, _localPort);
                _discChnlLink.RegisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));
                // Discovery traffic goes through OnHandleIncomingDiscPacket, which parses with
                // GetMnisDiscMessage instead of the control-channel parser.
                _discChnlLink.RegisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingDiscPacket));
                _discChnlLink.StartServer();
            }
        }

        /// <summary>
        /// With cleanup false the timers are only stopped and can be restarted after a new
        /// Initialize. With cleanup true all three are disposed and the link type's own fields set
        /// to null, and LinkStatusChange, RetryConnection and HandleTimerEvent use them without a
        /// null check. Either way the connectors are dropped, so Initialize must run again before
        /// the link is used.
        /// </summary>
        public void Deinitialize(bool cleanup)
        {
            // Status is cleared first, so SendCtrlChnlPacket drops anything sent from here on,
            // even before the connector is released.
            _chnlLinkStatus = LinkStatus.Disconnected;
            if (null != _ctrlChnlLink)
            {
                // Both timers are stopped whatever cleanup says, so no tick fires against a
                // connector that is about to be released.
                _keepAliveTimer.Stop();
                _ctrlChnlReconnectionTimer.Stop();

                if (true == cleanup)
                {
                    //Release Timer handles
                    if (null != _keepAliveTimer)
                    {
                        Timer temKeepAliveTimer = _keepAliveTimer;
                        _keepAliveTimer = null;
                        temKeepAliveTimer.Dispose();
                    }

                    if (null != _ctrlChnlReconnectionTimer)
                    {
                        Timer temCtrlChnlReconnectionTimer = _ctrlChnlReconnectionTimer;
                        _ctrlChnlReconnectionTimer = null;
                        temCtrlChnlReconnectionTimer.Dispose();
                    }
                    // Every link type creates the broadcast timer too.
                    _broadcastTimer?.Dispose();
                }

                // Fresh delegates still remove the ones added in Initialize, because delegate
                // equality compares target and method, not the delegate instance.
                _ctrlChnlLink.DeregisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingPacket));
                _ctrlChnlLink.DeregisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));

                TcpConnector temctrlChnlLink = _ctrlChnlLink;
                _ctrlChnlLink = null;
                // The field is cleared before Disconnect and Dispose, so SendCtrlChnlPacket, which
                // checks it for null, stops writing to this connector.
                temctrlChnlLink.Disconnect();
                temctrlChnlLink.Dispose();
                // The local port goes back to CfgMgr only in this TCP branch; the UDP branch
                // returns none.
                _cfgmgr.freeLocalPort((ushort)_localPort);
            }

            //UDP - Discovery link   
            if (null != _discChnlLink)
            {
                // Broadcasting stops before the server is released, whatever cleanup says.
                _broadcastTimer.Stop();
                //release broadcast timer
                if (true == cleanup)
                {
                    if (null != _broadcastTimer)
                    {
                        System.Timers.Timer temBroadcastTimer = _broadcastTimer;
                        _broadcastTimer = null;
                        temBroadcastTimer.Dispose();
                    }
                    // Every link type creates the keep-alive and reconnection timers too.
                    _keepAliveTimer?.Dispose();
                    _ctrlChnlReconnectionTimer?.Dispose();
                }

                _discChnlLink.DeregisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingDiscPacket));
                _discChnlLink.DeregisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));

                UdpConnector temDiscChnlLink = _discChnlLink;
                _discChnlLink = null;
                // The server is stopped before Dispose, after its handlers were removed, so
                // nothing it reports while stopping reaches this link.
                temDiscChnlLink.StopServer();
                temDiscChnlLink.Dispose();
            }
        }

        /// <summary>
        /// Stores the new status and starts or stops timers to match. On Connected a TCP link
        /// cancels any pending reconnection and restarts keep-alives every KeepAliveDelay seconds,
        /// so 10 gives an Interval of 10000 ms; any other link starts broadcasting every
        /// BroacastDelay seconds. On Disconnected or LinkLost only a TCP link reacts, and any other
        /// status is only stored.
        /// </summary>
        public void LinkStatusChange(LinkStatus status)
        {
            log.InfoFormat("Link.LinkStatusChange: Link[{0}] LinkStatus[{1}], LinkType[{2}]", _connectionID, status,_linkType);
            _chnlLinkStatus = status;
            switch (_chnlLinkStatus)
            {
                case LinkStatus.Connected:
                    if (LinkStatusType.TCP == _linkType)
                    {
                        _ctrlChnlReconnectionTimer.Stop();
                        //Reinitialize the Keepalive duration
                        _keepAliveTimer.Interval = _cfgmgr.KeepAliveDelay * 1000;
                        _keepAliveTimer.Start();
                    }
                    else
                    {
                        _broadcastTimer.Interval = _cfgmgr.BroacastDelay * 1000;
                        _broadcastTimer.Start();
                    }
                    break;
                case LinkStatus.Disconnected:
                case LinkStatus.LinkLost:
                    if (LinkStatusType.TCP == _linkType)
                    {
                        // Clears the gateway operation status, stops both timers, then unhooks and
                        // disconnects the connector, so a later reconnect must register the
                        // handlers again, as HandleTimerEvent does.
                        _gwOperationStatusType = GWOperationStatusType.Invalid;

                        _keepAliveTimer.Stop();
                        _ctrlChnlReconnectionTimer.Stop();

                        // With the handlers removed first, nothing the connector reports while
                        // disconnecting reaches this link.
                        _ctrlChnlLink.DeregisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingPacket));
                        _ctrlChnlLink.DeregisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));
                        _ctrlChnlLink.Disconnect();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acts on a keep-alive or reconnection tick; broadcast ticks and any other ID fall to the
        /// default case and do nothing.
        /// </summary>
        public void HandleTimerEvent(object sender, ElapsedEventArgs e, TimerID timer)
        {
            switch (timer)
            {
                case TimerID.KeepAliveTimer:
                    {
                        // The counter is compared before it is raised. With MAX_KEEP_ALIVES_MISSED
                        // at 3, say, keep-alives go out while it reads 0, 1, 2 and 3, and a fifth
                        // tick with no response in between reports Disconnected instead.
                        if (_keepAlivesMissed <= AgentConstants.MAX_KEEP_ALIVES_MISSED)
                        {
                            SendKeepAlive(sender);
                            _keepAlivesMissed++;
                        }
                        else
                        {
                            log.DebugFormat("Link.HandleTimerEvent: GW not responding...Link[{0}] timeID{1} MaxKeepAlivesMissed{2} reattempting connection...", _connectionID, timer, _keepAlivesMissed);
                            //GW not responding.. 
                            if (null != LinkEvent)
                            {
                                // Raised like a connector status change, so LinkManager hands
                                // Disconnected back to LinkStatusChange, which stops this timer
                                // and disconnects the channel.
                                LinkEvent(this, LinkStatus.Disconnected);
                            }
                        }
                        break;
                    }
                case TimerID.ReconnectionTimer:
                    {
                        log.DebugFormat("Link.HandleTimerEvent: Time to attempt reconnection Link[{0}]", _connectionID);
                        // Stopped so each RetryConnection gives a single attempt. The handlers
                        // removed on disconnect are registered again before Connect.
                        _ctrlChnlReconnectionTimer.Stop();
                        _ctrlChnlLink.RegisterLinkStatusHandler(new LinkStatusUpdate(OnHandleLinkStatusChange));
                        _ctrlChnlLink.RegisterIncomingDataHandler(new MessageRecivedHandle(OnHandleIncomingPacket));
                        try
                        {
                            _ctrlChnlLink.Connect();
                        }
                        catch (System.Net.Sockets.SocketException ex)
                        {
                            // Only SocketException is caught and logged; the link then stays down
                            // with the reconnection timer stopped until RetryConnection runs
                            // again.
                            log.Warn("Link.HandleTimerEvent: Failed to reconnect. {0}", ex);                           
                        }
                        break;
                    }
                default:
                    //Not supposed to happen
                    break;
            }
        }

        private void SendKeepAlive(object sender)
        {
            log.DebugFormat("Link:SendKeepAlive: Sending KeepAlive on Link[{0}]", _connectionID);
            KeepAliveRequestMessage keepAliveMessage = new KeepAliveRequestMessage();
            SendCtrlChnlPacket(keepAliveMessage);
        }

        /// <summary>
        /// Drops the packet unless the link is Connected, the message builds its WireBuffer and a
        /// control connector exists; the caller gets no sign of a drop.
        /// </summary>
        public void SendCtrlChnlPacket(MnisCtrlChnlMessage packet)
        {
            //Ignore packets if the channel is not up.
            if (LinkStatus.Connected == _chnlLinkStatus)
            {
                if ((true == packet.ConstructForSend()) && (null != _ctrlChnlLink))
                {
                    _ctrlChnlLink.WriteData(packet.WireBuffer);
                }
            }
        }

        public void SendUdpPacket(MnisDataGwDiscovery packet)
        {
            // A remote port of 0, which the field holds until Initialize stores one, leaves no
            // destination, so nothing is sent.
            if (0 == _remotePort)
            {
                return;
            }
            if ((true == packet.ConstructForSend()) && (null != _discChnlLink))
            {
                // UDP needs the destination with each write, so the gateway address and port from
                // Initialize go with the buffer.
                _discChnlLink.WriteData(_remoteIP, _remotePort, packet.WireBuffer);
            }
        }

        public void RetryConnection()
        {
            // ReconnectDelay is in seconds, so 5 gives an Interval of 5000 ms. The timer keeps its
            // default AutoReset, but HandleTimerEvent stops it on the first tick.
            _ctrlChnlReconnectionTimer.Interval = 1000 * _cfgmgr.ReconnectDelay;
            _ctrlChnlReconnectionTimer.Start();
            log.DebugFormat("Link.RetryConnection: Starting reconnection timer for Link[{0}] Interval[{1}]", _connectionID, _ctrlChnlReconnectionTimer.Interval);
        }

        /// <summary>
        /// Subscriptions use delegate equality, so the Deregister methods remove an equal handler
        /// added earlier; removing one never added does nothing.
        /// </summary>
        public void RegisterIncomingMnisMessageHandler(MnisMessageHandler hndl)
        {
            MnisMessageHandler += hndl;
        }

        public void DeregisterIncomingMnisMessageHandler(MnisMessageHandler hndl)
        {
            MnisMessageHandler -= hndl;
        }

        public void RegisterLinkStatusChangeHandler(LinkEventHandler hndl)
        {
            LinkEvent += hndl;
        }

        public void DeregisterLinkStatusChangeHandler(LinkEventHandler hndl)
        {
            LinkEvent -= hndl;
        }

        public void RegisterTimerEventHandler(TimerEventHandler hndl)
        {
            TimerEvent += hndl;
        }

        public void DeregisterTimerEventHandler(TimerEventHandler hndl)
        {
            TimerEvent -= hndl;
        }

        /// <summary>
        /// timer event handler functions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnHandleKeepAliveTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Each of the three Elapsed handlers only tags the tick with its TimerID and raises
            // TimerEvent with this link as source. They run on a thread pool thread, since no
            // SynchronizingObject is set, and with no subscriber the tick is dropped.
            if (null != TimerEvent)
            {
                TimerEvent(this, sender, e, TimerID.KeepAliveTimer);
            }
        }

        private void OnHandleReconnectionAttemptTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            if (null != TimerEvent)
            {
                TimerEvent(this, sender, e, TimerID.ReconnectionTimer);
            }
        }

        private void OnHandleBroadcastTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            if (null != TimerEvent)
            {
                TimerEvent(this, sender, e, TimerID.BroadcastTimer);
            }
        }

        /// <summary>
        /// functions to handle events from communication layer
        /// </summary>
        /// <param name="status"></param>
        private void OnHandleLinkStatusChange(LinkStatus status)
        {
            // The status is not applied here; it is forwarded with this link as sender, and the
            // subscriber decides when LinkStatusChange runs.
            if (null != LinkEvent)
            {
                LinkEvent(this, status);
            }
        }

        private void OnHandleIncomingPacket(byte[] receivedBytes, IPEndPoint remoteEndpoint)
        {
            log.DebugFormat("Link.OnHandleIncomingPacket: message received on Link[{0}]", _connectionID);
            // The whole receive buffer goes to the factory. A null result is dropped, as is any
            // message when no MnisMessageHandler subscriber exists.
            MnisMessage incomingMessage = MnisMessageFactory.GetMnisMessage(receivedBytes, (ushort)receivedBytes.Length);
            if ((null != incomingMessage) && (null != MnisMessageHandler))
            {
                MnisMessageHandler(this, incomingMessage, remoteEndpoint);
            }
        }

        private void OnHandleIncomingDiscPacket(byte[] receivedBytes, IPEndPoint remoteEndpoint)
        {
            // The sender endpoint is logged and passed on, because for discovery it carries the
            // gateway's address.
            log.DebugFormat("Link.OnHandleIncomingDiscPacket: message received on Link[{0}] from [{1}:{2}]", _connectionID, remoteEndpoint.Address, remoteEndpoint.Port);            
            MnisMessage incomingMessage = MnisMessageFactory.GetMnisDiscMessage(receivedBytes, (ushort)receivedBytes.Length);
            if ((null != incomingMessage) && (null != MnisMessageHandler))
            {
                MnisMessageHandler(this, incomingMessage, remoteEndpoint);
            }
        }

        /// <summary>
        /// Stops and releases each timer and connector behind a null check, clearing each field
        /// before its Dispose; fields already nulled by Deinitialize(true) are skipped. The
        /// disposed flag makes later calls do nothing. With disposing false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    //Release Timer handles
                    if (null != _keepAliveTimer)
                    {
                        Timer temKeepAliveTimer = _keepAliveTimer;
                        _keepAliveTimer = null;
                        temKeepAliveTimer.Stop();
                        temKeepAliveTimer.Dispose();
                    }

                    if (null != _ctrlChnlReconnectionTimer)
                    {
                        Timer temCtrlChnlReconnectionTimer = _ctrlChnlReconnectionTimer;
                        _ctrlChnlReconnectionTimer = null;
                        temCtrlChnlReconnectionTimer.Stop();
                        temCtrlChnlReconnectionTimer.Dispose();
                    }

                    if (null != _broadcastTimer)
                    {
                        System.Timers.Timer temBroadcastTimer = _broadcastTimer;
                        _broadcastTimer = null;
                        temBroadcastTimer.Stop();
                        temBroadcastTimer.Dispose();
                    }

                    if (null != _ctrlChnlLink)
                    {
                        TcpConnector temctrlChnlLink = _ctrlChnlLink;
                        _ctrlChnlLink = null;
                        temctrlChnlLink.Disconnect();
                        temctrlChnlLink.Dispose();
                    }

                    //UDP - Discovery link   
                    if (null != _discChnlLink)
                    {
                        UdpConnector temDiscChnlLink = _discChnlLink;
                        _discChnlLink = null;
                        temDiscChnlLink.StopServer();
                        temDiscChnlLink.Dispose();
                    }
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            // GC.SuppressFinalize tells the runtime that no finalization is needed once the
            // resources are released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
