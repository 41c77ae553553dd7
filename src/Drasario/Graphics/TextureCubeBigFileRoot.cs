using Drasario.Serialization;
using Drasario.Streaming.BigFile;
using Unity.Collections;

namespace Drasario.Graphics
{
    /// <summary>
    /// Big File Root definition for cube textures.
    /// </summary>
    public class TextureCubeBigFileRoot : IBigFileRoot
    {
        /// <summary>
        /// List of included ReflectionProbes in the big file.
        /// </summary>
        public TextureCubeBigFileData[] texturesData;

        /// <summary>
        /// Number of ReflectionProbes in the big file.
        /// </summary>
        public int textureCount;

        /// <summary>
        /// <see cref="TextureCubeBigFileRoot"/> constructor.
        /// </summary>
        /// <inheritdoc cref="IBigFileRoot(BigFile)"/>
        public TextureCubeBigFileRoot(BigFile owner)
            : base(owner)
        { }

        ///<inheritdoc/>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The count is written before the array so that a reader can size the array before
            // filling it.
            base.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref textureCount, "TextureCount");
            if (serializer.IsReading())
            {
                // When reading, the array is allocated from the stored count, so a count of zero
                // yields an empty array and no entries.
                texturesData = new TextureCubeBigFileData[textureCount];
            }
            serializer.SerializeObjects(ref texturesData, "Textures", parentDataVersion);
            if (serializer.IsReading())
            {
                // Deserialized entries get a fresh tree node owned by this root's big file, which
                // replaces whatever owner they were constructed with.
                for (int i = 0; i < texturesData.Length; ++i)
                {
                    texturesData[i].Owner = new TextureCubeBigFileTreeNode(_owner);
                }
            }
        }
    }
}
