/*
 * Tree node type for procedural placement big files that adds nothing to IBigFileTreeNode.
 */
using Drasario.Serialization;
using Drasario.Streaming.BigFile;

namespace Drasario.Graphics.ProceduralPlacement
{
    public class ProceduralPlacementBigFileTreeNode : IBigFileTreeNode
    {
        public ProceduralPlacementBigFileTreeNode(BigFile owner) : base(owner)
        {
        }
    }
}
