using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// One large byte array cut into equal slices, one for each SocketAsyncEventArgs.
    /// </summary>
    public class BufferManager
    {
        private readonly byte[] _buffer;
        private readonly int _bufferSize;
        private int _currentIndex;

        public BufferManager(int totalBytes, int bufferSize)
        {
            _buffer = new byte[totalBytes];
            _bufferSize = bufferSize;
        }

        public void SetBuffer(SocketAsyncEventArgs e)
        {
            e.SetBuffer(_buffer, _currentIndex, _bufferSize);
            _currentIndex += _bufferSize;
        }
    }
}
