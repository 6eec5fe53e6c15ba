/*
 * Handles completed TCP receives for one socket interface, under the base class's lock. The first
 * receive is allowed through before authentication; each later one needs the interface to be
 * authenticated. Socket errors, zero-byte reads and processing exceptions each raise a disconnect
 * with a matching reason and stop receiving. A healthy receive hands its data to
 * ProcessIncomingData, and the next receive is started after the lock is released.
 */
using System;
using System.Net.Sockets;

using Dratavo.Logging;
using Dratavo.SocketInterface.Exceptions;

namespace Dratavo.SocketInterface
{
    public class IncomingChannelProcessor : BaseChannelProcessor
    {
        /// <summary>
        /// True until the first successful non-empty receive, so the opening exchange can happen
        /// before authentication.
        /// </summary>
        private bool _isInitiatingCall = true;

        public IncomingChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket)
            : base(socketInterface, socketEventArgsPool, e, type, socket)
        { }

        public override void ProcessReceive(SocketAsyncEventArgs e)
        {
            Trace("ProcessReceive");
            lock (_syncRoot)
            {
                var socketInterface = this._socketInterface;
                // After a disconnect or detach, the completion is dropped and no new receive
                // starts.
                if (!_isAlive || socketInterface == null) return;
                try
                {
                    if (!_isInitiatingCall && !socketInterface.IsAuthenticated)
                    {
                        RaiseDisconnect(SocketDisconnectReason.NotAuthenticated);
                        return;
                    }

                    // Fail immediately on any socket errors.
                    if (e.SocketError != SocketError.Success)
                    {
                        RaiseDisconnect(e.SocketError);
                        return;
                    }

                    // A receive that completes with 0 bytes and no error means the peer closed its
                    // side of the connection.
                    if (e.BytesTransferred == 0)
                    {
                        // in theory a client with a slow connection may interpret
                        // this occurance as a disconnected stream, however.
                        RaiseDisconnect(SocketDisconnectReason.NoData);
                        return;
                    }

                    // Cleared before processing, so even the first message counts as a later call
                    // if it fails to parse.
                    _isInitiatingCall = false;
                    ProcessIncomingData(e);
                }
                catch (HeaderParseException ex)
                {
                    // The parse failure is logged only during the first call or when
                    // authenticated; the disconnect happens either way.
                    if (socketInterface != null &&
                        (this._isInitiatingCall || socketInterface.IsAuthenticated))
                    {
                        Logger.Warn(ex,
                            "The message header failed to parse during 'ProcessReceive' operation on the socket interface. The socket will be disconnected.",
                            new
                            {
                                Authenticated = socketInterface.IsAuthenticated,
                                IsInitiatingCall = this._isInitiatingCall
                            });
                    }
                    RaiseDisconnect(SocketDisconnectReason.ProcessingError);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "An unhandled exception during the 'ProcessReceive' operation on the socket interface. The socket will be disconnected.");
                    RaiseDisconnect(SocketDisconnectReason.ProcessingError);
                    return;
                }
            }
            // Reached only when no branch above returned, so each disconnect also ends the receive
            // loop.
            StartReceive(e);
        }
    }
}
