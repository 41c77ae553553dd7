/*
 * Caches the built-in mesh of each Unity primitive shape, producing it once per shape from a
 * temporary primitive GameObject.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Cached <b>PrimitiveType</b> <b>Mesh</b>
    /// </summary>
    public static class PrimitiveHelper
    {
        /// <summary>
        /// Created on the first cache miss and null until then, which is why GetMesh checks for
        /// null before the lookup.
        /// </summary>
        private static Dictionary<PrimitiveType, Mesh> _primitivesMeshes;
        public static Mesh GetMesh(PrimitiveType type)
        {
            Mesh mesh;
            if (_primitivesMeshes != null && _primitivesMeshes.TryGetValue(type, out mesh))
            {
                return mesh;
            }

            return CreateMesh(type);
        }

        /// <summary>
        /// Only reached after a miss, so Add never meets a duplicate key. The cached mesh is the
        /// filter's shared asset, so destroying the temporary object afterwards leaves it intact.
        /// </summary>
        private static Mesh CreateMesh(PrimitiveType type)
        {
            GameObject primitiveGameObject = GameObject.CreatePrimitive(type);
            var mesh = primitiveGameObject.GetComponent<MeshFilter>().sharedMesh;

            _primitivesMeshes ??= new Dictionary<PrimitiveType, Mesh>();
            _primitivesMeshes.Add(type, mesh);

            Object.Destroy(primitiveGameObject);
            return mesh;
        }
    }
}
