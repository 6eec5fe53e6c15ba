/*
 * Marks the send side of a channel; all of its behavior comes from the base class, including
 * ProcessSend and SendMessage.
 */
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public class OutgoingChannelProcessor : BaseChannelProcessor
    {
        public OutgoingChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket)
            : base(socketInterface, socketEventArgsPool, e, type, socket)
        { }
    }
}
