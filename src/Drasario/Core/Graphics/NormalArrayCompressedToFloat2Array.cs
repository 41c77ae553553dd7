/*
 * Stores normals as two floats per entry for X and Y, remapped to 0 to 1, plus one bit per entry
 * for the sign of Z. Z is rebuilt on decompression from the unit-length constraint. The instance
 * methods pin the arrays and call the static pointer loops, which walk the vectors with a shared
 * bit index. Decompress takes its count from the float array, so Compress must have filled it
 * first.
 */
namespace Drasario.Core.Graphics
{
    using UnityEngine;

    [System.Serializable]
    public class NormalArrayCompressedToFloat2Array
    {
        /// <summary>
        /// Interleaved X, Y values in 0 to 1, two per vertex.
        /// </summary>
        [SerializeField]
        private float[] _XY;

        /// <summary>
        /// One bit per vertex, set when the normalized Z is positive.
        /// </summary>
        [SerializeField]
        private uint[] _Z;

        public void Clear()
        {
            _XY = null;
            _Z = null;
        }

        public bool IsEmpty()
        {
            return _XY == null || _XY.Length == 0 || _Z == null || _Z.Length == 0;
        }

        unsafe public void Compress(Vector3[] vertices)
        {
            int length = vertices.Length;
            _XY = new float[length * 2];
            // Zero-initialized words mean only positive-Z entries need a bit set.
            _Z = new uint[CompressedMeshTools.GetBitArrayLength(length)];
            fixed (Vector3* pVertices = vertices)
            {
                fixed (float* pXY = _XY)
                {
                    fixed (uint* pZ = _Z)
                    {
                        Compress(length, pVertices, pXY, pZ);
                    }
                }
            }
        }

        unsafe public Vector3[] Decompress()
        {
            // The vertex count is half the float count, and _Z must cover that many bits.
            int length = _XY.Length / 2;
            Vector3[] vertices = new Vector3[length];
            fixed (Vector3* pVertices = vertices)
            {
                fixed (float* pXY = _XY)
                {
                    fixed (uint* pZ = _Z)
                    {
                        Decompress(length, pVertices, pXY, pZ);
                    }
                }
            }
            return vertices;
        }

        unsafe static public void Compress(int length, Vector3* pVertices, float* pXY, uint* pZ)
        {
            int i = 0;
            float* p = pXY;
            Vector3* v = pVertices;
            Vector3* pEnd = v + length;
            while (v != pEnd)
            {
                Vector3 nor = *v++;
                // Clamp01 absorbs rounding just outside -1 to 1. Example: (0.6, 0, -0.8) stores
                // 0.8 and 0.5 with the Z bit cleared.
                nor = nor.normalized;
                *p++ = Mathf.Clamp01(nor.x * 0.5f + 0.5f);
                *p++ = Mathf.Clamp01(nor.y * 0.5f + 0.5f);
                if (nor.z > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pZ);
                }
                ++i;
            }
        }

        unsafe static public void Decompress(int length, Vector3* pVertices, float* pXY, uint* pZ)
        {
            int i = 0;
            float* p = pXY;
            Vector3* v = pVertices;
            Vector3* pEnd = v + length;
            while (v != pEnd)
            {
                // Undoes the remap, so a stored 0.8 becomes 0.6.
                float x = *p++ * 2.0f - 1.0f;
                float y = *p++ * 2.0f - 1.0f;
                float signZ = CompressedMeshTools.GetBit(i, pZ) ? 1.0f : -1.0f;
                // The magnitude comes from unit length and the sign from the bit; for the example
                // above, z = -sqrt(1 - 0.36) = -0.8.
                float z = Mathf.Sqrt(1.0f - Mathf.Clamp01(x * x + y * y)) * signZ;
                *v++ = new Vector3(x, y, z);
                ++i;
            }
        }
    }
}
