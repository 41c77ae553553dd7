/*
 * Texture big-file data that only forwards its owner to IBigFileData.
 */
using Drasario.Streaming.BigFile;

namespace Drasario.Terrain
{
    public class TextureBigFileData : IBigFileData
    {
        public TextureBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }
    }
}
