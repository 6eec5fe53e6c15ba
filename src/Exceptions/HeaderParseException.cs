/*
 * An exception type that carries only a message string.
 */
using System;

namespace Dratavo.SocketInterface.Exceptions
{
    public class HeaderParseException : Exception
    {
        public HeaderParseException(string message)
            : base(message)
        { }
    }
}
