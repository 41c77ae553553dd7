/*
 * Stores normals as two bytes per entry for X and Y plus one bit per entry for the sign of Z. Z is
 * rebuilt on decompression from the unit-length constraint. The instance methods pin the managed
 * arrays and hand pointers to the static loops, which step through input and output together with
 * a running bit index. Compress must run before Decompress, because Decompress takes its count
 * from the byte array.
 */
namespace Drasario.Core.Graphics
{
    using UnityEngine;

    [System.Serializable]
    public class NormalArrayCompressedToByte2Array
    {
        /// <summary>
        /// Interleaved X, Y bytes, so the length is twice the vertex count.
        /// </summary>
        [SerializeField]
        private byte[] _XY;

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
            _XY = new byte[length * 2];
            // Newly allocated words are zero, so only positive-Z bits need to be set.
            _Z = new uint[CompressedMeshTools.GetBitArrayLength(length)];
            fixed (Vector3* pVertices = vertices)
            {
                fixed (byte* pXY = _XY)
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
            // The vertex count is half the byte count, and _Z must hold at least that many bits.
            int length = _XY.Length / 2;
            Vector3[] vertices = new Vector3[length];
            fixed (Vector3* pVertices = vertices)
            {
                fixed (byte* pXY = _XY)
                {
                    fixed (uint* pZ = _Z)
                    {
                        Decompress(length, pVertices, pXY, pZ);
                    }
                }
            }
            return vertices;
        }

        unsafe static public void Compress(int length, Vector3* pVertices, byte* pXY, uint* pZ)
        {
            int i = 0;
            byte* p = pXY;
            Vector3* v = pVertices;
            Vector3* pEnd = v + length;
            while (v != pEnd)
            {
                Vector3 nor = *v++;
                // Normalizing keeps X and Y in -1 to 1, so the remap to 0 to 1 fits a byte.
                // Example: (0, 0, 1) stores bytes 127, 127 with the Z bit set.
                nor = nor.normalized;
                *p++ = CompressedMeshTools.FloatToByte(nor.x * 0.5f + 0.5f);
                *p++ = CompressedMeshTools.FloatToByte(nor.y * 0.5f + 0.5f);
                if (nor.z > 0.0f)
                {
                    CompressedMeshTools.SetBit(i, pZ);
                }
                ++i;
            }
        }

        unsafe static public void Decompress(int length, Vector3* pVertices, byte* pXY, uint* pZ)
        {
            int i = 0;
            byte* p = pXY;
            Vector3* v = pVertices;
            Vector3* pEnd = v + length;
            while (v != pEnd)
            {
                // Inverts the remap: byte 127 gives 127 / 255 * 2 - 1, about -0.004, so a
                // component that was zero comes back slightly negative.
                float x = CompressedMeshTools.ByteToFloat(*p++) * 2.0f - 1.0f;
                float y = CompressedMeshTools.ByteToFloat(*p++) * 2.0f - 1.0f;
                float signZ = CompressedMeshTools.GetBit(i, pZ) ? 1.0f : -1.0f;
                // Clamp01 keeps the square root defined when quantization pushes x² + y² above 1.
                // Example: x = 0.6, y = 0 with the bit set gives z = sqrt(0.64) = 0.8.
                float z = Mathf.Sqrt(1.0f - Mathf.Clamp01(x * x + y * y)) * signZ;
                *v++ = new Vector3(x, y, z);
                ++i;
            }
        }
    }
}
