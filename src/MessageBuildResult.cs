/*
 * Holds a remote endpoint with a length; both fields are fixed once constructed.
 */
using System.Net;

namespace Dratavo.SocketInterface
{
    public struct MessageBuildResult
    {
        public readonly IPEndPoint EndPoint;
        public readonly int Length;

        public MessageBuildResult(IPEndPoint endPoint, int length)
        {
            EndPoint = endPoint;
            Length = length;
        }
    }
}
