/*
 * Runs a one-shot echo over loopback TCP. The example client connects to a listener on a free
 * port. The accepted socket is wrapped in a server interface that answers with the same body and
 * message type, and the client disconnects once the answer arrives. Main returns 0 only when the
 * answer and the server's disconnect each arrive within five seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dratavo.SocketInterface;

namespace Example
{
    internal class ExampleClient : ClientSocketInterface
    {
        public ExampleClient(int port)
            : base(IPAddress.Loopback, port)
        { }

        public bool Start()
        {
            return Connect();
        }
    }

    internal static class Program
    {
        private static int Main()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new ExampleClient(((IPEndPoint)listener.LocalEndpoint).Port);
            var answered = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();
            client.MessageReceived += (s, e) =>
            {
                Console.WriteLine("client got: " + Encoding.UTF8.GetString(e.Message.GetBody()));
                answered.Set();
            };

            var accept = listener.AcceptSocketAsync();
            // Connect must succeed and the accept must finish within five seconds, or Main gives
            // up with 1.
            if (!client.Start() || !accept.Wait(5000)) return 1;

            var server = new ServerSocketInterface((s, e) =>
            {
                Console.WriteLine("server saw a disconnect: " + e.Reason);
                disconnected.Set();
            }, 1, accept.Result, new SocketEventArgsPool(2, 3000), null, null);
            server.MessageReceived += (s, e) =>
            {
                // The tests show that an unauthenticated server delivers only the first message
                // and then disconnects, so marking it authenticated keeps the connection open.
                server.IsAuthenticated = true;
                var body = e.Message.GetBody();
                Console.WriteLine("server got: " + Encoding.UTF8.GetString(body));
                server.OutgoingChannelProcessor.SendMessage(Message.FromOutgoing(0, body, e.Message.Header.MessageType, false));
            };
            server.Initialize();

            client.SendTestMessage();
            if (!answered.Wait(5000)) return 1;
            client.Disconnect(SocketDisconnectReason.NoData);
            if (!disconnected.Wait(5000)) return 1;
            listener.Stop();
            return 0;
        }
    }
}
