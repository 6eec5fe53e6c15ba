using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public interface ISocketEventArgsPool
    {
        SocketAsyncEventArgs Get();
        void Return(SocketAsyncEventArgs e);
    }

    /// <summary>
    /// A fixed number of SocketAsyncEventArgs, each with its own slice of one buffer, whose completions
    /// are handed to the channel processor held in their UserToken.
    /// </summary>
    public class SocketEventArgsPool : ISocketEventArgsPool
    {
        private readonly ConcurrentQueue<SocketAsyncEventArgs> _pool = new ConcurrentQueue<SocketAsyncEventArgs>();
        private readonly int _bufferSize;

        public SocketEventArgsPool(int capacity, int bufferSize)
        {
            _bufferSize = bufferSize;
            var bufferManager = new BufferManager(capacity * bufferSize, bufferSize);
            for (var i = 0; i < capacity; i++)
            {
                var e = new SocketAsyncEventArgs();
                e.Completed += IO_Completed;
                bufferManager.SetBuffer(e);
                _pool.Enqueue(e);
            }
        }

        public SocketAsyncEventArgs Get()
        {
            SocketAsyncEventArgs e;
            if (!_pool.TryDequeue(out e)) throw new InvalidOperationException("The SocketAsyncEventArgs pool is empty.");
            e.SetBuffer(e.Offset, _bufferSize);
            return e;
        }

        /// <summary>
        /// Takes back an instance whose receive may still be ending with the closed socket; the queue hands it out
        /// again only after all the others.
        /// </summary>
        public void Return(SocketAsyncEventArgs e)
        {
            e.UserToken = null;
            _pool.Enqueue(e);
        }

        private static void IO_Completed(object sender, SocketAsyncEventArgs e)
        {
            var processor = e.UserToken as BaseChannelProcessor;
            if (processor == null) return;

            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                case SocketAsyncOperation.ReceiveFrom:
                case SocketAsyncOperation.ReceiveMessageFrom:
                    processor.ProcessReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                case SocketAsyncOperation.SendTo:
                    processor.ProcessSend(e);
                    break;
                default:
                    throw new Exception("Invalid operation");
            }
        }
    }
}
