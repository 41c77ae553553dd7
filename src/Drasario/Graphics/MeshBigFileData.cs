/*
 * Holds one mesh entry of the table of contents: its vertex and index layout, a local identifier,
 * and a file handle that MeshBigFile.GetFileHandle caches at runtime. Serialize reads or writes
 * the persisted fields after the base data. The two static helpers read the entry's storage access
 * either as a shattered relative path or as a monolithic byte offset.
 */
namespace Drasario.Graphics
{
    using Drasario.Serialization;
    using Drasario.Streaming.BigFile;

    public class MeshBigFileData : IBigFileData
    {
        public struct Description
        {
            public int vertexStride, vertexCount;
            public int indexStride, indexCount;
        }

        public MeshBigFileData.Description description;

        /// <summary>
        /// Runtime only: it starts null and is filled lazily in shattered mode.
        /// </summary>
        public MeshBigFile.FileHandle fileHandle;

        public long _localIdentifier;

        /// <summary>
        /// Leaves the owner null; MeshBigFileRoot.Serialize assigns Owner to each entry after
        /// reading.
        /// </summary>
        public MeshBigFileData() : base(null) { }
        public MeshBigFileData(IBigFileTreeNode owner) : base(owner) { }
        public MeshBigFileData(BigFile owner) : base(new MeshBigFileTreeNode(owner)) { }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            // Only these five fields follow the base data; fileHandle is never persisted.
            serializer.Serialize(ref this._localIdentifier, "LocalID");
            serializer.Serialize(ref this.description.vertexStride, "VertexStride");
            serializer.Serialize(ref this.description.vertexCount, "VertexCount");
            serializer.Serialize(ref this.description.indexStride, "IndexStride");
            serializer.Serialize(ref this.description.indexCount, "IndexCount");
        }

        public static string GetShatteredFilePath(in MeshBigFileData data)
        {
            // A direct cast, so storage access of another type throws InvalidCastException rather
            // than yielding null; GetMonolithicFileOffset behaves the same way.
            BigFileShatteredAccess dataAccess = (BigFileShatteredAccess) data._bigFileDataStorageAccess ;
            return dataAccess.RelativeFilePath;
        }

        public static long GetMonolithicFileOffset(in MeshBigFileData data)
        {
            BigFileMonolithicAccess dataAccess = (BigFileMonolithicAccess) data._bigFileDataStorageAccess ;
            return dataAccess.OffsetInFile ;
        }
    }
}
