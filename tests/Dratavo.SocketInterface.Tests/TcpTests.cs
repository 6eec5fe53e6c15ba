/*
 * End-to-end TCP tests over Loopback. They cover connecting, a message round trip, large and
 * back-to-back messages, and split and merged reads. They also cover disconnect reasons on both
 * sides, authentication, and rejected body sizes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
    public class TcpTests
    {
        [Fact]
        public void ConnectRaisesConnectingAndFailsWhereNothingListens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var client = new TestClient(port))
            {
                var connecting = false;
                client.Connecting += (s, e) => connecting = true;
                // The Connecting handler is expected to have run by the time Connect returns.
                Assert.True(client.Connect());
                Assert.True(connecting);
            }
            listener.Stop();

            // Nothing listens on the port now, so Connect is expected to return false rather than
            // throw.
            using (var client = new TestClient(port))
                Assert.False(client.Connect());
        }

        [Fact]
        public void TestMessageReachesServerAndAnswerReachesClient()
        {
            using (var p = new Loopback())
            {
                p.Client.SendTestMessage();
                var request = Loopback.Take(p.ServerMessages);
                Assert.Equal(1, request.Header.MessageType);
                Assert.Equal("Hello World!", Encoding.UTF8.GetString(request.GetBody()));

                // The server echoes the body under type 2 so the answer can be told apart from the
                // request.
                p.Server.OutgoingChannelProcessor.SendMessage(Message.FromOutgoing(0, request.GetBody(), 2, false));
                var answer = Loopback.Take(p.ClientMessages);
                Assert.Equal(2, answer.Header.MessageType);
                Assert.Equal("Hello World!", Encoding.UTF8.GetString(answer.GetBody()));
            }
        }

        [Fact]
        public void LargeMessageAndFollowingShortOneArriveWholeAndInOrder()
        {
            using (var p = new Loopback())
            {
                // 5000 bytes exceed the 3000-byte slices Loopback gives the server, so the body
                // takes more than one receive. The fixed seed keeps the data repeatable.
                var big = new byte[5000];
                new Random(1).NextBytes(big);
                p.Client.OutgoingChannelProcessor.SendMessage(Message.FromOutgoing(0, big, 7, false));
                // If the first message is still being sent, this one waits in the client's send
                // queue, so the order is kept.
                p.Client.OutgoingChannelProcessor.SendMessage(Message.FromOutgoing(0, new byte[] { 42 }, 8, false));

                var first = Loopback.Take(p.ServerMessages);
                Assert.Equal(7, first.Header.MessageType);
                Assert.Equal(big, first.GetBody());
                var second = Loopback.Take(p.ServerMessages);
                Assert.Equal(8, second.Header.MessageType);
                Assert.Equal(new byte[] { 42 }, second.GetBody());
            }
        }

        [Fact]
        public void HalfHeaderIsKeptAndSeveralMessagesInOneReceiveAreSplit()
        {
            using (var p = new Loopback())
            {
                var a = Message.FromOutgoing(0, Encoding.UTF8.GetBytes("first"), 2, false).GetBytes();
                var b = Message.FromOutgoing(0, Encoding.UTF8.GetBytes("second"), 3, false).GetBytes();
                // Raw socket sends bypass the processors. The first five bytes of a go alone, and
                // the pause makes it likely they arrive as their own receive.
                p.Client.Socket.Send(a, 0, 5, SocketFlags.None);
                Thread.Sleep(100);
                // The rest of a and all of b follow in one send, so one receive can finish a and
                // hold b whole.
                p.Client.Socket.Send(a.Skip(5).Concat(b).ToArray());

                Assert.Equal("first", Encoding.UTF8.GetString(Loopback.Take(p.ServerMessages).GetBody()));
                Assert.Equal("second", Encoding.UTF8.GetString(Loopback.Take(p.ServerMessages).GetBody()));
            }
        }

        [Fact]
        public void ClientDisconnectGivesItsReasonAndServerSeesNoData()
        {
            using (var p = new Loopback())
            {
                p.Client.Disconnect(SocketDisconnectReason.ProcessingError);
                Assert.Equal(SocketDisconnectReason.ProcessingError, Loopback.Wait(p.ClientDisconnected).Reason);
                // The client's close is expected to reach the server as NoData rather than as the
                // client's own reason.
                Assert.Equal(SocketDisconnectReason.NoData, Loopback.Wait(p.ServerDisconnected).Reason);
            }
        }

        [Fact]
        public void UnauthenticatedServerDeliversFirstMessageThenDisconnects()
        {
            using (var p = new Loopback(authenticate: false))
            {
                p.Client.SendTestMessage();
                Loopback.Take(p.ServerMessages);
                // The second message from an unauthenticated client is expected to disconnect the
                // server with NotAuthenticated and not be delivered.
                p.Client.SendTestMessage();

                Assert.Equal(SocketDisconnectReason.NotAuthenticated, Loopback.Wait(p.ServerDisconnected).Reason);
                Assert.Empty(p.ServerMessages);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(Message.MaxMessageSize + 1)]
        public void HeaderWithBodySizeOutOfRangeDisconnects(int bodySize)
        {
            using (var p = new Loopback())
            {
                // Only a header is sent; its body size alone is expected to make the server
                // disconnect with ProcessingError.
                p.Client.Socket.Send(new MessageHeader(0, bodySize, 1, false).GetBytes());
                Assert.Equal(SocketDisconnectReason.ProcessingError, Loopback.Wait(p.ServerDisconnected).Reason);
                Assert.Empty(p.ServerMessages);
            }
        }
    }
}
