/*
 * Little-endian helpers that write and read 32-bit integers and one-byte booleans at a byte
 * offset. ByteBuffer is a view of part of an array, and BlockCopy writes into it relative to its
 * Offset.
 */
using System;
using System.Buffers.Binary;

namespace Dratavo.SocketInterface
{
    public struct ByteBuffer
    {
        public readonly byte[] Buffer;
        public readonly int Offset;
        public readonly int Count;

        public ByteBuffer(byte[] buffer, int offset, int count)
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
        }
    }

    public static class BytesEx
    {
        public static void SetBytesLE(byte[] buffer, int value, int offset)
        {
            // The value 1 is written as 01 00 00 00; fewer than four bytes after offset throws.
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), value);
        }

        public static void SetBytesLE(byte[] buffer, bool value, int offset)
        {
            buffer[offset] = (byte)(value ? 1 : 0);
        }

        public static int ToInt32LE(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        }

        public static bool ToBooleanLE(byte[] buffer, int offset)
        {
            return buffer[offset] != 0;
        }

        public static void BlockCopy(byte[] source, int sourceOffset, ByteBuffer destination, int destinationOffset, int count)
        {
            // With destination.Offset 3000 and destinationOffset 10, copying starts at index 3010.
            Buffer.BlockCopy(source, sourceOffset, destination.Buffer, destination.Offset + destinationOffset, count);
        }
    }
}
