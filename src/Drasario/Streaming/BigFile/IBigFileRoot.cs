/*
 * Abstract tree node type used as the root of a big file's tree.
 */
namespace Drasario.Streaming.BigFile
{
    public abstract class IBigFileRoot : IBigFileTreeNode
    {
        public IBigFileRoot(BigFile owner) : base(owner)
        {
        }
    }
}
