/*
 * Packs tangents as two raw floats for X and Y of the normalized direction, plus sign bits for Z
 * and W. Unlike the byte form, X and Y keep their -1 to 1 range with no remap, and the Z bit is
 * read from the input before normalization. Decompression rebuilds Z from unit length and sets W
 * to 1 or -1. The instance methods pin four arrays and call the static loops, which advance one
 * bit index per tangent.
 */
namespace Drasario.Core.Graphics
{
    using UnityEngine;

    [System.Serializable]
    public class TangentArrayCompressedToFloat2Array
    {
        /// <summary>
        /// Normalized X, Y stored as-is in -1 to 1, two per tangent.
        /// </summary>
        [SerializeField]
        private float[] _XY;

        /// <summary>
        /// Bit set when the input Z is positive.
        /// </summary>
        [SerializeField]
        private uint[] _Z;

        /// <summary>
        /// Bit set when the input W is positive.
        /// </summary>
        [SerializeField]
        private uint[] _W;

        public void Clear()
        {
            _XY = null;
            _Z = null;
            _W = null;
        }

        public bool IsEmpty()
        {
            // Empty when any of the three arrays is missing or has no elements.
            return _XY == null || _XY.Length == 0 || _Z == null || _Z.Length == 0 || _W == null || _W.Length == 0;
        }

        unsafe public void Compress(Vector4[] vertices)
        {
            int length = vertices.Length;
            _XY = new float[length * 2];
            // One shared word count for both bit arrays.
            int bitArrayLength = CompressedMeshTools.GetBitArrayLength(length);
            _Z = new uint[bitArrayLength];
            _W = new uint[bitArrayLength];
            fixed (Vector4* pVertices = vertices)
            {
                fixed (float* pXY = _XY)
                {
                    fixed (uint* pZ = _Z)
                    {
                        fixed (uint* pW = _W)
                        {
                            Compress(length, pVertices, pXY, pZ, pW);
                        }
                    }
                }
            }
        }

        unsafe public Vector4[] Decompress()
        {
            int length = _XY.Length / 2;
            Vector4[] vertices = new Vector4[length];
            fixed (Vector4* pVertices = vertices)
            {
                fixed (float* pXY = _XY)
                {
                    fixed (uint* pZ = _Z)
                    {
                        fixed (uint* pW = _W)
                        {
                            Decompress(length, pVertices, pXY, pZ, pW);
                        }
                    }
                }
            }
            return vertices;
        }

        unsafe static public void Compress(int length, Vector4* pVertices, float* pXY, uint* pZ, uint* pW)
        {
            int i = 0;
            float* p = pXY;
            Vector4* v = pVertices;
            Vector4* pEnd = v + length;
            while (v != pEnd)
            {
                Vector4 vec = *v++;
                Vector3 nor = new Vector3(vec.x, vec.y, vec.z);
                nor = nor.normalized;
                *p++ = nor.x;
                *p++ = nor.y;
                // The bit comes from the unnormalized Z. Dividing by a positive length keeps the
                // sign, except for vectors too short for Unity to normalize, which normalize to
                // zero.
                if (vec.z > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pZ);
                }
                if (vec.w > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pW);
                }
                ++i;
            }
        }

        unsafe static public void Decompress(int length, Vector4* pVertices, float* pXY, uint* pZ, uint* pW)
        {
            int i = 0;
            float* p = pXY;
            Vector4* v = pVertices;
            Vector4* pEnd = v + length;
            while (v != pEnd)
            {
                // Read directly, matching the unremapped storage in Compress.
                float x = *p++;
                float y = *p++;
                float signZ = CompressedMeshTools.GetBit(i, pZ) ? 1.0f : -1.0f;
                // Example: (0, 0.6, 0.8, -1) stores 0 and 0.6 with the Z bit set, so z = sqrt(1 -
                // 0.36) = 0.8.
                float z = Mathf.Sqrt(1.0f - Mathf.Clamp01(x * x + y * y)) * signZ;
                // For the same example the W bit is clear, giving -1 and the original tangent
                // back.
                float signW = CompressedMeshTools.GetBit(i, pW) ? 1.0f : -1.0f;
                *v++ = new Vector4(x, y, z, signW);
                ++i;
            }
        }
    }
}
