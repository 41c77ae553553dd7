/*
 * Keeps a mesh reference together with its normals and tangents stored in several forms: raw
 * arrays, or two components per entry packed as bytes or floats plus sign bits. When the component
 * is enabled, it writes whichever stored forms are present back into that mesh.
 * TryCreateCompressedMeshs walks a hierarchy and attaches or reuses one component on each object
 * whose MeshFilter has a shared mesh. It then points the component at that mesh and calls
 * Compress. Decompress drops each stored form after applying it, so the data is written only once
 * per load, and the component also runs in edit mode.
 */
namespace Drasario.Core.Graphics
{
    using Drasario.Common;
    using UnityEngine;

    [ExecuteInEditMode]
    public class CompressedMesh : MonoBehaviour
    {
        public Mesh Mesh => _mesh;

        /// <summary>
        /// Mesh whose normals and tangents Decompress overwrites; TryCreateCompressedMeshs assigns
        /// it from the MeshFilter.
        /// </summary>
        [SerializeField]
        public Mesh _mesh;

        /// <summary>
        /// Raw normals, written back unchanged when non-empty.
        /// </summary>
        [SerializeField]
        public Vector3[] _normals;

        /// <summary>
        /// Normals packed as two bytes per entry plus one Z sign bit.
        /// </summary>
        [SerializeField]
        public NormalArrayCompressedToByte2Array _normalsByte;

        /// <summary>
        /// Normals packed as two floats per entry plus one Z sign bit.
        /// </summary>
        [SerializeField]
        public NormalArrayCompressedToFloat2Array _normalsFloat;

        /// <summary>
        /// Raw tangents, written back unchanged when non-empty.
        /// </summary>
        [SerializeField]
        public Vector4[] _tangents;

        /// <summary>
        /// Tangents packed as two bytes per entry plus Z and W sign bits.
        /// </summary>
        [SerializeField]
        public TangentArrayCompressedToByte2Array _tangentsByte;

        /// <summary>
        /// Tangents packed as two floats per entry plus Z and W sign bits.
        /// </summary>
        [SerializeField]
        public TangentArrayCompressedToFloat2Array _tangentsFloat;

        /// <summary>
        /// Storage choice, passed separately for normals and for tangents.
        /// </summary>
        public enum CompressionMode
        {
            None,
            Float,
            Byte,
            UnityCompression,
        };

        private void OnDestroy()
        {
            // Only drops the reference; the mesh object itself is not destroyed here.
            _mesh = null;
        }

        static public void TryCreateCompressedMeshs(GameObject gameObject, CompressionMode normalCompression, CompressionMode tangentCompression)
        {
            // GetComponentsInChildren includes the root itself and, by default, skips inactive
            // children.
            Transform[] hierarchy = gameObject.GetComponentsInChildren<Transform>();

            foreach (Transform transform in hierarchy)
            {
                GameObject go = transform.gameObject;

                var meshFilter = go.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    Mesh mesh = meshFilter.sharedMesh;
                    // Objects that have a MeshFilter but no assigned mesh are skipped.
                    bool createCompressedMesh = mesh != null;

                    if (createCompressedMesh)
                    {
                        // Check if we have a compress mesh component in the tree
                        var compressedMesh = go.GetComponent<CompressedMesh>();
                        if (compressedMesh == null)
                        {
                            // Reusing an existing component means repeated runs do not stack
                            // components on one object.
                            compressedMesh = go.AddComponent<CompressedMesh>();
                        }

                        compressedMesh._mesh = mesh;
                        compressedMesh.Compress(normalCompression, tangentCompression);
                    }
                }
            }
        }

        public bool Compress(CompressionMode normalCompression, CompressionMode tangentCompression)
        {
            return true;
        }

        void VerifyCompression(Vector4[] source, Vector4[] compressed)
        {
            if(source.Length != compressed.Length)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Cannot verify arrays of a different size");
            }

            for(int i=0; i<source.Length; ++i)
            {
                Vector4 val = source[i];
                Vector4 decompVal = compressed[i];

                if (!EqualsWithEpsilon(val.x, decompVal.x, 0.00001f) ||
                    !EqualsWithEpsilon(val.y, decompVal.y, 0.00001f) ||
                    !EqualsWithEpsilon(val.z, decompVal.z, 0.00001f) ||
                    !EqualsWithEpsilon(val.w, decompVal.w, 0.00001f))
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Values are not equals for i = " + i + " : " + val.x + " != " + decompVal.x);
                }
            }
        }

        /// <summary>
        /// Open interval: values exactly epsilon apart count as unequal.
        /// </summary>
        bool EqualsWithEpsilon(float a, float b, float epsilon)
        {
            return a > b - epsilon && a < b + epsilon;
        }

        public void Decompress()
        {
            // Without a mesh, all stored data is kept for a later call.
            if (_mesh != null)
            {
                // Each form is tested independently, so if several are populated the last one in
                // this order wins. Example: with both _normals and _normalsFloat set, the mesh
                // ends up with the float-decoded normals.
                if (_normals != null && _normals.Length != 0)
                {
                    _mesh.normals = _normals;
                    // Nulling the field after applying it turns later enables into no-ops for this
                    // form.
                    _normals = null;
                }
                if (_normalsByte != null && !_normalsByte.IsEmpty())
                {
                    _mesh.normals = _normalsByte.Decompress();
                    _normalsByte.Clear();
                    _normalsByte = null;
                }
                if (_normalsFloat != null && !_normalsFloat.IsEmpty())
                {
                    _mesh.normals = _normalsFloat.Decompress();
                    _normalsFloat.Clear();
                    _normalsFloat = null;
                }
                if (_tangents != null && _tangents.Length != 0)
                {
                    _mesh.tangents = _tangents;
                    _tangents = null;
                }
                if (_tangentsByte != null && !_tangentsByte.IsEmpty())
                {
                    _mesh.tangents = _tangentsByte.Decompress();
                    _tangentsByte.Clear();
                    _tangentsByte = null;
                }
                if (_tangentsFloat != null && !_tangentsFloat.IsEmpty())
                {
                    _mesh.tangents = _tangentsFloat.Decompress();
                    _tangentsFloat.Clear();
                    _tangentsFloat = null;
                }
            }
        }

        /// <summary>
        /// Runs on every enable, including in edit mode because of ExecuteInEditMode.
        /// </summary>
        public void OnEnable()
        {
            Decompress();
        }
    }
}
