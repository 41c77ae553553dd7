/*
 * Compresses a 3x3 transform into two uints and two ushorts. The directions of the first two
 * columns become 24-bit indices, and the three column lengths become half floats. Pack writes this
 * layout and Unpack reverses it. Unpack rebuilds the third column as the cross product of the
 * first two, so its direction on output depends only on them, whatever it was on input.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Implementation of the packed matrix 3x3 optimized IO operations (HLSL): https://forum.unity.com/threads/optimized-hlsl-io-operations-uintasfloat2-and-uintasfloat4-failure.1154689/
    /// </summary>
    [Serializable]
    public struct PackedMatrix3x3
    {
        /// <summary>
        /// AxisSize is 4096 squared, so one axis index fits in 24 bits and AxisStride is the mask
        /// for them. AxisComponentStride is the largest value of one 12-bit component.
        /// </summary>
        public const uint AxisSize = 16777216;
        public const uint AxisStride = 16777215;
        public const uint AxisComponentSize = 4096;
        public const uint AxisComponentStride = 4095;
        
        public uint2 xAxisYAxisScaleX;
        public ushort scaleY;
        public ushort scaleZ;
        
        public static float3x3 Unpack(in PackedMatrix3x3 instance)
        {
            // unpacking
            uint PackedXAxis = ((instance.xAxisYAxisScaleX.x >> 8) & AxisStride);
            // The y index is split across both words: its top 8 bits sit in the low byte of the
            // first word, and its low 16 bits sit in the high half of the second word, whose low
            // half holds the x scale.
            uint PackedYAxis = ((instance.xAxisYAxisScaleX.x & 0x0000FF) << 16) |
                                (((instance.xAxisYAxisScaleX.y >> 16) & 0x0000FFFF));
            ushort scaleX = (ushort)((instance.xAxisYAxisScaleX.y & 0x0000FFFF));
            
            float3x3 unpackedMatrix;
            unpackedMatrix.c0 = UnpackAxis(PackedXAxis);
            unpackedMatrix.c1 = UnpackAxis(PackedYAxis);
            unpackedMatrix.c2 = math.cross(unpackedMatrix.c0.xyz, unpackedMatrix.c1.xyz);
            
            unpackedMatrix.c0 *= math.f16tof32(scaleX);
            unpackedMatrix.c1 *= math.f16tof32(instance.scaleY);
            unpackedMatrix.c2 *= math.f16tof32(instance.scaleZ);

            return unpackedMatrix;
        }

        public static PackedMatrix3x3 Pack(float3x3 transform)
        {
            // The scales are column lengths, so they are never negative, and they are stored with
            // only half-float precision.
            float3 scale = new float3(math.length(transform.c0), math.length(transform.c1), math.length(transform.c2));
            
            
            GraphicsGeometryHelper.PackAxis(math.normalize(transform.c0.xyz), AxisComponentStride, AxisComponentSize, out uint xAxisIndex);
            GraphicsGeometryHelper.PackAxis(math.normalize(transform.c1.xyz), AxisComponentStride, AxisComponentSize, out uint yAxisIndex);

            ushort xScale = (ushort)math.f32tof16(scale.x);
            ushort yScale = (ushort) math.f32tof16(scale.y);
            ushort zScale = (ushort) math.f32tof16(scale.z);

            unchecked
            {
                uint packedX = (xAxisIndex << 8) | ((yAxisIndex >> 16) & 0xFF);
                uint packedY = (uint)((ushort)(yAxisIndex & 0xFFFF) << 16) | xScale;
                
                return new PackedMatrix3x3
                {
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
