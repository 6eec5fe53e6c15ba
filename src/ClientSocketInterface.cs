/*
 * Connects a client to one remote address over TCP and, unless the options exclude it, opens a UDP
 * socket beside it. A constructor picks the address and creates the TCP socket, and a later call
 * to Connect makes the connection. After a successful connect, InitializeConnection builds send
 * and receive event args for each channel and hands them to the base Initialize. From then on,
 * each async completion arrives in one of four handlers. Each handler checks the finished
 * operation and passes the args to the processor stored in their UserToken.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// Client side of a connection; it marks itself authenticated when it is built, so its receive
    /// processor never disconnects it as NotAuthenticated.
    /// </summary>
    public class ClientSocketInterface : BaseSocketInterface
    {
        private readonly BufferManager _bufferManager;
        /// <summary>
        /// The address that Connect dials; it is also the target of every UDP datagram this client
        /// sends.
        /// </summary>
        private readonly IPAddress _remoteAddress;
        private readonly ClientSocketOptions _options;
        /// <summary>
        /// Stays null until InitializeConnection creates it, and only when the options include UDP;
        /// Dispose checks for null.
        /// </summary>
        private Socket _udpSocket;

        /// <summary>
        /// The server's port, used for the TCP connect and for the UDP remote endpoint.
        /// </summary>
        public int Port { get; protected set; }

        /// <summary>
        /// The host name is resolved through DNS, and the sort puts IPv4 addresses first, because
        /// false sorts before true. First() throws if DNS returns no addresses.
        /// </summary>
        public ClientSocketInterface(string hostName, int port, ClientSocketOptions options = ClientSocketOptions.TcpAndUdp)
            : this(Dns.GetHostEntry(hostName).AddressList.OrderBy(p => p.AddressFamily != AddressFamily.InterNetwork).First(), port, ClientSocketOptions.TcpAndUdp)
        {
            // The chained constructor has already run with TcpAndUdp, so this line replaces that
            // value with the caller's choice.
            _options = options;
        }

        public ClientSocketInterface(IPAddress remoteAddress, int port, ClientSocketOptions options = ClientSocketOptions.TcpAndUdp)
            : base(0)
        {
            _options = options;
            _remoteAddress = remoteAddress;
            Port = port;

            // Every event args instance built in InitializeConnection gets its buffer from this
            // manager.
            _bufferManager = new BufferManager(12000, 3000);

            Socket = new Socket(_remoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp){NoDelay = true};

            // IncomingChannelProcessor disconnects unauthenticated interfaces after their first
            // receive, so a client must count as authenticated from the start.
            IsAuthenticated = true;
        }

        public event EventHandler Connecting;

        /// <summary>
        /// Returns true only when the socket ended up connected and its channels were initialized;
        /// on any failure the socket is closed or the method returns false.
        /// </summary>
        protected bool Connect(int millisecondsTimeout = 2000)
        {
            IAsyncResult result = null;
            bool connected = false;

            // Copying the handler to a local first means a subscriber removed on another thread
            // cannot turn the delegate null between the check and the call.
            var connecting = Connecting;
            if (connecting != null) connecting(this, EventArgs.Empty);

            try
            {
                result = Socket.BeginConnect(_remoteAddress, Port, null, null);
                // On a timeout WaitOne returns false, so connected stays false and the socket is
                // closed below. With the 2000 ms default, an unreachable host makes the call
                // return after about two seconds.
                connected = result.AsyncWaitHandle.WaitOne(millisecondsTimeout, true);
            }
            catch (SocketException s)
            {
                Logger.Warn(s, "[ClientSocketInterface] Async connection failed, trying synchronous method...");
                try
                {
                    // This fallback runs only when BeginConnect itself throws. In that case result
                    // stays null, so EndConnect is skipped below.
                    Socket.Connect(_remoteAddress, Port);
                    connected = true;
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "[ClientSocketInterface] Synchronous connection failed!");
                }
            }

            try
            {
                if (connected && result != null)
                {
                    // EndConnect finishes the async connect; if it throws, the connection is
                    // treated as failed.
                    Socket.EndConnect(result);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to call EndConnect on connected socket.");
                connected = false;
            }

            try
            {
                if (!connected || !Socket.Connected)
                {
                    // Close(0) closes at once, without waiting to send queued data.
                    Socket.Close(0);
                    return false;
                }
            }
            catch
            {
                return false;
            }

            InitializeConnection(Socket);

            return true;
        }

        /// <summary>
        /// Wires the channels in a fixed order: TCP send args, then TCP receive args, then optional
        /// UDP send and receive args, and finally the base Initialize, which takes ownership of
        /// them.
        /// </summary>
        private void InitializeConnection(Socket socket)
        {
            var tcpS = new SocketAsyncEventArgs() { AcceptSocket = socket };
            tcpS.Completed += Tcp_SendCompleted;
            _bufferManager.SetBuffer(tcpS);

            var tcpR = new SocketAsyncEventArgs() { AcceptSocket = socket };
            tcpR.Completed += Tcp_ReceiveCompleted;
            _bufferManager.SetBuffer(tcpR);

            SocketAsyncEventArgs udpS = null;
            SocketAsyncEventArgs udpR = null;
            if (_options == ClientSocketOptions.UdpOnly || _options == ClientSocketOptions.TcpAndUdp)
            {
                // Create UDP Socket.
                _udpSocket = new Socket(_remoteAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // PacketInformation is what lets the socket complete ReceiveMessageFrom
                // operations, which Udp_ReceiveCompleted accepts.
                _udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                // Binding to the TCP socket's local endpoint gives UDP the same local address and
                // port as the TCP connection, so this must run after the connect.
                _udpSocket.Bind(socket.LocalEndPoint);

                // UDP datagrams go to the same address and port number as the TCP connection.
                var remoteEp = new IPEndPoint(_remoteAddress, Port);

                udpS = new SocketAsyncEventArgs();
                udpS.Completed += Udp_SendCompleted;
                udpS.RemoteEndPoint = remoteEp;
                _bufferManager.SetBuffer(udpS);

                udpR = new SocketAsyncEventArgs();
                udpR.Completed += Udp_ReceiveCompleted;
                udpR.RemoteEndPoint = remoteEp;
                _bufferManager.SetBuffer(udpR);
            }

            // Null is passed for both pools here, while ServerSocketInterface passes its pools.
            Initialize(socket, null, tcpS, tcpR, _udpSocket, null, udpS, false, udpR);
        }

        public void SendTestMessage()
        {
            var outgoingMessageString = Encoding.UTF8.GetBytes("Hello World!");
            // The body is sent with session 0, message type 1 and not serialized; the outgoing
            // processor comes from the base class.
            var outgoingMessage = Message.FromOutgoing(0, outgoingMessageString, 1, false, OutgoingChannelProcessor);
            OutgoingChannelProcessor.SendMessage(outgoingMessage);
        }

        private void Tcp_ReceiveCompleted(object sender, SocketAsyncEventArgs e)
        {
            // A null UserToken means no processor is attached, and the completion is dropped.
            var processor = (IncomingChannelProcessor)e.UserToken;
            if (processor == null)  return;

            // determine which type of operation just finished and call the associated handler.
            var op = e.LastOperation;
            if (op == SocketAsyncOperation.Receive)
                processor.ProcessReceive(e);
            else
            {
                // Receive args should only ever finish a Receive; anything else is thrown on the
                // completion thread.
                throw new Exception("Invalid operation");
            }
        }

        private void Tcp_SendCompleted(object sender, SocketAsyncEventArgs e)
        {
            var processor = (OutgoingChannelProcessor)e.UserToken;
            if (processor == null)  return;

            // determine which type of operation just finished and call the associated handler.
            var op = e.LastOperation;
            if (op == SocketAsyncOperation.Send)
                processor.ProcessSend(e);
            else
            {
                throw new Exception("Invalid operation");
            }
        }

        private void Udp_SendCompleted(object sender, SocketAsyncEventArgs e)
        {
            var processor = (OutgoingChannelProcessor)e.UserToken;
            if (processor == null)  return;

            // determine which type of operation just finished and call the associated handler.
            var op = e.LastOperation;
            // UDP sends go out as SendTo, so that is the only operation accepted here.
            if (op == SocketAsyncOperation.SendTo)
                processor.ProcessSend(e);
            else
            {
                throw new Exception("Invalid operation");
            }
        }

        private void Udp_ReceiveCompleted(object sender, SocketAsyncEventArgs e)
        {
            var processor = (IncomingUdpChannelProcessor)e.UserToken;
            if (processor == null)  return;

            // determine which type of operation just finished and call the associated handler.
            var op = e.LastOperation;
            // Both ReceiveFrom and ReceiveMessageFrom are accepted, since PacketInformation allows
            // either kind of receive.
            if (op == SocketAsyncOperation.ReceiveFrom || op == SocketAsyncOperation.ReceiveMessageFrom)
                processor.ProcessReceive(e);
            else
            {
                throw new Exception("Invalid operation");
            }
        }

        public override void Dispose()
        {
            // The _isDisposing check makes repeated Dispose calls do nothing, so the UDP socket is
            // disposed once at most.
            if (_isDisposing) return;
            base.Dispose();
            if (_udpSocket != null) _udpSocket.Dispose();
        }

        public void Disconnect(SocketDisconnectReason reason)
        {
            // Raises the same disconnect path the processors use, with the reason the caller
            // gives.
            RaiseDisconnect(reason);
        }
    }
}
