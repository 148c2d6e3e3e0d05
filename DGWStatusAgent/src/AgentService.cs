namespace DGWStatusAgent
{
    using System;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Net;
    using log4net;
    using System.Net.Sockets;
    using Microsoft.Win32;
    using System.Linq;

    /// <summary>
    /// This is the main class that runs the service. The main entry-point functions for the service
    /// are implemented in this class.
    /// </summary>
    internal class AgentService : IDisposable
    {
        /// <summary>
        /// log4net log object instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Event log source of the agent service.
        /// </summary>
        private string _eventLogSource = null;

        /// <summary>
        /// The task runner object instance.
        /// </summary>
        private TaskRunner _runner;

        /// <summary>
        /// The config manager object instance.
        /// </summary>  
        private CfgMgr _cfgMgr;

        /// <summary>
        /// The route manager object instance.
        /// </summary>
        private RouteManager _routeManager;

        /// <summary>
        /// The log level read value.
        /// </summary>
        private byte _currentLogLevel;

        /// <summary>
        /// The link manager object instance.
        /// </summary>      
        private LinkManager _linkManager;

        /// <summary>
        /// The broadcast manager object instance.
        /// </summary>
        private BroadcastManager _broadcastManager = null;

        private bool disposed = false;

        private bool _isCIConfigStatic;
        private PipeServer _pipeServer;

        /// <summary>
        /// Is service stopping
        /// </summary>
        private volatile bool _stoppingService;


        /// <summary>
        /// Initializes a new instance of the <see cref="AgentService"/> class.
        /// Constructor for the AgentService class.
        /// </summary>
        /// <param name="eventLogSource">Event log source for the agent service</param>
        public AgentService(string eventLogSource)
        {
            // Default level 1 matches the default passed to Registry.GetValue, so the level stays
            // the same when the registry value is absent.
            _eventLogSource = eventLogSource;
            _runner = new TaskRunner(GetType().Name);
            _currentLogLevel = AgentConstants.LOGLEVEL1;
            _pipeServer = new PipeServer();
            _routeManager = new RouteManager();
        }

        /// <summary>
        /// Start method. Called when the service starts using the OnStart
        /// overriden method.
        /// </summary>
        public void Start()
        {
            _cfgMgr = CfgMgr.Instance;
            _cfgMgr.load();

            string broadcastIpAddress = IPAddress.Broadcast.ToString();
            int broadcastPort = _cfgMgr.BroadcastUDPPort;
            int localPort = _cfgMgr.LocalUDPPort;
            var remoteIpPortList = _cfgMgr.RemoteIpPortList;
            var hostIpAddress = _cfgMgr.LocalIpAddr;

            // Any configured remote endpoint selects static mode for the whole service lifetime.
            // An empty list selects broadcast discovery, and only then is _broadcastManager
            // created.
            int ciInterfaceCount = remoteIpPortList.Count;
            if (ciInterfaceCount > 0)
            {
                _isCIConfigStatic = true;
            }

            // Called directly rather than scheduled, so the registry log level is applied before
            // the start message below is logged.
            this.Queued_UpdateLogLevel(this);

            log.Warn("AgentService.Start: Starting MNIS Status Agent");

            _linkManager = new LinkManager(_isCIConfigStatic, hostIpAddress);
            // Handlers are registered before any link is created or initialized, so responses from
            // the first links reach this class.
            _linkManager.RegisterMnisMessageReceivedHandler(new MnisMessageReceived(this.OnHandleMnisMessage));
            _linkManager.RegisterSystemStatusUpdateHandler(new SystemStatusUpdate(this.OnLinkSystemStatusUpdate));
            if (_isCIConfigStatic)
            {
                Link cinfo = null;
                // Links are created and initialized in the order of the configured list, one per
                // configured address and port.
                for (int i = 0; i < ciInterfaceCount; i++)
                {
                    cinfo = _linkManager.CreateLink();
                    cinfo.Initialize(remoteIpPortList[i].RemoteIP, remoteIpPortList[i].RemotePort);
                }
            }    
            else
            {
                _broadcastManager = new BroadcastManager(hostIpAddress, localPort);
                _broadcastManager.RegisterMnisMessageReceivedHandler(new MnisMessageReceived(this.OnHandleMnisMessage));
                _broadcastManager.CreateLink();
                _broadcastManager.InitializeLink(LinkStatusType.UDP, broadcastIpAddress, broadcastPort);
            }

            _pipeServer.Start();
            _pipeServer.RegisterIncomingPipeMessageHandler(OnPipeConnection);
        }

        /// <summary>
        /// Handles MNIS message sent from Broadcast/MNIS Link. Posts the task on runner queue
        /// </summary>
        /// <param name="sender">Object which send the task</param>
        /// <param name="message">MNIS Message</param>
        /// <param name="remoteEndpoint">Remote endpoint from which message was received</param>
        private void OnHandleMnisMessage(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            // Events are dropped once the service is stopping. The flag is volatile because it is
            // set on the runner thread or at shutdown and read on the threads that raise events.
            if (!_stoppingService)
            {
                // All processing is posted to the single runner queue, so message handling, status
                // updates and route changes run one at a time in arrival order.
                _runner.Schedule(() =>
                {
                    Queued_OnReceiveMnisMessage(sender, message, remoteEndpoint);
                });
            }
        }

        /// <summary>
        /// Handles link status change sent from Broadcast/MNIS Link. Posts the task on runner queue
        /// </summary>
        /// <param name="sender">Object which send the task</param>
        /// <param name="status">Link status message</param>
        internal void OnLinkSystemStatusUpdate(object sender, SystemStatus status)
        {
            if (!_stoppingService)
            {
                _runner.Schedule(() =>
                {
                    Queued_OnLinkSystemStatusUpdate(sender, status);
                });
            }
        }

        /// <summary>
        /// Update the log level from the registry.
        /// </summary>
        /// <param name="sender">Object tht sends the Update Log Level.</param>
        public void UpdateLogLevel(object sender)
        {
            if (!_stoppingService)
            {
                _runner.Schedule(() =>
                {
                    Queued_UpdateLogLevel(sender);
                });
            }
        }

        /// <summary>
        /// Handles service shutdown. Deregisters all the event handlers, remove links.
        /// </summary>
        public void HandleShutdown()
        {
            log.Warn("AgentService.HandleShutdown: Shutting down MNIS Status Agent");
            // Set first so events still queued on the runner are dropped instead of running against
            // the link manager cleared below.
            _stoppingService = true;
            // Handlers are removed before the links are torn down so no new events are queued
            // during shutdown. A new delegate removes the registered one because delegates compare
            // equal when target and method match.
            if (_linkManager != null)
            {
                _linkManager.DeregisterMnisMessageReceivedHander(new MnisMessageReceived(this.OnHandleMnisMessage));
                _linkManager.DeregisterSystemStatusUpdateHandler(new SystemStatusUpdate(this.OnLinkSystemStatusUpdate));
                var link = _linkManager.activeLink;
                if (link != null)
                {
                    // The route of the active gateway is removed so the host keeps no route to a
                    // gateway the service no longer tracks.
                    _routeManager.DeleteRoute(link.CAINetworkID, link.RemoteAddress);
                }
                _linkManager.RemoveLinks();
                _linkManager.Dispose();
                _linkManager = null;
            }
            if (_broadcastManager != null)
            {
                // Discovery may still be running, when fewer than two gateways were linked.
                _broadcastManager.DeregisterMnisMessageReceivedHander(new MnisMessageReceived(this.OnHandleMnisMessage));
                _broadcastManager.RemoveLinks();
                _broadcastManager.Dispose();
                _broadcastManager = null;
            }
            if (_pipeServer != null)
            {
                _pipeServer.Stop();
            }

            // Done last so the steps above can still log.
            LogManager.Shutdown();
        }

        #region RunnerInstructions
        /// <summary>
        /// This function handles MNIS message receiver from Broadcast/MNIS Link.
        /// </summary>
        /// <param name="sender">The link object which receives the MNIS message</param>
        /// <param name="message">The MNIS message</param>
        /// <param name="remoteEndpoint">The remote endpoint of the incoming message</param>      
        internal void Queued_OnReceiveMnisMessage(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            if (!_stoppingService)
            {
                try
                {
                    Link link = sender as Link;
                    log.InfoFormat("AgentService.Queued_OnReceiveMnisMessage: MnisMessageReceived from Link[{0}] {1}",
                    link.connectionID, message.OpCode);
                    // The exchange per link runs set option response, info query, status query,
                    // status response. Op codes not listed here are ignored.
                    switch (message.OpCode)
                    {
                        case OpCode.DATA_GW_DISCOVERY_RES:
                            _linkManager.HandleDataGWDiscoveryResp(sender, message, remoteEndpoint);
                            break;

                        case (OpCode.MNIS_CI_DATA_SET_OPTION_RES):
                            log.DebugFormat("AgentService.Queued_OnReceiveMnisMessage: MnisMessageReceived from Link[{0}] Opcode[{1}] ResponseCode[{2}]"
                                , link.connectionID, message.OpCode, (message as SetOptionsResponseMessage).ResponseCode);
                            if ((message as SetOptionsResponseMessage).ResponseCode == CI_ResponseCode.Success)
                            {
                                // The info query is sent only after the gateway accepts the
                                // options. Any other response code deinitializes the link.
                                SendDataGWInfoQueryReq(sender);
                            }
                            else
                            {
                                link.Deinitialize(false);
                            }
                            break;

                        case (OpCode.MNIS_CI_DATA_GW_INFO_QUERY_RES):
                            var infoResponse = message as GWInfoQueryResponseMessage;
                            log.DebugFormat("AgentService.Queued_OnReceiveMnisMessage: MnisMessageReceived from Link[{0}] Opcode[{1}] GWType[{2}] CAINetworkID[{3}]"
                                , link.connectionID, infoResponse.OpCode, infoResponse.GWType, infoResponse.CAINetworkID);

                            link.GwType = (GWType)infoResponse.GWType;
                            link.GwSiteID = infoResponse.GWSiteID;
                            // The network ID must be stored here because the route added by
                            // UpdateRoutes after the status response uses it.
                            link.CAINetworkID = infoResponse.CAINetworkID;

                            SendDataGWStatusReq(sender);
                            break;

                        case (OpCode.MNIS_CI_DATA_GW_STATUS_RES):
                            var statusResponse = message as MnisCIDataGwStatusRes;
                            log.WarnFormat("AgentService.Queued_OnReceiveMnisMessage: MnisMessageReceived from Link[{0}] Opcode[{1}] GWOperationStatus[{2}]"
                                , link.connectionID, message.OpCode, (GWOperationStatusType)statusResponse.GWOperationStatus);

                            link.OperationStatusType = (GWOperationStatusType)statusResponse.GWOperationStatus;

                            // The client is told about every status response, even when the active
                            // gateway does not change.
                            NotifyGwStatus(link, link.RemoteAddress.ToString());

                            UpdateRoutes();
                            break;
                    }
                }
                catch (NullReferenceException ex)
                {
                    log.Debug("AgentService.Queued_OnReceiveMnisMessage: Exception {ex}", ex);
                }
            }

        }

        /// <summary>
        /// Callback function to GW status update sent from Broadcast/MNIS Link.
        /// Handles link down event.
        /// </summary>
        /// <param name="sender">Object which send the status message</param>
        /// <param name="status">Link status message from link</param>
        internal void Queued_OnLinkSystemStatusUpdate(object sender, SystemStatus status)
        {
            if (!_stoppingService)
            {
                Link link = sender as Link;
                log.InfoFormat("AgentService.OnLinkSystemStatusUpdate: Link[{0}] Status[{1}]", link.connectionID, status);
                switch (status)
                {
                    case SystemStatus.SystemUp:
                        // Only broadcast mode stops discovery, and only once every known link is
                        // connected. In static mode _broadcastManager is null, so the check must
                        // come first.
                        if ( ( _isCIConfigStatic ) || ( !_linkManager.AreAllLinksConnected() ) )
                        {
                            break;
                        }
                        /*  On broadcast scenario, stop broadcast once all links are connected */
                        _broadcastManager.Deinitialize();
                        break;

                    case SystemStatus.SystemDown:

                        if (!_isCIConfigStatic)
                        {
                            // In broadcast mode an empty address tells the client the gateway is
                            // gone.
                            NotifyGwStatus(link, "");
                        }
                        else
                        {
                            NotifyGwStatus(link, link.RemoteAddress.ToString());    // temporarily updating the link's remote IP address
                        }
                        // Routes are recomputed before the link manager handles the link down.
                        UpdateRoutes();

                        _linkManager.HandleLinkDown(link);
                        if (_isCIConfigStatic)
                        {
                            // Static mode has no broadcast manager. Broadcast mode restarts
                            // discovery so a replacement gateway can be found.
                            break;
                        }
                        _broadcastManager.HandleLinkDown();
                        break; 

                    default:
                        log.ErrorFormat("AgentService.OnLinkSystemStatusUpdate: Link[{0}] Unknown status[{1}]", link.connectionID, status);
                        break;
                }
            }
        }

        /// <summary>
        /// Function to read log level from the registry and set the trace with debug level.
        /// </summary>
        /// <param name="sender">Object of agent service</param>
        internal void Queued_UpdateLogLevel(object sender)
        {
            if (!_stoppingService)
            {
                // Registry.GetValue takes the hive as part of the key name, so the full path is
                // built here.
                string regPathLogLevel = AgentConstants.LOCALMACHINEROOT + "\\" + AgentConstants.KEYPATH;
                try
                {
                    // GetValue returns null when the key is missing and the default 1 when only
                    // the value is missing. A value outside 0 to 255 makes Convert.ToByte throw,
                    // and the level stays unchanged.
                    object regLogLevelValue = Registry.GetValue(regPathLogLevel, AgentConstants.VALUENAME, AgentConstants.LOGLEVEL1);
                    if (regLogLevelValue != null)
                    {
                        _currentLogLevel = Convert.ToByte(regLogLevelValue);
                        LogCfg.setloglevel(_currentLogLevel);
                        log.WarnFormat("AgentService.UpdatelLogLevel: Log level set to {0}", _currentLogLevel);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Exception on attempting to retrieve log level from registry {0}", ex);
                }
            }
        }
             
        /// <summary>
        /// Sends Data gateway info query request message within MNIS port by link.
        /// </summary>
        /// <param name="sender">The object which initiated Data Gateway info message</param>
        private void SendDataGWInfoQueryReq(object sender)
        {
            Link link = sender as Link;
            log.InfoFormat("AgentService: Sending Data GW INFO QUERY Req on Link[{0}]", link.connectionID);            

            Random rnd = new Random();            
            MnisCtrlChnlMessage message = new GWInfoQueryRequestMessage
            {
                RequestId = Convert.ToUInt32(rnd.Next(1, 0xFFFFFFF)),
            };            
            _linkManager.SendMnisMessage(message, sender);
        }
  
        /// <summary>
        /// Sends Data gateway status request message within MNIS port by link.
        /// </summary>
        /// <param name="sender">The object which initiated Data Gateway status message</param>
        private void SendDataGWStatusReq(object sender)
        {
            Link link = sender as Link;
            log.InfoFormat("AgentService: Sending Data GW STATUS Req on Link[{0}]", link.connectionID);

            Random rnd = new Random();
            MnisCtrlChnlMessage message = new MnisCIDataGwStatusReq
            {
                RequestId = Convert.ToUInt32(rnd.Next(1, 0xFFFFFFF)),
            };
            _linkManager.SendMnisMessage(message, sender);
        }
        #endregion RunnerInstructions
        internal void OnPipeConnection(object sender, PipeStatus status)
        {
            // A newly connected client gets the last known status of every link and then the
            // active gateway, so it does not wait for the next gateway response. Links with
            // Invalid status have not answered yet and are skipped.
            if (status == PipeStatus.Connected)
            {
                if (_linkManager != null)
                {
                    foreach (var link in _linkManager.ciLinks.Values)
                    {
                        if (link.OperationStatusType != GWOperationStatusType.Invalid)
                        {
                            NotifyGwStatus(link, link.RemoteAddress.ToString());
                        }
                    }
                    var activeLink = _linkManager.activeLink;
                    if (activeLink != null)
                    {
                        NotifyActiveGwStatus(activeLink, activeLink.RemoteAddress.ToString());
                    }
                }
            }
        }

        private void NotifyGwStatus(Link link, string data)
        {
            string cType = ((int)AgentConstants.PIPE_MESSAGE_TYPE.GW_STATUS).ToString("d");
            int gwType = (int)link.GwType;
            string message = string.Concat(cType, ",", gwType, ",", data);
            // The length is sent as one byte, and Convert.ToByte throws OverflowException above
            // 255, so a message must not exceed 255 characters.
            _pipeServer.SendMessage(Convert.ToByte(message.Length), message);
        }

        private void NotifyActiveGwStatus(Link link, string data = null)
        {
            string cType = ((int)AgentConstants.PIPE_MESSAGE_TYPE.ACTIVE_GW).ToString("d");
            // A null link reports Invalid as the gateway type. A null data string is concatenated
            // as empty, which gives "type,gwtype," for no active gateway.
            int gwType = Convert.ToInt32(GWType.Invalid);
            if (link != null)
            {
                gwType = Convert.ToInt32(link.GwType);
            }
            string message = string.Concat(cType, ",", gwType, ",", data);
            _pipeServer.SendMessage(Convert.ToByte(message.Length), message);
        }

        private void UpdateRoutes()
        {
            var prevLink = _linkManager.activeLink;
            Link newLink = null;

            // Routes are managed only when no service with this name is installed. The service
            // list is queried on every call.
            ServiceController serviceController = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == AgentConstants.GWSRVCNAME);
            if (serviceController == null)
            {
                foreach (var link in _linkManager.ciLinks.Values)
                {
                    // A primary active gateway wins at once. Otherwise the first secondary active
                    // gateway in enumeration order is used.
                    if (link.OperationStatusType == GWOperationStatusType.PrimaryGWActive)
                    {
                        newLink = link;
                        break;
                    }
                    else if ((newLink == null) && (link.OperationStatusType == GWOperationStatusType.SecondaryGWActive))
                    {
                        newLink = link;
                    }
                }
                // No active gateway remains, so the old route is removed and the client is told
                // there is none.
                if ((newLink == null) && (prevLink != null))
                {
                    _routeManager.DeleteRoute(prevLink.CAINetworkID, prevLink.RemoteAddress);
                    NotifyActiveGwStatus(null, null);
                }
                else if (!ReferenceEquals(prevLink, newLink))
                {
                    if (prevLink != null)
                    {
                        _routeManager.DeleteRoute(prevLink.CAINetworkID, prevLink.RemoteAddress);
                    }
                    if (newLink != null)
                    {
                        _routeManager.AddRoute(newLink.CAINetworkID, newLink.RemoteAddress);
                    }
                    // newLink is not null here, because both null means equal references and a
                    // null newLink with a previous link took the branch above.
                    NotifyActiveGwStatus(newLink, newLink.RemoteAddress.ToString());
                }

                _linkManager.activeLink = newLink;
            }
            else
            {
                log.FatalFormat("AgentService.UpdateRoutes: Cannot update routes, {0} service exists", AgentConstants.GWSRVCNAME);

                try
                {
                    // Set before the stop request so events still in the queue are dropped. An
                    // InvalidOperationException from Stop, such as for a missing service, is
                    // ignored.
                    _stoppingService = true;
                    ServiceController service = new ServiceController(AgentConstants.AGENTSERVICENAME);
                    service.Stop();
                    service.Close();
                    service = null;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Shutdown runs only on an explicit Dispose. The disposed flag makes later calls
                // do nothing.
                if (disposing)
                {
                    this.HandleShutdown();
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
