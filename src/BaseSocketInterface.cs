/*
 * Owns the TCP send and receive processors of one connection and, when their event args are given,
 * a UDP sender and a UDP receiver; those processors report messages and disconnects back here.
 * Initialize builds the processors and starts receiving. The first RaiseDisconnect raises
 * Disconnected once and then disposes the socket and all the processors it created.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Dratavo.SocketInterface
{
    public abstract class BaseSocketInterface : IDisposable
    {
        /// <summary>
        /// Set on the first Dispose call, so later calls, including the one from RaiseDisconnect,
        /// do nothing.
        /// </summary>
        protected bool _isDisposing;
        private int _isDisconnecting;
        private IncomingChannelProcessor _incomingChannelProcessor;

        protected BaseSocketInterface(int clientID)
        {
            ClientID = clientID;
        }

        public int ClientID { get; private set; }
        public Socket Socket { get; protected set; }
        public bool IsAuthenticated { get; set; }
        public bool IsDisconnecting { get { return _isDisconnecting != 0; } }
        public bool IsServer { get; private set; }
        public OutgoingChannelProcessor OutgoingChannelProcessor { get; private set; }
        public OutgoingChannelProcessor OutgoingUdpChannelProcessor { get; private set; }
        public IncomingUdpChannelProcessor IncomingUdpChannelProcessor { get; private set; }

        public event EventHandler<SocketDisconnectEventArgs> Disconnected;
        public event EventHandler<MessageEventArgs> MessageReceived;

        protected void Initialize(Socket tcpSocket, ISocketEventArgsPool tcpPool, SocketAsyncEventArgs tcpSend, SocketAsyncEventArgs tcpReceive,
            Socket udpSocket, ISocketEventArgsPool udpPool, SocketAsyncEventArgs udpSend, bool isServer, SocketAsyncEventArgs udpReceive)
        {
            IsServer = isServer;
            OutgoingChannelProcessor = new OutgoingChannelProcessor(this, tcpPool, tcpSend, ChannelType.Tcp, tcpSocket);
            _incomingChannelProcessor = new IncomingChannelProcessor(this, tcpPool, tcpReceive, ChannelType.Tcp, tcpSocket);
            // UDP processors exist only when their event args are passed, so
            // OutgoingUdpChannelProcessor and IncomingUdpChannelProcessor may stay null.
            if (udpSend != null)
                OutgoingUdpChannelProcessor = new OutgoingChannelProcessor(this, udpPool, udpSend, ChannelType.Udp, udpSocket);
            if (udpReceive != null)
            {
                IncomingUdpChannelProcessor = new IncomingUdpChannelProcessor(this, udpPool, udpReceive, udpSocket);
                IncomingUdpChannelProcessor.StartReceive(udpReceive);
            }
            // The TCP receive starts only after all processors are set, so any message it delivers
            // finds them in place.
            _incomingChannelProcessor.StartReceive(tcpReceive);
        }

        public void RaiseMessageReceived(Message message)
        {
            var handler = MessageReceived;
            if (handler != null) handler(this, new MessageEventArgs(message));
        }

        public void RaiseDisconnect(SocketDisconnectReason reason)
        {
            RaiseDisconnect(new SocketDisconnectEventArgs(reason));
        }

        public void RaiseDisconnect(SocketError socketError)
        {
            RaiseDisconnect(new SocketDisconnectEventArgs(SocketDisconnectReason.SocketError, socketError));
        }

        private void RaiseDisconnect(SocketDisconnectEventArgs args)
        {
            // Only the first caller, among racing socket errors and explicit disconnects, gets
            // past the exchange; the reasons of later callers are dropped.
            if (Interlocked.Exchange(ref _isDisconnecting, 1) != 0) return;
            var handler = Disconnected;
            if (handler != null) handler(this, args);
            // Disposing after the handler lets handlers read the interface before its socket
            // closes.
            Dispose();
        }

        public virtual void Dispose()
        {
            if (_isDisposing) return;
            _isDisposing = true;
            if (Socket != null)
            {
                try
                {
                    // Close still runs whether or not Shutdown threw.
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                    // never connected, or closed already.
                }
                Socket.Close();
            }
            // Each processor's Dispose ignores repeat calls and returns its event args to its
            // pool.
            if (OutgoingChannelProcessor != null) OutgoingChannelProcessor.Dispose();
            if (_incomingChannelProcessor != null) _incomingChannelProcessor.Dispose();
            if (OutgoingUdpChannelProcessor != null) OutgoingUdpChannelProcessor.Dispose();
            if (IncomingUdpChannelProcessor != null) IncomingUdpChannelProcessor.Dispose();
        }
    }
}
