/*
 * Stand-in for the Windows Runtime's Windows.Storage.Streams, which can't be had here: a buffer that
 * holds bytes and a reader that copies them out in order.
 */
using System;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader
    {
        private readonly byte[] mBytes;
        private int mPosition;

        private DataReader(byte[] bytes)
        {
            mBytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        /// <summary>
        /// Fills value with the next bytes; throws when fewer are left.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            Array.Copy(mBytes, mPosition, value, 0, value.Length);
            mPosition += value.Length;
        }
    }
}
