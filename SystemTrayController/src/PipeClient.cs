using DGWStatusAgent;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace SystemTrayController
{
    public delegate void PipeMessageHandler(object sender, string message);

    // Named pipe Client
    class PipeClient
    {
        public event PipeMessageHandler PipeMessageHandler;

        /// <summary>
        /// The stream is created on the listener thread in ConnectToPipe; until then it is null.
        /// </summary>
        private NamedPipeClientStream _pipeClient;
        private StreamString _pipeStream;
        private volatile bool _isDisconnecting = false;
        private IAsyncResult _ar;

        private object _pipeState = new object();

        /// <summary>
        /// Reads come in 50-byte chunks, so one framed message can span several reads and one read
        /// can hold parts of two messages.
        /// </summary>
        private List<byte> _incomingMessageBuffer;              // Stores received bytes until all bytes are received
        private byte[] _byteBuffer;									// Stores bytes received from calls to BeginRead()

        public PipeClient()
        {
            _incomingMessageBuffer = new List<byte>();
            _byteBuffer = new byte[50];
        }

        public void Connect()
        {
            // _pipeClient is still null here, so StreamString gets no stream; reading goes through
            // _pipeClient directly.
            _pipeStream = new StreamString(_pipeClient);

            // We start the pipe go-around loop in a separate thread so we don't block the main thread
            ThreadPool.QueueUserWorkItem(PipeListenerThread);
        }

        public void Disconnect()
        {
            _isDisconnecting = true;
            _pipeClient?.Close();
        }

        private void PipeListenerThread(object data)
        {
            // Start listening for incoming data on pipe
            ConnectToPipe();
            ReadFromPipe();
        }

        private void ConnectToPipe()
        {
            // The stream of the previous connection is closed before it is replaced.
            _pipeClient?.Close();
            _pipeClient = new NamedPipeClientStream(".", AgentConstants.NAMEDPIPE, PipeDirection.In, PipeOptions.Asynchronous);
            // Connect blocks with no timeout until the service opens the pipe server, so it is run
            // on the thread pool.
            _pipeClient.Connect();
        }

        /// <summary>
        /// Registers for IO events (ReadCallback), immediately returns
        /// </summary>
        private void ReadFromPipe()
        {
            // Start listening for an incoming transmission from the Server

            try
            {
                // BeginRead returns at once; ReadCallback posts the next read, so there is only
                // ever one read pending.
                _ar = _pipeClient.BeginRead(_byteBuffer, 0, _byteBuffer.Length, ReadCallback, _pipeState);
            }
            catch (ObjectDisposedException)
            {
                // If the read fails to start, the client reconnects and reads again.
                ConnectToPipe();
                ReadFromPipe();
            }
            catch (InvalidOperationException)
            {
                ConnectToPipe();
                ReadFromPipe();
            }
            catch (IOException)
            {
                ConnectToPipe();
                ReadFromPipe();
            }
        }


        private void ReadCallback(IAsyncResult iar)
        {
            int bytes = 0;

            // After Disconnect the client stops listening: it neither reconnects nor reads again.
            if (_isDisconnecting)
            {
                return;
            }

            // On a pipe that is no longer connected EndRead is skipped, bytes stays 0 and the code
            // goes to the reconnect path.
            if (_pipeClient.IsConnected && !_isDisconnecting && _pipeClient.CanRead)
            {
                try
                {
                    bytes = _pipeClient.EndRead(iar);
                }
                catch (IOException)
                {
                    // bytes stays 0: the reconnect path below reconnects and reads again.
                }
            }

            // Multiple bytes will be transmitted, need to buffer bytes until all data has been read
            if (bytes > 0)
            {
                // Add bytes to incoming message buffer
                _incomingMessageBuffer.AddRange(_byteBuffer.Take(bytes));

                // Check if all expected bytes have been received                      
                byte[] msgBuff = CheckBuffer();

                // One read can hold several messages; each whole one is handed on.
                while (msgBuff != null)
                {
                    // The frame is one length byte then UTF-8 text, e.g. [5,'h','e','l','l','o'];
                    // a message is at most 255 bytes.
                    string msg = Encoding.UTF8.GetString(msgBuff, 1, msgBuff[0]);

                    // Fire off event handlers
                    PipeMessageHandler?.Invoke(this, msg);
                    msgBuff = CheckBuffer();
                }
            }
            else
            {
                // Client disconnected, reconnect to the Pipe and resume listening
                ConnectToPipe();
            }

            // Listen for new message
            ReadFromPipe();
        }

        public void RegisterIncomingPipeMessageHandler(PipeMessageHandler hndl)
        {
            this.PipeMessageHandler += hndl;
        }

        public void DeregisterIncomingPipeMessageHandler(PipeMessageHandler hndl)
        {
            this.PipeMessageHandler -= hndl;
        }

        private byte[] CheckBuffer()
        {
            // Minimum message is when first byte arrives, it will contain the message length
            byte[] returnData = null;
            // At least two bytes are required, so a frame with zero length is never taken from the
            // buffer.
            if (_incomingMessageBuffer.Count() > 1)
            {
                // First byte in the message is the length of the message
                int len = _incomingMessageBuffer[0];

                // Check if we have all the bytes
                if (_incomingMessageBuffer.Count() >= len + 1)
                {
                    returnData = _incomingMessageBuffer.GetRange(0, len + 1).ToArray();

                    // Remove from the buffer
                    _incomingMessageBuffer.RemoveRange(0, len + 1);
                }
            }
            return returnData;
        }
    }
}
