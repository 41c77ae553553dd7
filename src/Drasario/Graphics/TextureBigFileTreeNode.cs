using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Specific TreeNode for texture big file data to uniquely hash it in the tree.
    /// </summary>
    public class TextureBigFileTreeNode : IBigFileTreeNode
    {
        /// <summary>
        /// <see cref="TextureBigFileTreeNode"/> constructor.
        /// </summary>
        /// <inheritdoc cref="IBigFileTreeNode(BigFile)"/>
        public TextureBigFileTreeNode(BigFile owner) : base(owner)
        { }
    }
}
