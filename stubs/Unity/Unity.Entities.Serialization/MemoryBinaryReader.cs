// Stand-in for Unity Entities (Unity.Entities.Serialization.BinaryReader, MemoryBinaryReader and the blob
// Read<T> extension): not the package; reads bytes from a block of memory, and a blob as its header
// followed by its data, the layout the package writes.
using System;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities.Serialization
{
    public unsafe interface BinaryReader : IDisposable
    {
        void ReadBytes(void* data, int bytes);
        long Position { get; set; }
    }

    public unsafe class MemoryBinaryReader : BinaryReader
    {
        private readonly byte* _content;
        private readonly long _length;

        public MemoryBinaryReader(byte* content, long length)
        {
            _content = content;
            _length = length;
        }

        public long Position { get; set; }

        public void ReadBytes(void* data, int bytes)
        {
            if (Position + bytes > _length)
                throw new ArgumentException("Reading past the end of the memory block.");
            UnsafeUtility.MemCpy(data, _content + Position, bytes);
            Position += bytes;
        }

        public void Dispose() { }
    }
}

namespace Unity.Entities
{
    using Unity.Entities.Serialization;

    public static class BlobAssetSerializeExtensions
    {
        /// <summary>Reads a blob written as its header then its data.</summary>
        public static unsafe BlobAssetReference<T> Read<T>(this BinaryReader binaryReader) where T : unmanaged
        {
            BlobAssetHeader header;
            binaryReader.ReadBytes(&header, sizeof(BlobAssetHeader));
            byte[] data = new byte[header.Length];
            fixed (byte* p = data)
            {
                if (header.Length > 0) binaryReader.ReadBytes(p, header.Length);
                return BlobAssetReference<T>.Create(p, header.Length);
            }
        }
    }
}
