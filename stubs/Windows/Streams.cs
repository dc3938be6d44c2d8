// Stand-in for WinRT Windows.Storage.Streams: a byte buffer and a reader over it.
using System;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>The one IBuffer implementation of the stand-in: a copy of a byte array.</summary>
    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        /// <summary>Fills the whole array with the next bytes of the buffer.</summary>
        public void ReadBytes(byte[] value)
        {
            if (_bytes.Length - _position < value.Length)
            {
                throw new InvalidOperationException("The buffer holds fewer bytes than requested.");
            }
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }
}
