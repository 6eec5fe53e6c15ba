/*
 * UDP tests over Loopback with its bound UDP socket. They cover server-to-client datagrams, the
 * client's HandlePacket hook, and the exact bytes a client datagram carries to the server's
 * address.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
    public class UdpTests
    {
        [Fact]
        public void ServerDatagramReachesClient()
        {
            using (var p = new Loopback(udp: true))
            {
                p.Server.OutgoingUdpChannelProcessor.SendMessage(Message.FromOutgoing(0, Encoding.UTF8.GetBytes("over udp"), 5, false));

                var message = Loopback.Take(p.ClientMessages);
                Assert.Equal(5, message.Header.MessageType);
                Assert.Equal("over udp", Encoding.UTF8.GetString(message.GetBody()));
            }
        }

        [Fact]
        public void HandledAndShortDatagramsRaiseNoMessage()
        {
            using (var p = new Loopback(udp: true))
            {
                var handled = new BlockingCollection<byte[]>();
                // HandlePacket sees each datagram first. The test expects a datagram it claims
                // with true to raise no message, and here only datagrams of one length are
                // claimed.
                p.Client.IncomingUdpChannelProcessor.HandlePacket = (socketInterface, data) =>
                {
                    handled.Add(data);
                    return data.Length == 17;
                };
                var client = p.Client.Socket.LocalEndPoint;
                p.UdpSocket.SendTo(Message.FromOutgoing(0, new byte[] { 1, 2, 3, 4 }, 9, false).GetBytes(), client);
                // A five-byte datagram, expected to raise no message.
                p.UdpSocket.SendTo(new byte[] { 1, 2, 3, 4, 5 }, client);
                p.Server.OutgoingUdpChannelProcessor.SendMessage(Message.FromOutgoing(0, new byte[] { 7 }, 6, false));

                // The test expects all three datagrams to be handled and only the type-6 message
                // to be raised.
                Assert.Equal(6, Loopback.Take(p.ClientMessages).Header.MessageType);
                Assert.Equal(3, handled.Count);
                Assert.Empty(p.ClientMessages);
            }
        }

        [Fact]
        public void ClientDatagramCarriesHeaderAndBodyToServerAddress()
        {
            using (var p = new Loopback(udp: true))
            {
                var message = Message.FromOutgoing(0, Encoding.UTF8.GetBytes("to the server"), 4, false);
                p.Client.OutgoingUdpChannelProcessor.SendMessage(message);

                var buffer = new byte[3000];
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                var length = p.UdpSocket.ReceiveFrom(buffer, ref from);
                // The datagram is expected to hold exactly the message's full bytes, header and
                // body, with nothing more.
                Assert.Equal(message.GetBytes(), buffer.Take(length).ToArray());
                // The sender is expected to be the local endpoint of p.Client.Socket.
                Assert.Equal(p.Client.Socket.LocalEndPoint, from);
            }
        }
    }
}
