/*
 * Adds helpers for reusing SocketAsyncEventArgs: setting the remote endpoint, changing the buffer
 * length and wrapping the current buffer window as a ByteBuffer.
 */
using System.Net;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public static class SocketAsyncEventArgsEx
    {
        public static void SetRemoteEndPoint(this SocketAsyncEventArgs e, IPAddress address, int port)
        {
            var remoteEp = e.RemoteEndPoint as IPEndPoint;
            if (remoteEp == null)
            {
                remoteEp = new IPEndPoint(address, port);
                e.RemoteEndPoint = remoteEp;
            }
            else
            {
                // An existing endpoint object is changed in place, so anything else holding that
                // same IPEndPoint sees the new address and port.
                remoteEp.Address = address;
                remoteEp.Port = port;
            }
        }

        public static void SetBufferLength(this SocketAsyncEventArgs e, int length)
        {
            // SetBuffer is called only when the length actually changes; the offset stays the
            // same.
            if (e.Count != length)
            {
                e.SetBuffer(e.Offset, length);
            }
        }

        public static ByteBuffer GetSendBuffer(this SocketAsyncEventArgs e, int size)
        {
            // The window starts at the args' offset and is size bytes long, whatever the count
            // currently set.
            return new ByteBuffer(e.Buffer, e.Offset, size);
        }

        public static ByteBuffer GetRecvBuffer(this SocketAsyncEventArgs e)
        {
            // Covers only the bytes the last operation transferred, starting at the args' offset.
            return new ByteBuffer(e.Buffer, e.Offset, e.BytesTransferred);
        }
    }
}
