/*
 * Serves one local client over a named pipe and checks that it stays connected. Start begins an
 * asynchronous wait, and ClientConnected completes it, raises the Connected event and queues
 * PipeMonitorThread. That thread pings the client every ServiceMonitorDelay seconds through
 * SendMessage. A failed write, a failed ping or a send while disconnected calls Start again, so
 * the server re-arms itself for the next client. Stop closes the pipe for good; after that Start
 * does nothing, because the pipe field is null.
 */
using log4net;
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DGWStatusAgent
{
    internal class PipeServer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public event PipeMessageHandler PipeMessageHandler;
        private CfgMgr _cfgmgr;
        /// <summary>
        /// Created signaled and never reset in this class, so every WaitOne on it returns at once.
        /// </summary>
        private ManualResetEvent _stoppedEvent;
        private ManualResetEvent _pipeDisconnected;
        private StreamString _serverPipeStream;
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Volatile because Stop writes it while the monitor thread and the connect callback read
        /// it.
        /// </summary>
        private volatile Boolean _isPipeServerStopped;
        private Boolean _isWaitingForClient;
        private IAsyncResult _ar;

        public PipeServer()
        {
            _cfgmgr = CfgMgr.Instance;
            _isPipeServerStopped = false;
            _stoppedEvent = new ManualResetEvent(true);
            _pipeDisconnected = new ManualResetEvent(false);
            // Allows a single server instance. The Asynchronous option lets BeginWaitForConnection
            // and BeginWrite run without blocking the caller.
            _pipeServer = new NamedPipeServerStream(AgentConstants.NAMEDPIPE, PipeDirection.InOut, 1,
                                         PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        public void Start()
        {
            // The waiting flag stops a second wait from starting while one is pending. A completed
            // connection clears it, and so does a wait that fails to start or to complete.
            if (_pipeServer != null && !_pipeServer.IsConnected && !_isWaitingForClient)
            {
                log.InfoFormat("PipeServer::Start: Pipe connected flag [{0}]", _pipeServer.IsConnected);
                _isWaitingForClient = true;
                try
                {
                    _ar = _pipeServer.BeginWaitForConnection(ClientConnected, null);
                }
                catch (ObjectDisposedException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe is closed");
                }catch (InvalidOperationException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe handle has not been set");
                }catch (IOException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe connection has been broken");
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the pending wait completes. If Stop has already run,
        /// it returns without touching the pipe.
        /// </summary>
        private void ClientConnected(IAsyncResult iar)
        {
            log.InfoFormat("PipeServer::ClientConnected: State[{0}]", iar.AsyncState);

            if (_ar != null &&
                _pipeServer != null &&
                !_isPipeServerStopped)
            {
                try
                {
                    _serverPipeStream = new StreamString(_pipeServer);
                    _pipeServer.EndWaitForConnection(_ar);
                    _isWaitingForClient = false;
                    // Start the pipe monitor
                    ThreadPool.QueueUserWorkItem(PipeMonitorThread);

                    // With no subscribers the event field is null, hence the check before raising
                    // it.
                    if (PipeMessageHandler != null)
                    {
                        PipeMessageHandler(this, PipeStatus.Connected);
                    }
                }
                catch (ObjectDisposedException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe is closed");
                }catch (InvalidOperationException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe handle has not been set");
                }catch (IOException)
                {
                    _isWaitingForClient = false;
                    log.Warn("Pipe connection has been broken");
                }
            }
        }

        /// <summary>
        /// Completes a write started by SendMessage. On IOException the pipe is disconnected and
        /// Start re-arms the wait for a new client; other exceptions are not caught here.
        /// </summary>
        public void WriteCallback(IAsyncResult iar)
        {
            try
            {
                _pipeServer.EndWrite(iar);
            }
            catch (IOException ioError)
            {
                log.WarnFormat("PipeServer.WriteCallback: Pipe broken {0}", ioError);
                if (_pipeServer != null && _stoppedEvent.WaitOne())
                {
                    _pipeServer.Disconnect();
                }
                // Normal case: Client just shutdown
                Start();
            }
        }
        /// <summary>
        /// The stopped flag is set before the pipe is closed so the monitor loop and a late
        /// ClientConnected both see the stop. Flush and Disconnect run only while a client is
        /// connected.
        /// </summary>
        public void Stop()
        {
            log.InfoFormat("PipeServer::Stop: Shutting down pipe");
            _stoppedEvent.Set();
            _isPipeServerStopped = true;
            if (_pipeServer != null)
            {
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Flush();
                    _pipeServer.Disconnect();
                }
                _pipeServer.Close();
                _pipeServer = null;
            }
        }

        /// <summary>
        /// Frames msg as one length byte followed by its UTF-8 bytes. len must be at least the
        /// UTF-8 byte count of msg, or CopyTo throws. For a one-character message, len is 1 and the
        /// buffer is two bytes. When no client is connected, the message is dropped and a new wait
        /// starts instead.
        /// </summary>
        public void SendMessage(byte len, String msg)
        {
            if (_serverPipeStream != null && _pipeServer.IsConnected)
            {
                log.DebugFormat("PipeServer::SendMessage: Message[{0}]", msg);
                byte[] pipemsg = new byte[len + 1];
                pipemsg[0] = len;
                ASCIIEncoding.UTF8.GetBytes(msg).CopyTo(pipemsg, 1);
                _pipeServer.BeginWrite(pipemsg, 0, pipemsg.Length,
                                WriteCallback, null);
            }
            else
            {
                log.DebugFormat("PipeServer::SendMessage: Client disconnected...restart connection");
                _serverPipeStream = null;
                Start();
            }
        }

        /// <summary>
        /// Send the Ping Message
        /// </summary>
        private void SendPingMessage()
        {
            // Format "d" writes the enum's numeric value as decimal text, so the ping goes out as
            // digits rather than the member name.
            string pingMessage = AgentConstants.PIPE_MESSAGE_TYPE.PING.ToString("d");
            SendMessage(Convert.ToByte(pingMessage.Length), pingMessage);
        }

        /// <summary>
        /// Thread associated with monitoring the health of the client
        /// </summary>
        private void PipeMonitorThread(Object data)
        {
            // The field is read once, so a Stop that clears it between the checks ends the loop.
            while (_pipeServer?.IsConnected == true &&
                !_isPipeServerStopped)
            {
                // ServiceMonitorDelay is in seconds: a value of 5 sleeps 5000 ms between pings.
                Thread.Sleep(1000 * _cfgmgr.ServiceMonitorDelay);
                _stoppedEvent.WaitOne();
                try
                {
                    SendPingMessage();
                }
                catch (Exception ex)
                {
                    // Any exception from the ping counts as a lost client, so the pipe is
                    // disconnected and the wait re-armed. The loop condition then fails unless a
                    // client has already reconnected.
                    log.WarnFormat("Client disconnected {0}", ex);
                    if (_pipeServer != null && _stoppedEvent.WaitOne())
                    {
                        _pipeServer.Disconnect();
                    }
                    Start();
                }
            }
            // Signals that this monitor has finished.
            _pipeDisconnected.Set();
        }


        /// <summary>
        /// Subscribers receive PipeStatus.Connected from ClientConnected each time a client
        /// connects.
        /// </summary>
        public void RegisterIncomingPipeMessageHandler(PipeMessageHandler hndl)
        {
            this.PipeMessageHandler += hndl;
        }

        public void DeregisterIncomingPipeMessageHandler(PipeMessageHandler hndl)
        {
            this.PipeMessageHandler -= hndl;
        }
    }
}
