/*
 * Holds a 2D position, three integer vertices and a four-component weight vector.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    public struct OctaFrame
    {
        public Vector2 position;
        public Vector2Int vertex0;
        public Vector2Int vertex1;
        public Vector2Int vertex2;
        public Vector4 weights;
    }
}
