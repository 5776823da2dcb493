// Stand-in for WinRT Windows.Storage and Windows.Storage.Streams: folders, buffers, the data reader and an in-memory stream.
using System;
using System.IO;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        public string Path { get; internal set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IRandomAccessStream : IDisposable
    {
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal MemoryStream Stream { get; } = new MemoryStream();

        public void Seek(ulong position) => Stream.Position = (long)position;

        public void Dispose() => Stream.Dispose();
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        private DataReader(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Reads a buffer that holds its bytes (the only kind this stand-in makes).
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_data, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }
}
