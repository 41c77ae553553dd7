/*
 * Compresses an affine 4x4 transform. The translation is kept as three floats, the directions of
 * the first two columns as 24-bit indices, and the three column lengths as half floats. Pack fills
 * this layout and Unpack reverses it. Unpack rebuilds the third column as the cross product of the
 * first two, scales each column by its stored length, and sets the fourth column to the stored
 * position. The bottom row is not stored, and Unpack sets it to (0, 0, 0, 1).
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Implementation of the packed matrix 4x4 optimized IO operations (HLSL): https://forum.unity.com/threads/optimized-hlsl-io-operations-uintasfloat2-and-uintasfloat4-failure.1154689/
    /// </summary>
    [Serializable]
    public struct PackedMatrix4x4
    {
        public const uint AxisSize = 16777216;
        public const uint AxisStride = 16777215;
        public const uint AxisComponentSize = 4096;
        public const uint AxisComponentStride = 4095;
        
        public float3 position;
        public uint2 xAxisYAxisScaleX;
        public ushort scaleY;
        public ushort scaleZ;

        public static float4x4 Unpack(in PackedMatrix4x4 instance)
        {
            // unpacking
            uint PackedXAxis = ((instance.xAxisYAxisScaleX.x >> 8) & AxisStride);
            // This uses the same split as Pack: the x index is in the top 24 bits of the first
            // word. The top byte of the y index is in that word's low byte, and its low 16 bits
            // are in the high half of the second word, whose low half holds the x scale.
            uint PackedYAxis = ((instance.xAxisYAxisScaleX.x & 0x0000FF) << 16) | (((instance.xAxisYAxisScaleX.y >> 16) & 0x0000FFFF));
            ushort scaleX = (ushort)((instance.xAxisYAxisScaleX.y & 0x0000FFFF));
            
            float4x4 unpackedMatrix;
            unpackedMatrix.c0 = new float4(UnpackAxis(PackedXAxis), 0.0f);
            unpackedMatrix.c1 = new float4(UnpackAxis(PackedYAxis), 0.0f);
            unpackedMatrix.c2 = new float4(math.cross(unpackedMatrix.c0.xyz, unpackedMatrix.c1.xyz), 0.0f);
            unpackedMatrix.c3 = new float4(instance.position, 1.0f);

            // The w of the first three columns is 0, so scaling keeps it 0 and leaves the position
            // column untouched.
            unpackedMatrix.c0 *= math.f16tof32(scaleX);
            unpackedMatrix.c1 *= math.f16tof32(instance.scaleY);
            unpackedMatrix.c2 *= math.f16tof32(instance.scaleZ);

            return unpackedMatrix;
        }

        public static PackedMatrix4x4 Pack(float4x4 transform)
        {
            // These lengths are taken over all four components of each column, so a non-zero
            // bottom-row entry would add to the stored scale.
            float3 scale = new float3(math.length(transform.c0), math.length(transform.c1), math.length(transform.c2));
            
            
            GraphicsGeometryHelper.PackAxis(math.normalize(transform.c0.xyz), AxisComponentStride, AxisComponentSize, out uint xAxisIndex);
            GraphicsGeometryHelper.PackAxis(math.normalize(transform.c1.xyz), AxisComponentStride, AxisComponentSize, out uint yAxisIndex);

            ushort xScale = (ushort)math.f32tof16(scale.x);
            ushort yScale = (ushort) math.f32tof16(scale.y);
            ushort zScale = (ushort) math.f32tof16(scale.z);

            unchecked
            {
                // Shifting the x index left by 8 keeps only its low 24 bits, which matches the
                // 24-bit mask Unpack applies.
                uint packedX = (xAxisIndex << 8) | ((yAxisIndex >> 16) & 0xFF);
                uint packedY = (uint)((ushort)(yAxisIndex & 0xFFFF) << 16) | xScale;
                
                return new PackedMatrix4x4
                {
                    position = transform.c3.xyz, 
                    xAxisYAxisScaleX = new uint2(packedX, packedY),
                    scaleY = yScale,
                    scaleZ = zScale,
                };
            }
        }

        private static float3 UnpackAxis(uint sourceAxis)
        {
            // From a value treated as a file index, get its integer column and line indices.
            uint colIndex = sourceAxis / AxisComponentSize;
            uint lineIndex = sourceAxis % AxisComponentSize;

            float3 axis = ImpostorHelper.UVToOctahedron(new Vector2((float) lineIndex / AxisComponentStride, (float) colIndex / AxisComponentStride));

            return axis;
        }
    }
}
