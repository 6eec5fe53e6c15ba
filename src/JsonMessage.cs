/*
 * Pairs a type number with a message body, held as an object or as T.
 */
namespace Dratavo.SocketInterface
{
    public class JsonMessage
    {
        public int TypeID { get; set; }
        public object Body { get; set; }
    }

    public class JsonMessage<T>
    {
        public int TypeID { get; set; }
        public T Body { get; set; }
    }
}
