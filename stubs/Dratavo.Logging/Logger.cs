// Stand-in for the maker's logging library, which can't be had: it holds only the members
// Dratavo.SocketInterface calls and writes each entry to standard error.
using System;

namespace Dratavo.Logging
{
    public static class Logger
    {
        public static void Warn(Exception ex, string message, object data = null)
        {
            Write("WARN", ex, message, data);
        }

        public static void Error(Exception ex, string message = null, object data = null)
        {
            Write("ERROR", ex, message, data);
        }

        private static void Write(string level, Exception ex, string message, object data)
        {
            Console.Error.WriteLine("[{0}] {1} {2} {3}", level, message, ex, data);
        }
    }
}
