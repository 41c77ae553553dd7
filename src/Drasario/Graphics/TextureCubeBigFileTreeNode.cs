using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Specific TreeNode for cube texture big file data to uniquely hash it in the tree.
    /// </summary>
    public class TextureCubeBigFileTreeNode : IBigFileTreeNode
    {
        /// <summary>
        /// <see cref="TextureCubeBigFileTreeNode"/> constructor.
        /// </summary>
        /// <inheritdoc cref="IBigFileTreeNode(BigFile)"/>
        public TextureCubeBigFileTreeNode(BigFile owner) : base(owner)
        { }
    }
}
