/*
 * Sets up the server-side view of one accepted client. It uses a TCP socket and, when a UDP socket
 * is given, sends UDP to the client's TCP address and port. Event args come from the shared TCP
 * and UDP pools instead of a buffer manager. A disconnect handler is required when the object is
 * built, and Initialize must be called after the TCP socket is connected, because it reads the
 * socket's RemoteEndPoint. No UDP receive args are passed, so UDP receiving is left to whatever
 * owns the shared UDP socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public class ServerSocketInterface : BaseSocketInterface
    {
        protected readonly ISocketEventArgsPool TcpPool;
        protected readonly ISocketEventArgsPool UdpPool;
        protected readonly Socket UdpSocket;

        public ServerSocketInterface(EventHandler<SocketDisconnectEventArgs> disconnectedEventHandler, int clientID, Socket tcpSocket, ISocketEventArgsPool tcpPool, Socket udpSocket, ISocketEventArgsPool udpPool)
            : base(clientID)
        {
            // Throws ArgumentException for a null handler, so every instance reports its
            // disconnects to someone.
            if(disconnectedEventHandler == null) throw new ArgumentException("ServerSocketInterface must be supplied with a disconnected event handler.","disconnectedEventHandler");

            Disconnected += disconnectedEventHandler;
            this.Socket = tcpSocket;
            this.TcpPool = tcpPool;
            this.UdpPool = udpPool;
            this.UdpSocket = udpSocket;
        }

        public void Initialize()
        {
            /* TCP Sockets */
            var tcpR = TcpPool.Get();
            // Both TCP args are pointed at this client's socket because pooled args may still
            // carry another client's socket.
            tcpR.AcceptSocket = Socket;

            var tcpS = TcpPool.Get();
            tcpS.AcceptSocket = Socket;
            if (UdpSocket != null)
            /* UDP Sockets */
            {
                var udpS = UdpPool.Get();
                udpS.AcceptSocket = UdpSocket;
                // The UDP reply target is the client's TCP address and port, which matches a
                // client that binds UDP to its TCP local endpoint.
                var remoteEp = (IPEndPoint)Socket.RemoteEndPoint;
                udpS.SetRemoteEndPoint(remoteEp.Address, remoteEp.Port);

                // true here versus false in ClientSocketInterface is the one flag that differs
                // between the two sides.
                Initialize(Socket, TcpPool, tcpS, tcpR, UdpSocket, UdpPool, udpS, true, null);
            }
            else {
                Initialize(Socket, TcpPool, tcpS, tcpR, null, null, null, true, null);
            }
        }
    }
}
