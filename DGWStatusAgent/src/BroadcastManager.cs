namespace DGWStatusAgent
{
    using log4net;
    using System;
    using System.Net;
    using System.Reflection;
    using System.Timers;

    /// <summary>
    /// Broadcast Manager to send Broadcast message request and processes Broadcast message response.
    /// </summary>
    internal class BroadcastManager : IDisposable
    {
        /// <summary>
        /// log4net log object instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The config manager instance.
        /// </summary>
        private CfgMgr _cfgMgr;

        /// <summary>
        /// The TaskRunner object instance as thread for task queue.
        /// </summary>
        private TaskRunner _runner;

        private string _remoteIP;

        private int _remotePort;

        private string _localIP;

        private int _localPort;

        private Link _broadcastLink;

        /// <summary>
        /// Has disposed object.
        /// </summary>
        private bool _disposed;

        public event MnisMessageReceived MnisMessageReceivedHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="BroadcastManager"/> class.</summary>
        public BroadcastManager(string localIpAddress, int localPort)
        {
            _cfgMgr = CfgMgr.Instance;
            _runner = new TaskRunner(GetType().Name);
            _localIP = localIpAddress;
            _localPort = localPort;
            _disposed = false;
        }

        public void CreateLink()
        {
            Link link = null;

            log.Warn("BroadcastManager.CreateLink: Broadcast Link created");
            // The link is bound to the local address and port. IPAddress.Parse throws
            // FormatException for an invalid local address.
            link = new Link(LinkStatusType.UDP, IPAddress.Parse(_localIP), _localPort);
            link.RegisterIncomingMnisMessageHandler(OnHandleMnisMessageReceived);
            link.RegisterLinkStatusChangeHandler(OnHandleLinkStatusChange);
            link.RegisterTimerEventHandler(OnHandleTimerEvent);
            _broadcastLink = link;
        }

        public void InitializeLink(LinkStatusType linkType, string remoteIpAddress, int remotePort)
        {
            // The remote address and port are kept so HandleLinkDown can reinitialize the link
            // later. Without CreateLink, only these values are stored.
            _remoteIP = remoteIpAddress;
            _remotePort = remotePort;
            if (_broadcastLink != null)
            {
                log.InfoFormat("BroadcastManager.InitializeLink: Broadcast on [{0}:{1}]", _remoteIP, _remotePort);
                _broadcastLink.Initialize(IPAddress.Parse(_remoteIP), _remotePort);
            }
        }

        public void RemoveLinks()
        {
            if (_broadcastLink != null)
            {
                _broadcastLink.DeregisterIncomingMnisMessageHandler(OnHandleMnisMessageReceived);
                _broadcastLink.DeregisterLinkStatusChangeHandler(OnHandleLinkStatusChange);
                _broadcastLink.DeregisterTimerEventHandler(OnHandleTimerEvent);
                // The handlers are removed before the link is deinitialized so no further events
                // are queued from it.
                _broadcastLink.Deinitialize(true);
            }
        }

        public void HandleLinkDown()
        {
            // Reinitializes only a disconnected link, so a running broadcast is not restarted.
            // InitializeLink must have been called first so the stored address is set.
            if (_broadcastLink != null && _broadcastLink.ChnlLinkStatus == LinkStatus.Disconnected)
            {
                log.InfoFormat("BroadcastManager.HandleLinkDown: Link[{0}]] Starting Broadcast service!",
                    _broadcastLink.connectionID);
                _broadcastLink.Initialize(IPAddress.Parse(_remoteIP), _remotePort);
            }
        }

        public void Deinitialize()
        {
            // Requires CreateLink to have been called, because the link is used without a null
            // check.
            log.InfoFormat("BroadcastManager.Deinitialize: Link[{0}] Stopping Broadcast service!",
                    _broadcastLink.connectionID);
            _broadcastLink.Deinitialize(false);
        }

        public void SendMnisMessage(MnisMessage message, object sender)
        {
            _runner.Schedule(() =>
            {
                Queued_SendMnisMessage(message, sender);
            }

            );
        }
        #region RunnerTaskDefinitions

        /// <summary>
        /// Function which handles link status change by scheduling the task to runner queue.
        /// </summary>
        /// <param name="sender">The link object.</param>
        /// <param name="status">Type of link status.</param>
        private void OnHandleLinkStatusChange(object sender, LinkStatus status)
        {
            // Link, timer and message events are all moved onto this manager's own runner queue
            // and handled one at a time.
            _runner.Schedule(() =>
            {
                Queued_LinkStatusChange(sender, status);
            });
        }

        /// <summary>
        /// Function which handles timer event by scheduling the task to runner queue.
        /// </summary>
        /// <param name="sender">The object which initiated timeout.</param>
        /// <param name="e">The elapsed event instance.</param>
        /// <param name="timer">The timer type.</param>
        private void OnHandleTimerEvent(object sender, object timerObj, ElapsedEventArgs e, TimerID timer)
        {
            _runner.Schedule(() =>
            {
                Queued_TimerEvent(sender, timerObj, e, timer);
            });
        }

        /// <summary>
        /// Function which handles MNIS message receive event by scheduling the task to runner queue.
        /// </summary>
        /// <param name="sender">The object which received the message</param>
        /// <param name="message">The MNIS message.</param>
        private void OnHandleMnisMessageReceived(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            _runner.Schedule(() =>
            {
                Queued_MnisMessageReceived(sender, message, remoteEndpoint);
            });
        }

        #endregion RunnerTaskDefinitions

        #region Register/Deregister Event Hnadlers

        /// <summary>
        /// Adds MnisMessageReceived event with the handler.
        /// </summary>
        /// <param name="hndl">Handler to be added for the event</param>
        public void RegisterMnisMessageReceivedHandler(MnisMessageReceived hndl)
        {
            MnisMessageReceivedHandler += hndl;
        }

        /// <summary>
        /// Removes MnisMessageReceived event with the handler.
        /// </summary>
        /// <param name="hndl">Handler to be removed from the event</param>
        public void DeregisterMnisMessageReceivedHander(MnisMessageReceived hndl)
        {
            MnisMessageReceivedHandler -= hndl;
        }

        #endregion RegisterLinkStatus/DeregisterLinkStatus

        /// <summary>
        /// Event to notify Link status change.
        /// </summary>
        /// <param name="sender">Object which sends the status change</param>
        /// <param name="status">Link status message</param>
        internal void Queued_LinkStatusChange(object sender, LinkStatus status)
        {
            Link link = sender as Link;
            // The new status is applied to the link first, so ChnlLinkStatus below reflects this
            // change.
            link.LinkStatusChange(status);
            if (link.ChnlLinkStatus == LinkStatus.Connected)
            {
                log.Info("BroadcastManager.Queued_LinkStatusChange: Broadcast Link up!");
                SendDataGWDiscoveryReq();
            }
            else
            {
                log.Info("BroadcastManager.Queued_LinkStatusChange: Broadcast link down!");
                // After a down event the link is deinitialized and started again, but only if it
                // is now in the Disconnected state.
                Deinitialize();
                this.HandleLinkDown();
            }
        }

        /// <summary>
        /// Function to handle timer expiry events from Link.
        /// </summary>
        /// <param name="sender">The object which initiated timeout.</param>
        /// <param name="e">The elapsed event instance.</param>
        /// <param name="timer">The timer type.</param>
        internal void Queued_TimerEvent(object sender, object timerObj, ElapsedEventArgs e, TimerID timer)
        {
            //NOTE: We dont need to check link status etc before retransamission incase of Broadcast.
            Link link = sender as Link;
            log.DebugFormat("BroadcastManager.QueuedTimerEvent: Link[{0}] timeID{1}", link.connectionID, timer);
            // The timer ID is not checked, so discovery is repeated on every timer event until the
            // broadcast is deinitialized.
            SendDataGWDiscoveryReq();
            return;
        }

        /// <summary>
        /// Function to handle de-serialized incoming MNIS messages.
        /// </summary>
        /// <param name="sender">The link object which receives the MNIS message</param>
        /// <param name="message">The MNIS message object</param>
        /// <param name="remoteEndpoint">The remote endpoint of the incoming message</param>        
        internal void Queued_MnisMessageReceived(object sender, MnisMessage message, IPEndPoint remoteEndpoint)
        {
            // The event is null when no handler is registered, and messages are then dropped.
            if (MnisMessageReceivedHandler != null)
            {
                MnisMessageReceivedHandler(sender, message, remoteEndpoint);
            }
        }

        internal void Queued_SendMnisMessage(MnisMessage message, object sender)
        {
            var link = sender as Link;
            // Only discovery messages are sent on this link. Any other message, or a sender that
            // is not a Link, is dropped without notice.
            if (link != null && message is MnisDataGwDiscovery)
            {
                link.SendUdpPacket(message as MnisDataGwDiscovery);
            }
        }

        /// <summary>
        /// Sends Data gateway discovery request message within CNIP port by link.
        /// </summary>
        private void SendDataGWDiscoveryReq()
        {
            // The request goes through SendMnisMessage, so it is sent as a separate runner task
            // after the current one ends.
            log.DebugFormat("BroadcastManager: Sending Broadcast Discovery request to [{0}:{1}]", _broadcastLink.RemoteEndPoint.Address, _broadcastLink.RemoteEndPoint.Port);
            MnisDataGwDiscovery message = new MnisDataGwDiscoveryReq();
            SendMnisMessage(message, _broadcastLink);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                // Disposing only clears the link reference. Handler removal and link teardown
                // happen in RemoveLinks.
                if (disposing && (_broadcastLink != null))
                {
                    _broadcastLink = null;
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
