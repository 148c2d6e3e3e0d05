/*
 * Tracks TCP control-channel links to data gateways, keyed by connection ID. It creates one link
 * for each new gateway address that answers discovery, up to AgentConstants.MAX_DATA_GW. Each
 * link's message, status and timer events go to a TaskRunner through Schedule, and the Queued_
 * methods act on them. Status changes are pushed back into the Link to drive its timers and then
 * reported as SystemUp or SystemDown; keep-alive responses reset the link's missed counter; other
 * messages go to MnisMessageReceivedHandler. Outgoing messages are scheduled the same way, and
 * HandleLinkDown drops or reconnects a failed link depending on whether the CI configuration is
 * static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using log4net;
using System.Reflection;

namespace DGWStatusAgent
{
    public class LinkManager : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CfgMgr _cfgMgr;
        private TaskRunner _runner;
        /// <summary>
        /// Keyed by Link.connectionID. Entries are added only by CreateLink and removed only by
        /// RemoveCILink with removeLink true.
        /// </summary>
        private Dictionary<uint, Link> _ciLinks = new Dictionary<uint, Link>();
        private Link _activeLink;
        public event MnisMessageReceived MnisMessageReceivedHandler;
        public event SystemStatusUpdate SystemStatusUpdateHandler;
        private bool disposed = false;
        private string _localIP;
        private bool _isCIConfigStatic;

        public Dictionary<uint, Link> ciLinks
        {
            get
            {
                return _ciLinks;
            }
        }

        public Link activeLink
        {
            get { return _activeLink; }
            set { _activeLink = value; }
        }

        /// <summary>
        /// Looks only at activeLink, never at the rest of _ciLinks, and is false while no active
        /// link is set.
        /// </summary>
        public bool LinkEstablished
        {
            get
            {
                return ((null != activeLink) && (LinkStatus.Connected == activeLink.ChnlLinkStatus));
            }
        }
        
        public LinkManager(bool isCIConfigStatic, string localIpAddress)
        {
            _cfgMgr = CfgMgr.Instance;
            _runner = new TaskRunner("LinkManager");
            _ciLinks.Clear();
            _isCIConfigStatic = isCIConfigStatic;
            _localIP = localIpAddress;
        }
        
        /// <summary>
        /// Every link is TCP and bound to the same local IP and CfgMgr.LocalPort; IPAddress.Parse
        /// throws if _localIP is not a valid address. The link is created and subscribed here, but
        /// Initialize must still run with the gateway endpoint to connect it.
        /// </summary>
        public Link CreateLink()
        {
            Link newLink = null;
            
            newLink = new Link(LinkStatusType.TCP, IPAddress.Parse(_localIP), _cfgMgr.LocalPort);           
            
            //Register the callback function for processing incoming messages and 
            //link status changes on the link 
            newLink.RegisterIncomingMnisMessageHandler(new MnisMessageHandler(OnHandleMnisMessageReceived));
            newLink.RegisterLinkStatusChangeHandler(new LinkEventHandler(OnHandleLinkStatusChange));
            newLink.RegisterTimerEventHandler(new TimerEventHandler(OnHandleTimerEvent));

            // Dictionary.Add throws on a duplicate key, so this relies on each link getting its
            // own connectionID.
            _ciLinks.Add(newLink.connectionID, newLink);
            log.Warn("LinkManager.CreateLink: CI Link created");
            return newLink;
        }

        public void RemoveLinks()
        {
            // removeLink is false so the dictionary is not changed while its Keys are being
            // enumerated; each link is torn down but its entry stays.
            foreach (uint linkID in _ciLinks.Keys)
            {
                RemoveCILink(linkID, false);
            }
        }
        public void RemoveCILink(uint linkID, bool removeLink = false)
        {
            // linkID must be present: the indexer throws KeyNotFoundException for a missing key
            // before the null check runs.
            if (null != _ciLinks[linkID])
            {
                _ciLinks[linkID].DeregisterIncomingMnisMessageHandler(new MnisMessageHandler(OnHandleMnisMessageReceived));
                _ciLinks[linkID].DeregisterLinkStatusChangeHandler(new LinkEventHandler(OnHandleLinkStatusChange));
                _ciLinks[linkID].DeregisterTimerEventHandler(new TimerEventHandler(OnHandleTimerEvent));
                // The handlers are removed before Deinitialize, so events raised during teardown
                // no longer reach this manager.
                _ciLinks[linkID].Deinitialize(true);

                if (true == removeLink)
                {
                    _ciLinks.Remove(linkID);
                }
            }
        }

        /// <summary>
        /// The gateway address comes from the UDP sender endpoint and the control port from the
        /// response body. A new link is created and connected only when fewer than MAX_DATA_GW
        /// links exist and none already points at that address; otherwise nothing happens. The
        /// message must be an MnisDataGwDiscoveryRes and the sender a Link, since the log line
        /// dereferences both.
        /// </summary>
        public void HandleDataGWDiscoveryResp(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            MnisDataGwDiscoveryRes respMsg = message as MnisDataGwDiscoveryRes;
            Link sendingChannel = sender as Link;

            log.InfoFormat("LinkManager.HandleDataGWDiscoveryResp: {0} on Link[{1}] from [{2}:{3}] CI Port[{4}]", message.OpCode, sendingChannel.connectionID, remoteEndpoint.Address, remoteEndpoint.Port, respMsg.DataGwCITcpPort);

            if ((remoteEndpoint.Address.ToString() != "0.0.0.0") && (null != remoteEndpoint.Address))
            {
                Link ctrlLink = null;
                if (_ciLinks.Count < AgentConstants.MAX_DATA_GW)
                {
                    // isNewGateway stays true only when no existing link already uses this gateway
                    // address. A second response from the same gateway therefore creates no link.
                    bool isNewGateway = true;
                    //Check if the GW IP address already exists as part of ciLInks list
                    foreach (Link iter in _ciLinks.Values)
                    {
                        // Links not yet initialized have a null RemoteEndPoint and never match.
                        if ((null != iter.RemoteEndPoint) && (true == iter.RemoteEndPoint.Address.Equals(remoteEndpoint.Address)))
                        {
                            isNewGateway = false;
                            break;
                        }
                    }

                    if (true == isNewGateway)
                    {
                        //Create and persist control channel link
                        ctrlLink = CreateLink();
                    }
                }

                if (null != ctrlLink)
                {

                    //Initiate Communication on the Control Channel
                    ctrlLink.Initialize(remoteEndpoint.Address, respMsg.DataGwCITcpPort);
                }
            }
        }

        /// <summary>
        /// With a dynamic CI configuration the link is torn down and removed, so a later discovery
        /// response from that gateway can create a fresh one. With a static configuration the same
        /// link is kept and RetryConnection starts its reconnection timer.
        /// </summary>
        public void HandleLinkDown(object sender)
        {
            Link linkToDown = sender as Link;

            if (false == _isCIConfigStatic)
            {
                RemoveCILink(linkToDown.connectionID ,true);
            }
            else
            {
                linkToDown.RetryConnection();
            }            
        }

        public void SendMnisMessage(MnisMessage message, object sender)
        {
            // Only queues the send; Queued_SendMnisMessage decides later whether anything goes
            // out, and the caller gets no result.
            _runner.Schedule(() =>
            {
                Queued_SendMnisMessage(message, sender);
            });
        }

        /// <summary>
        /// True only when the manager already holds MAX_DATA_GW links and none of them is
        /// Disconnected, so a LinkLost link still counts as connected here. With a limit of 2 and
        /// one link, the result is false whatever that link's status.
        /// </summary>
        public bool AreAllLinksConnected()
        {
            bool areAllConnected = true;
            if (_ciLinks.Count < AgentConstants.MAX_DATA_GW)
            {
                areAllConnected = false;
            }
            else
            {
                foreach (Link singleciLink in _ciLinks.Values)
                {
                    if (LinkStatus.Disconnected == singleciLink.ChnlLinkStatus)
                    {
                        areAllConnected = false;                        
                        break;
                    }
                }
            }
           

            return areAllConnected;
        }

        public void RegisterMnisMessageReceivedHandler(MnisMessageReceived hndl)
        {
            MnisMessageReceivedHandler += hndl;
        }

        public void DeregisterMnisMessageReceivedHander(MnisMessageReceived hndl)
        {
            MnisMessageReceivedHandler -= hndl;
        }

        public void RegisterSystemStatusUpdateHandler(SystemStatusUpdate hndl)
        {
            SystemStatusUpdateHandler += hndl;
        }

        public void DeregisterSystemStatusUpdateHandler(SystemStatusUpdate hndl)
        {
            SystemStatusUpdateHandler -= hndl;
        }

        private void OnHandleLinkStatusChange(Object sender, LinkStatus status)
        {
            // The three OnHandle methods run on the Link's timer or connector callback thread and
            // do no work there; each hands its arguments to _runner.Schedule so the matching
            // Queued_ method handles them.
            _runner.Schedule(() =>
            {
                Queued_LinkStatusChange(sender, status);
            });
        }

        

        private void OnHandleTimerEvent(Object sender, Object timerObj, System.Timers.ElapsedEventArgs e, TimerID timer)
        {
            _runner.Schedule(() =>
            {
                Queued_TimerEvent(sender, timerObj, e, timer);
            });
        }

        private void OnHandleMnisMessageReceived(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            _runner.Schedule(() =>
            {
                Queued_MnisMessageReceived(sender, message, remoteEndpoint);
            });
        }

        /// <summary>
        /// This function is used to queue the function OnHandleLinkStatusChange to LinkManagerQueue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="status"></param>
        internal void Queued_LinkStatusChange(object sender, LinkStatus status)
        {
            Link statusUpdatedLink = sender as Link;
            //Update the status in the Link leg
            statusUpdatedLink.LinkStatusChange(status);
            if (LinkStatus.Connected == statusUpdatedLink.ChnlLinkStatus)
            {
                if (LinkStatusType.TCP == statusUpdatedLink.LinkType)
                {
                    log.Warn("LinkManager.Queued_LinkStatusChange: CI Link up!");
                    // Cleared on each new connection so that sends from an earlier session do not
                    // count toward the keep-alive limit.
                    statusUpdatedLink.KeepAliveMissed = 0;
                    //Send Set Options Request
                    SendSetOptionsReq(sender);
                    // SystemStatusUpdateHandler is invoked without a null check, so a subscriber
                    // must be registered before any TCP link changes status.
                    SystemStatusUpdateHandler(sender, SystemStatus.SystemUp);
                }
            }
            else if (LinkStatusType.TCP == statusUpdatedLink.LinkType)
            {
                // Any TCP status other than Connected, LinkLost included, is reported as
                // SystemDown; non-TCP links report nothing.
                log.WarnFormat("LinkManager.Queued_LinkStatusChange: CI Link{0} down!", statusUpdatedLink.connectionID);
                SystemStatusUpdateHandler(sender, SystemStatus.SystemDown);
            }
        }

        /// <summary>
        /// This function is used to queue the function OnHandleTimerEvent to LinkManagerQueue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="timer"></param>
        internal void Queued_TimerEvent(Object sender, Object timerObj, System.Timers.ElapsedEventArgs e, TimerID timer)
        {
            Link linkAttachedToTimer = sender as Link;

            log.DebugFormat("LinkManager.QueuedTimerEvent: Link[{0}] timeID{1}", linkAttachedToTimer.connectionID, timer);

            // Broadcast ticks fall to the default case and are dropped; keep-alive and
            // reconnection ticks go back to their link together with the timer object.
            switch (timer)
            {
                case TimerID.KeepAliveTimer:
                    {
                        linkAttachedToTimer.HandleTimerEvent(timerObj, e, timer);
                        break;
                    }

                case TimerID.ReconnectionTimer:
                    {
                        linkAttachedToTimer.HandleTimerEvent(timerObj, e, timer);
                        break;
                    }

                default:
                    //Unexpected
                    break;
            }
        }

        /// <summary>
        /// This function is used to queue the function OnHandleMnisMessageReceived to LinkManagerQueue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        
        internal void Queued_MnisMessageReceived(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            Link incomingLink = sender as Link;

            OpCode opCode = message.OpCode;

            // Keep-alive responses stop here: they only clear the missed counter, so the link's
            // next tick sends again instead of moving toward disconnect, and they never reach
            // MnisMessageReceivedHandler.
            if (opCode == OpCode.MNIS_CI_KEEP_ALIVE_RES)
            {
                log.DebugFormat("LinkManager.Queued_MnisMessageReceived: Link[{0}] Opcode[{1}]", incomingLink.connectionID, message.OpCode);
                //Will inform Link object to reset the counter
                incomingLink.KeepAliveMissed = 0;
            }
            else if (null != MnisMessageReceivedHandler)
            {
                MnisMessageReceivedHandler(sender, message, remoteEndpoint);
            }
        }

        /// <summary>
        /// This function is used to queue the function SendMnisMessage to LinkManagerQueue
        /// </summary>
        /// <param name="message"></param>
        /// <param name="sender"></param>
        internal void Queued_SendMnisMessage(MnisMessage message, object sender)
        {
            Link outgoingLink = sender as Link;

            // A sender that is not a Link, or a message of neither type, is dropped without
            // notice.
            if (null != outgoingLink)
            {
                if (message is MnisCtrlChnlMessage)
                    outgoingLink.SendCtrlChnlPacket(message as MnisCtrlChnlMessage);
                else if (message is MnisDataGwDiscovery)
                    outgoingLink.SendUdpPacket(message as MnisDataGwDiscovery);
            }
        }

        private void SendSetOptionsReq(object sender)
        {
            Link outgoingLink = sender as Link;
            log.InfoFormat("LinkManager.SendSetOptionsReq: Sending Set Options Req on Link[{0}]", outgoingLink.connectionID);
            Random rnd = new Random();
            SetOptionsRequestMessage SetOptionsReq = new SetOptionsRequestMessage();
            // The upper bound of Random.Next is exclusive, so RequestId falls between 1 and
            // 268435454.
            SetOptionsReq.RequestId = Convert.ToUInt32(rnd.Next(1, 268435455));
            SetOptionsReq.CurrentCIVersion = Constants.CI_CURRENT_PROTOCOL_VERSION;
            // The cast keeps only the low 16 bits of KeepAliveDelay, so a value above 65535 wraps
            // around.
            SetOptionsReq.KeepAliveInterval = (ushort)_cfgMgr.KeepAliveDelay;
            // Queued through SendMnisMessage like any other send, so it goes out only if the link
            // is still Connected when the runner handles it.
            SendMnisMessage(SetOptionsReq, sender);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Only the dictionary is cleared; the links are neither deinitialized nor
                    // disposed here, which is left to RemoveLinks or RemoveCILink.
                    _ciLinks.Clear();
                }
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
