using Drasario.Serialization;
using Drasario.Streaming.BigFile;
using Unity.Collections;

namespace Drasario.Graphics
{
    /// <summary>
    /// Big File Root definition for textures.
    /// </summary>
    public class TextureBigFileRoot : IBigFileRoot
    {
        /// <summary>
        /// List of included textures in the big file.
        /// </summary>
        public TextureBigFileData[] texturesData;

        /// <summary>
        /// Number of textures in the big file.
        /// </summary>
        public int textureCount;

        /// <summary>
        /// <see cref="TextureBigFileRoot"/> constructor.
        /// </summary>
        /// <inheritdoc cref="IBigFileRoot(BigFile)"/>
        public TextureBigFileRoot(BigFile owner)
            : base(owner)
        { }

        ///<inheritdoc/>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            // The count comes before the entries, so a reader can allocate the array before it
            // fills it.
            serializer.Serialize(ref textureCount, "TextureCount");
            if (serializer.IsReading())
            {
                // The array is sized from the stored count, so a count of zero gives an empty
                // array.
                texturesData = new TextureBigFileData[textureCount];
            }
            serializer.SerializeObjects(ref texturesData, "Textures", parentDataVersion);
            if (serializer.IsReading())
            {
                // Each deserialized entry gets a new tree node owned by this root's big file.
                for (int i = 0; i < texturesData.Length; ++i)
                {
                    texturesData[i].Owner = new TextureBigFileTreeNode(_owner);
                }
            }
        }
    }
}
