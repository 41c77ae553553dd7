/*
 * Declares a serializable BigFile subtype for collision data and a tree node type that passes its
 * owning BigFile to the node base; neither adds members.
 */
using Drasario.Graphics;
using Drasario.Streaming.BigFile;
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain.Collisions
{
    [Serializable]
    [Drasario.Common.UseLegacyInspectorAttribute]
    public class CollisionBigFile : BigFile
    {
        public CollisionBigFile() : base()
        {
        }
    }

    public class CollisionBigFileTreeNode : IBigFileTreeNode
    {
        public CollisionBigFileTreeNode(BigFile owner) : base(owner)
        {
        }
    }
}
