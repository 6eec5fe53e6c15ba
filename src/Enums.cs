/*
 * Channel kinds, client socket options, and the reasons reported when a connection is
 * disconnected.
 */
namespace Dratavo.SocketInterface
{
    public enum ChannelType
    {
        Tcp,
        Udp
    }

    public enum ClientSocketOptions
    {
        TcpOnly,
        UdpOnly,
        TcpAndUdp
    }

    public enum SocketDisconnectReason
    {
        NotAuthenticated,
        NoData,
        ProcessingError,
        SocketError
    }
}
