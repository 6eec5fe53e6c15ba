using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
    internal sealed class TestClient : ClientSocketInterface
    {
        public TestClient(int port, ClientSocketOptions options = ClientSocketOptions.TcpAndUdp)
            : base(IPAddress.Loopback, port, options)
        { }

        /// <summary>
        /// The new method hides the inherited Connect so tests can call it.
        /// </summary>
        public new bool Connect()
        {
            return base.Connect();
        }
    }

    /// <summary>
    /// A connected client and the server interface that wraps the accepted socket, on 127.0.0.1.
    /// </summary>
    internal sealed class Loopback : IDisposable
    {
        public const int Timeout = 5000;
        public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly TestClient Client;
        public readonly ServerSocketInterface Server;
        public readonly Socket UdpSocket;
        public readonly BlockingCollection<Message> ClientMessages = new BlockingCollection<Message>();
        public readonly BlockingCollection<Message> ServerMessages = new BlockingCollection<Message>();
        public readonly TaskCompletionSource<SocketDisconnectEventArgs> ClientDisconnected = new TaskCompletionSource<SocketDisconnectEventArgs>();
        public readonly TaskCompletionSource<SocketDisconnectEventArgs> ServerDisconnected = new TaskCompletionSource<SocketDisconnectEventArgs>();

        public Loopback(bool authenticate = true, bool udp = false)
        {
            Listener.Start();
            // Port 0 was bound, so the real port is read back; the client and the UDP socket both
            // use it.
            var port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Client = new TestClient(port);
            Client.MessageReceived += (s, e) => ClientMessages.Add(e.Message);
            // TrySetResult keeps only the first disconnect and does not throw on repeats.
            Client.Disconnected += (s, e) => ClientDisconnected.TrySetResult(e);
            // The accept is started before Connect so the pending connection is picked up.
            var accept = Listener.AcceptSocketAsync();
            Assert.True(Client.Connect());
            Assert.True(accept.Wait(Timeout));

            if (udp)
            {
                // the server program's shared UDP socket, on the server's address and port.
                UdpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = Timeout };
                // TCP and UDP ports are separate, so binding the listener's port number for UDP
                // does not clash. The receive timeout makes a test's ReceiveFrom fail instead of
                // hanging.
                UdpSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            }
            // The server gets a two-entry pool of 3000-byte slices for TCP and, when UDP is on, a
            // one-entry pool for it.
            Server = new ServerSocketInterface((s, e) => ServerDisconnected.TrySetResult(e), 1, accept.Result, new SocketEventArgsPool(2, 3000),
                UdpSocket, udp ? new SocketEventArgsPool(1, 3000) : null);
            Server.IsAuthenticated = authenticate;
            Server.MessageReceived += (s, e) => ServerMessages.Add(e.Message);
            Server.Initialize();
        }

        public static Message Take(BlockingCollection<Message> messages)
        {
            Message message;
            // TryTake waits up to Timeout and fails the test with a message if nothing arrives.
            Assert.True(messages.TryTake(out message, Timeout), "no message arrived");
            return message;
        }

        public static SocketDisconnectEventArgs Wait(TaskCompletionSource<SocketDisconnectEventArgs> disconnected)
        {
            Assert.True(disconnected.Task.Wait(Timeout), "no disconnect was raised");
            return disconnected.Task.Result;
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            Listener.Stop();
            if (UdpSocket != null) UdpSocket.Dispose();
        }
    }
}
