using System;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// The fixed-size header preceding every message.
    /// </summary>
    public class MessageHeader
    {
        /// <summary>
        /// 4 + 4 + 4 + 1 bytes, little-endian: ClientID at 0, BodySize at 4, MessageType at 8,
        /// IsSerialized at 12.
        /// </summary>
        public const int HeaderSize = 13;
        private readonly byte[] _buffer = new byte[HeaderSize];

        public int ClientID { get; set; } // 4 bytes - type int
        public int BodySize { get; set; } // 4 bytes - type int

        
        public int MessageType { get; set; }  // 4 bytes - type int
        public bool IsSerialized { get; set; } // 1 byte - type bool

        public int TotalSize { get { return HeaderSize + BodySize; } }

        private int _bytesRead;

        public MessageHeader()
        { }

        /// <summary>
        /// Builds an outgoing header. The bytes are written now and the header is marked complete,
        /// so AddIncomingData throws on it.
        /// </summary>
        public MessageHeader(int sessionID, int bodySize, int messageType, bool isSerialized)
        {
            ClientID = sessionID;
            BodySize = bodySize;
            MessageType = messageType;
            IsSerialized = isSerialized;

            BytesEx.SetBytesLE(_buffer, ClientID, 0);
            BytesEx.SetBytesLE(_buffer, BodySize, 4);
            BytesEx.SetBytesLE(_buffer, MessageType, 8);
            BytesEx.SetBytesLE(_buffer, IsSerialized, 12);
            _bytesRead = HeaderSize;
        }

        public bool IsComplete
        {
            get { return _bytesRead == HeaderSize; }
        }

        /// <summary>
        /// Returns the number of bytes consumed. If the data ends mid-header, the next call resumes
        /// at _bytesRead. startingIndex must lie inside bytes.
        /// </summary>
        public int AddIncomingData(byte[] bytes, int startingIndex)
        {
            if (IsComplete)
            {
                throw new Exception("Cannot add header data. It is already complete!");
            }

            // The amount of bytes read in this call
            int delta = 0;

            // This should always be 13 bytes on the first call. Additional calls occur only when a packet has been fragmented.
            // Since the header is only 13 bytes (the minimum size capable of being sent by SessionPool in its current form)
            // it seems unreasonable to assume that an additional read operation will be required. However, a buffer manager
            // who is converting an abstract read operation into a concrete buffer is still better off being prepared if needed.
            while (_bytesRead < HeaderSize)
            {
                Buffer.BlockCopy(bytes, startingIndex + delta, _buffer, _bytesRead, 1);
                delta++;
                _bytesRead++;

                if (startingIndex + delta >= bytes.Length)
                    break; // No more bytes available. Loop will resume after next packet.
            }

            if (IsComplete)
            {
                ParseHeader(bytes, startingIndex);
            }
            return delta;
        }

        private void ParseHeader(byte[] deliveredBytes, int startingIndex)
        {
            ClientID = BytesEx.ToInt32LE(_buffer, 0);
            BodySize = BytesEx.ToInt32LE(_buffer, 4);
            MessageType = BytesEx.ToInt32LE(_buffer, 8);
            IsSerialized = BytesEx.ToBooleanLE(_buffer, 12);

            // Combined with the TotalSize check in InitializeBody, the largest usable body is
            // 1,024,000 - 13 = 1,023,987 bytes. IncomingChannelProcessor disconnects on this
            // exception.
            if (BodySize < 1 || BodySize > Message.MaxMessageSize)
            {
                throw new Exceptions.HeaderParseException("Total body size is not within the valid range: " + BodySize + ". It must be between 1 and 1,024,000 bytes!");
            }
        }

        /// <summary>
        /// Returns the internal array, not a copy, so writing to it changes the header bytes.
        /// </summary>
        public byte[] GetBytes()
        {
            return _buffer;
        }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; private set; }
    }

    /// <summary>
    /// One buffer holding the header then the body, used both for receive assembly and for chunked
    /// sending.
    /// </summary>
    public class Message : IDisposable
    {
        private byte[] _buffer;

        private int _incomingIndex;
        private bool _bodyIsInitialized;
        public const int MaxMessageSize = 1024000;

        public MessageHeader Header { get; set; }

        private int _totalBytesSent = 0;

        private Message(MessageHeader header)
        {
            Header = header;
        }

        public static Message FromIncoming()
        {
            // Wait to parse a message until we can
            // deserialize the header and have a
            // message lenght and name
            return new Message(new MessageHeader());
        }

        /// <summary>
        /// Returns the header bytes consumed. Once the header is complete, the body buffer exists
        /// and already holds the header.
        /// </summary>
        public int AddHeaderData(byte[] data, int startingIndex)
        {
            if (Header == null) throw new ArgumentException("Header is null!");
            var count = Header.AddIncomingData(data, startingIndex);

            if (Header.IsComplete)
            {
                // Once we have a message type & the total length,
                // we can initialize the message's byte array
                InitializeBody();
            }

            return count;
        }

        public static Message FromOutgoing(int sessionID, byte[] body, int messageType, bool isSerialized, BaseChannelProcessor parentChannel = null)
        {
            var message = new Message(new MessageHeader(sessionID, body.Length, messageType, isSerialized));
            message.SetOutgoingData(body);
            return message;
        }

        /// <summary>
        /// body must already start with the 13-byte header and is sent as given. The header object
        /// only records BodySize = length - 13.
        /// </summary>
        public static Message FromRawOutgoing(byte[] body)
        {
            var message = new Message(new MessageHeader(0, body.Length - MessageHeader.HeaderSize, 0, false));
            message.SetOutgoingData(body, true);
            return message;
        }

        /// <summary>
        /// After this, GetBytes and GetBody throw.
        /// </summary>
        public void Dispose()
        {
            _buffer = null;
        }

        public byte[] GetBytes()
        {
            if (_buffer == null)
                throw new InvalidOperationException("GetBytes() cannot be called, when _buffer is null!");

            return _buffer;
        }

        public byte[] GetBody()
        {
            if (_buffer == null)
                throw new InvalidOperationException("GetBytes() cannot be called, when _buffer is null!");

            var body = new byte[Header.BodySize];
            Buffer.BlockCopy(_buffer, MessageHeader.HeaderSize, body, 0, Header.BodySize);
            return body;
        }

        public void InitializeBody()
        {
            // We can't initialize more than once
            if (_bodyIsInitialized) throw new Exception("Body already initialized!");
            if(Header == null) throw new Exception("header is null!");
            if (!Header.IsComplete) throw new Exception("header is not complete!");
            if(Header.BodySize < 1) throw new Exception($"Message BodySize property must be at least one byte. It has been parsed as being {Header.BodySize} bytes!");
            if (Header.TotalSize > MaxMessageSize)
            {
                throw new Exception($"Message TotalSize property cannot be larger than the maximum defined message size of {MaxMessageSize} bytes. It has been parsed as being {Header.TotalSize} bytes!");
            }

            // The header bytes are copied to the front, leaving _incomingIndex at 13 so the body
            // bytes follow.
            _buffer = new byte[Header.TotalSize];
            _bodyIsInitialized = true;

            AddIncomingData(Header.GetBytes());
        }

        public void SetOutgoingData(byte[] data, bool omitHeader = false)
        {
            if (omitHeader)
            {
                _buffer = data;
            }
            else
            {
                _buffer = new byte[Header.TotalSize];
                Buffer.BlockCopy(Header.GetBytes(), 0, _buffer, 0, MessageHeader.HeaderSize);
                Buffer.BlockCopy(data, 0, _buffer, MessageHeader.HeaderSize, data.Length);
            }

            _bodyIsInitialized = true;
        }

        /// <summary>
        /// Copies at most ReceiveBytesRemaining bytes and returns the count; the rest belongs to
        /// the caller's next message. With BodySize 100, 100 bytes remain after the header, so 150
        /// bytes from index 0 copy 100.
        /// </summary>
        public int AddIncomingData(byte[] data, int startingIndex = 0)
        {
            if (!_bodyIsInitialized || _buffer == null)
                throw new Exception("Body must be initialized!");

            var deltaOffset = data.Length - startingIndex;

            if (deltaOffset > ReceiveBytesRemaining)
                deltaOffset = ReceiveBytesRemaining;

            Buffer.BlockCopy(data, startingIndex, _buffer, _incomingIndex, deltaOffset);
            _incomingIndex += deltaOffset;
            return deltaOffset;
        }

        /// <summary>
        /// Writes buffered outgoing message data into the provided SocketAsyncEventArgs
        /// instance in preperation for a SendAsync operation. The current total bytes sent
        /// offset is tracked acrossed calls so the Buffer will be correctly read from in
        /// the case that a message is being sent in multiple packets.
        /// </summary>
        /// <returns>Always true.</returns>
        public bool WriteOutgoingData(int initialOffset, SocketAsyncEventArgs e, int bytesTransferred)
        {
            // increment the number of total bytes sent.
            _totalBytesSent += bytesTransferred;

            // determine how many bytes should be sent in this packet
            int remaining;
            // bytesTransferred is the previous send's count and is added first; pass 0 on the
            // first call. Chunks are capped at 1500 bytes, so e.Buffer needs 1500 bytes from
            // initialOffset. A 4000-byte message goes out as 1500, 1500 and 1000.
            if ((remaining = _buffer.Length - _totalBytesSent) > 1500)
                remaining = 1500;

            // copy the data to be sent into the socket buffer
            Buffer.BlockCopy(_buffer, _totalBytesSent, e.Buffer, initialOffset, remaining);
            e.SetBuffer(initialOffset, remaining);

            return true;
        }

        /// <summary>
        /// Copies the whole message into the provided buffer.
        /// </summary>
        /// <returns>the number of bytes copied</returns>
        public int WriteOutgoingData(ByteBuffer buf)
        {
            // buf must hold the whole message; nothing is copied partially.
            if (_buffer.Length > buf.Count)
                throw new ArgumentException("not enough room in output buffer");
            BytesEx.BlockCopy(_buffer, 0, buf, 0, _buffer.Length);
            return _buffer.Length;
        }
        public int ReceiveBytesRemaining
        {
            get { return Header.TotalSize - _incomingIndex; }
        }

        public bool IsReceiveComplete
        {
            get { return ReceiveBytesRemaining == 0;  }
        }

        /// <summary>
        /// Called before WriteOutgoingData adds bytesTransferred, hence the sum.
        /// </summary>
        public bool IsSendComplete(int bytesTransferred)
        {
            // When the amount sent (including the bytes transferred) reaches the total size,
            // we'll have a complete message.
            return _totalBytesSent + bytesTransferred >= Header.TotalSize;
        }
    }
}
