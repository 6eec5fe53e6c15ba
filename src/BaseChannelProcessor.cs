/*
 * Drives one direction of one socket channel, TCP or UDP, through a pooled SocketAsyncEventArgs.
 * Receives are started here and handed to the subclass's ProcessReceive, and ProcessIncomingData
 * rebuilds messages from the bytes and raises them on the owning interface. Sends go out one
 * message at a time: later ones are queued under _syncRoot and started from ProcessSend when the
 * previous one finishes. Dispose marks the processor dead, drops the interface reference so late
 * work raises nothing, and returns the event args to the pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public abstract class BaseChannelProcessor : IDisposable
    {
        protected readonly object _syncRoot = new object();
        protected BaseSocketInterface _socketInterface;
        protected bool _isAlive = true;

        private readonly ISocketEventArgsPool _socketEventArgsPool;
        private readonly SocketAsyncEventArgs _e;
        private readonly ChannelType _type;
        private readonly Socket _socket;
        private readonly int _bufferSize;
        private readonly Queue<Message> _sendQueue = new Queue<Message>();
        private Message _sendingMessage;
        private Message _incomingMessage;

        protected BaseChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket)
        {
            _socketInterface = socketInterface;
            _socketEventArgsPool = socketEventArgsPool;
            _e = e;
            _type = type;
            _socket = socket;
            // The slice length of the pooled event args, used as the size of the UDP send buffer.
            _bufferSize = e.Count;
            // The pool's completion handler finds this processor through UserToken.
            e.UserToken = this;
        }

        protected void Trace(string method)
        {
            Debug.WriteLine("[{0}] {1} {2}", GetType().Name, _type, method);
        }

        protected void RaiseDisconnect(SocketDisconnectReason reason)
        {
            // Read once into a local because Dispose may null the field on another thread.
            var socketInterface = _socketInterface;
            if (socketInterface != null) socketInterface.RaiseDisconnect(reason);
        }

        protected void RaiseDisconnect(SocketError socketError)
        {
            var socketInterface = _socketInterface;
            if (socketInterface != null) socketInterface.RaiseDisconnect(socketError);
        }

        public void StartReceive(SocketAsyncEventArgs e)
        {
            var socketInterface = _socketInterface;
            if (socketInterface == null) return;
            bool pending;
            try
            {
                if (_type == ChannelType.Tcp)
                    pending = _socket.ReceiveAsync(e);
                else if (socketInterface.IsServer)
                    pending = _socket.ReceiveFromAsync(e);
                else
                    pending = _socket.ReceiveMessageFromAsync(e);
            }
            catch (ObjectDisposedException)
            {
                return; // the interface was closed meanwhile.
            }
            // A receive that completes synchronously raises no Completed event, so it is processed
            // here.
            if (!pending) ProcessReceive(e);
        }

        public virtual void ProcessReceive(SocketAsyncEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds messages from the received stream; a header or body that is cut off is kept for the next receive.
        /// </summary>
        protected void ProcessIncomingData(SocketAsyncEventArgs e)
        {
            // The received bytes are copied out of the pooled slice, so parsing works on a private
            // array starting at 0.
            var data = new byte[e.BytesTransferred];
            Buffer.BlockCopy(e.Buffer, e.Offset, data, 0, e.BytesTransferred);

            var offset = 0;
            while (offset < data.Length)
            {
                // A message cut off by the previous receive is continued; otherwise a new one
                // starts. When one receive holds one and a half messages, the first pass raises
                // the first message and the second pass leaves the rest in _incomingMessage for
                // the next receive.
                var message = _incomingMessage ?? (_incomingMessage = Message.FromIncoming());
                if (!message.Header.IsComplete) offset += message.AddHeaderData(data, offset);
                if (message.Header.IsComplete) offset += message.AddIncomingData(data, offset);
                if (!message.IsReceiveComplete) continue;

                _incomingMessage = null;
                var socketInterface = _socketInterface;
                if (socketInterface != null) socketInterface.RaiseMessageReceived(message);
            }
        }

        public void SendMessage(Message message)
        {
            lock (_syncRoot)
            {
                // After Dispose a message is dropped without error.
                if (!_isAlive) return;
                // Only one send is in flight at a time; later messages wait in FIFO order.
                if (_sendingMessage != null)
                {
                    _sendQueue.Enqueue(message);
                    return;
                }
                StartSend(message);
            }
        }

        public void ProcessSend(SocketAsyncEventArgs e)
        {
            lock (_syncRoot)
            {
                if (!_isAlive) return;
                if (e.SocketError != SocketError.Success)
                {
                    RaiseDisconnect(e.SocketError);
                    return;
                }

                // The message is asked whether the bytes just transferred finish it; if not, the
                // next piece is written and sent on the same event args.
                if (!_sendingMessage.IsSendComplete(e.BytesTransferred))
                {
                    _sendingMessage.WriteOutgoingData(e.Offset, e, e.BytesTransferred);
                    Send(e);
                    return;
                }

                _sendingMessage = null;
                // The next queued message starts while the lock is still held, so no other send
                // slips in between.
                if (_sendQueue.Count > 0) StartSend(_sendQueue.Dequeue());
            }
        }

        private void StartSend(Message message)
        {
            // A datagram carries the whole message; the stream takes it in pieces.
            if (_type == ChannelType.Udp)
                _e.SetBufferLength(message.WriteOutgoingData(_e.GetSendBuffer(_bufferSize)));
            else
                message.WriteOutgoingData(_e.Offset, _e, 0);
            _sendingMessage = message;
            Send(_e);
        }

        private void Send(SocketAsyncEventArgs e)
        {
            // A send that completes synchronously calls ProcessSend on this thread, re-entering
            // the lock that this thread already holds.
            var pending = _type == ChannelType.Udp ? _socket.SendToAsync(e) : _socket.SendAsync(e);
            if (!pending) ProcessSend(e);
        }

        public virtual void Dispose()
        {
            lock (_syncRoot)
            {
                if (!_isAlive) return;
                _isAlive = false;
                _socketInterface = null;
            }
            // The event args are returned outside the lock. The pool's Return clears UserToken, so
            // a completion arriving afterwards reaches no processor.
            if (_socketEventArgsPool != null) _socketEventArgsPool.Return(_e);
        }
    }
}
