/*
 * Describes a disconnect: why it happened and the socket error.
 */
using System;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    public class SocketDisconnectEventArgs : EventArgs
    {
        /// <summary>
        /// SocketError defaults to Success; only socket-error disconnects pass a real code.
        /// </summary>
        public SocketDisconnectEventArgs(SocketDisconnectReason reason, SocketError socketError = SocketError.Success)
        {
            Reason = reason;
            SocketError = socketError;
        }

        public SocketDisconnectReason Reason { get; private set; }
        public SocketError SocketError { get; private set; }
    }
}
