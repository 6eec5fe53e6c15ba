/*
 * Handles UDP datagrams received for a socket interface. Each datagram is copied out of the shared
 * receive buffer, and the next receive is started before the packet is handled. The HandlePacket
 * hook gets the first chance at the packet, and returning true consumes it. Otherwise the packet
 * is parsed as one complete message with a header, and it is dropped if it is short or incomplete.
 * Errors are logged rather than causing a disconnect, and the finally block makes sure a receive
 * is always started again.
 */
using System;
using System.Net.Sockets;

using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    public class IncomingUdpChannelProcessor : BaseChannelProcessor
    {
        /// <summary>
        /// Returning true marks the packet as handled and skips message parsing; null or false
        /// sends it on to the built-in parser.
        /// </summary>
        public Func<BaseSocketInterface, byte[], bool> HandlePacket { get; set; }

        public IncomingUdpChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, Socket socket)
            : base(socketInterface, socketEventArgsPool, e, ChannelType.Udp, socket)
        { }

        public override void ProcessReceive(SocketAsyncEventArgs e)
        {
            var socketInterface = this._socketInterface;
            // No socket error check or new receive happens once the interface is disconnecting, so
            // the UDP receive loop stops here.
            if (socketInterface == null || socketInterface.IsDisconnecting) return;

            // Fail immediately on any socket errors.
            if (e.SocketError != SocketError.Success)
            {
                socketInterface.RaiseDisconnect(e.SocketError);
                return;
            }

            bool receiveStarted = false;
            try
            {
                // Fail if udp datagram contained no data.
                if (e.BytesTransferred == 0) return;

                // The copy is needed because StartReceive below hands e.Buffer to the next
                // receive, which can overwrite it.
                var data = new byte[e.BytesTransferred];
                Buffer.BlockCopy(e.Buffer, e.Offset, data, 0, e.BytesTransferred);

                StartReceive(e);
                receiveStarted = true;
                if (HandlePacket == null || !HandlePacket(socketInterface, data))
                {
                    // Each datagram must hold a whole message: a 13-byte header plus exactly the
                    // body size it declares, or it is dropped.
                    if (data.Length < MessageHeader.HeaderSize) return; // Ignore malformed packets.
                    var message = Message.FromIncoming();
                    var offset = message.AddHeaderData(data, 0);
                    offset += message.AddIncomingData(data, offset);
                    if (!message.IsReceiveComplete) return; // Ignore malformed packets.
                    socketInterface.RaiseMessageReceived(message);
                }
                Trace("ProcessReceive");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "IncomingUdpChannelProcessor ProcessReceive error", new
                {
                    BytesTransferred = e.BytesTransferred
                });
            }
            finally
            {
                // This covers the zero-byte return and exceptions thrown before StartReceive, so
                // the loop keeps going.
                if (!receiveStarted)
                    StartReceive(e);
            }
        }
    }
}
