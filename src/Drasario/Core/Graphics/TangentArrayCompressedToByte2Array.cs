/*
 * Packs tangents in two parts. The XYZ direction is stored like a normal, as two bytes plus a Z
 * sign bit, and only the sign of W goes into a second bit array. Decompression rebuilds a
 * unit-length direction and sets W to exactly 1 or -1, so any other W magnitude is lost. Both bit
 * arrays share one length and one running index, and Decompress takes its count from the byte
 * array written by Compress.
 */
namespace Drasario.Core.Graphics
{
    using UnityEngine;

    [System.Serializable]
    public class TangentArrayCompressedToByte2Array
    {
        /// <summary>
        /// Interleaved X, Y bytes of the normalized direction, two per tangent.
        /// </summary>
        [SerializeField]
        private byte[] _XY;

        /// <summary>
        /// Bit set when the normalized Z is positive.
        /// </summary>
        [SerializeField]
        private uint[] _Z;

        /// <summary>
        /// Bit set when the original W is positive.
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
            // Any one of the three arrays being missing or empty makes the whole set count as
            // empty.
            return _XY == null || _XY.Length == 0 || _Z == null || _Z.Length == 0 || _W == null || _W.Length == 0;
        }

        unsafe public void Compress(Vector4[] vertices)
        {
            int length = vertices.Length;
            _XY = new byte[length * 2];
            // Both bit arrays use the same word count because both hold one bit per tangent.
            int bitArrayLength = CompressedMeshTools.GetBitArrayLength(length);
            _Z = new uint[bitArrayLength];
            _W = new uint[bitArrayLength];
            fixed (Vector4* pVertices = vertices)
            {
                fixed (byte* pXY = _XY)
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
                fixed (byte* pXY = _XY)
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

        unsafe static public void Compress(int length, Vector4* pVertices, byte* pXY, uint* pZ, uint* pW)
        {
            int i = 0;
            byte* p = pXY;
            Vector4* v = pVertices;
            Vector4* pEnd = v + length;
            while (v != pEnd)
            {
                Vector4 vec = *v++;
                Vector3 nor = new Vector3(vec.x, vec.y, vec.z);
                // Only XYZ is normalized; W is taken from the original vector.
                nor = nor.normalized;
                *p++ = CompressedMeshTools.FloatToByte(nor.x * 0.5f + 0.5f);
                *p++ = CompressedMeshTools.FloatToByte(nor.y * 0.5f + 0.5f);
                if (nor.z > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pZ);
                }
                // A W of zero or below leaves the bit clear and decodes as -1. Example: (1, 0, 0,
                // 1) stores bytes 255, 127 with only the W bit set.
                if (vec.w > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pW);
                }
                ++i;
            }
        }

        unsafe static public void Decompress(int length, Vector4* pVertices, byte* pXY, uint* pZ, uint* pW)
        {
            int i = 0;
            byte* p = pXY;
            Vector4* v = pVertices;
            Vector4* pEnd = v + length;
            while (v != pEnd)
            {
                float x = CompressedMeshTools.ByteToFloat(*p++) * 2.0f - 1.0f;
                float y = CompressedMeshTools.ByteToFloat(*p++) * 2.0f - 1.0f;
                float signZ = CompressedMeshTools.GetBit(i, pZ) ? 1.0f : -1.0f;
                // The same clamp guards quantization overshoot. In the example, x = 1 and y ≈
                // -0.004 clamp to z = 0.
                float z = Mathf.Sqrt(1.0f - Mathf.Clamp01(x * x + y * y)) * signZ;
                // W becomes a pure sign: 1 when its bit is set, otherwise -1.
                float signW = CompressedMeshTools.GetBit(i, pW) ? 1.0f : -1.0f;
                *v++ = new Vector4(x, y, z, signW);
                ++i;
            }
        }
    }
}
