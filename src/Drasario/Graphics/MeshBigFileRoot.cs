/*
 * Root node of the mesh table of contents. Serialize stores the mesh count and then the entries.
 * On read, it sizes the array from that count and gives each entry a new tree node owned by the
 * same BigFile.
 */
namespace Drasario.Graphics
{
    using Drasario.Serialization;
    using Drasario.Streaming.BigFile;

    public class MeshBigFileRoot : IBigFileRoot
    {
        public MeshBigFileData[] meshData;
        public int meshCount;

        public MeshBigFileRoot(BigFile owner)
        : base(owner)
        { }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            // When writing, meshCount is written as it stands, so it must match meshData.Length.
            serializer.Serialize(ref this.meshCount, "MeshCount");
            if (serializer.IsReading())
            {
                // On read, a stored count of 4 gives four slots for SerializeObjects to fill.
                this.meshData = new MeshBigFileData[meshCount];
            }
            serializer.SerializeObjects<MeshBigFileData>(ref this.meshData, "Meshes", parentDataVersion);
            if (serializer.IsReading())
            {
                for (int i = 0; i < this.meshData.Length; i++)
                {
                    this.meshData[i].Owner = new MeshBigFileTreeNode(base._owner);
                }
            }
        }
    }
}
