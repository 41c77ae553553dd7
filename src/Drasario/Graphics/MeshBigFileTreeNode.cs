/*
 * Mesh-specific tree node type that only forwards its owning BigFile to the base.
 */
namespace Drasario.Graphics
{
    using Drasario.Streaming.BigFile;

    public class MeshBigFileTreeNode : IBigFileTreeNode
    {
        public MeshBigFileTreeNode(BigFile owner)
        : base(owner)
        { }
    }
}
