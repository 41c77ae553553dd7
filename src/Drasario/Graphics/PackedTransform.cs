/*
 * Compresses a transform into 28 bytes. It keeps a full-precision position, one 32-bit index for
 * each of the first two column directions, the three scales as half floats, and a flag for a
 * negative scale product. Create builds it either from a matrix or from position, rotation and
 * scale. GetMatrix rebuilds the matrix, deriving the third column from the first two, and returns
 * the flag separately instead of applying it to the matrix.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Implementation of the packed transform (position, rotation, scale) optimized IO operations (HLSL):
    /// https://forum.unity.com/threads/optimized-hlsl-io-operations-uintasfloat2-and-uintasfloat4-failure.1154689/
    /// </summary>
    [Serializable]
    public struct PackedTransform
    {
        /// <summary>
        /// Here an axis index takes a full uint, which UnpackAxis splits into two 16-bit components
        /// from 0 to 65535.
        /// </summary>
        public const uint AxisSize = 1;
        public const uint AxisStride = 0;
        public const uint AxisComponentSize = 65536;
        public const uint AxisComponentStride = 65535;
        
        public float3 position;                 // 12 Bytes (3 floats)
        public uint2 xAxisYAxis;                // 8 Bytes (4 ushorts)
        public uint scaleXY;                    // 4 Bytes (2 shorts)
        public uint scaleZ_inverted;            // 4 Bytes (1 short)

        public static PackedTransform Create(Matrix4x4 transform, bool inverted)
        {
            Vector3 transformPos = transform.GetPosition();
            // The stored scales come from lossyScale rather than from column lengths, while the
            // directions still come from the normalized columns.
            Vector3 transformScale = transform.lossyScale;
            float4x4 localToWorld = (float4x4) transform;
            
            GraphicsGeometryHelper.PackAxis(math.normalize(localToWorld.c0.xyz), AxisComponentStride, AxisComponentSize, out uint packedXAxis);
            GraphicsGeometryHelper.PackAxis(math.normalize(localToWorld.c1.xyz), AxisComponentStride, AxisComponentSize, out uint packedYAxis);

            ushort xScale = (ushort)math.f32tof16(transformScale.x);
            ushort yScale = (ushort) math.f32tof16(transformScale.y);
            ushort zScale = (ushort) math.f32tof16(transformScale.z);
            
            uint xAndYAxisX = packedXAxis;
            uint xAndYAxisY = packedYAxis;
            
            uint scaleXY = 0;
            // The x scale goes in the bits from 0 and the y scale in the bits from 16, each 16
            // bits wide. GetMatrix decodes with the same offsets and widths, so the two must
            // change together.
            PackingHelper.BitFieldEncodeU32(xScale, 0, 16, ref scaleXY);
            PackingHelper.BitFieldEncodeU32(yScale, 16, 16, ref scaleXY);

            uint zScale_inverted = 0;
            PackingHelper.BitFieldEncodeU32(zScale, 0, 16, ref zScale_inverted);
            // The flag takes the upper 16 bits of the word whose lower 16 bits hold the z scale,
            // and GetMatrix reads any non-zero value there as true.
            PackingHelper.BitFieldEncodeU32(inverted ? 1u : 0u, 16, 16, ref zScale_inverted);
            
            return new PackedTransform
            {
                position = transformPos, 
                xAxisYAxis = new uint2(xAndYAxisX, xAndYAxisY),
                scaleXY = scaleXY,
                scaleZ_inverted = zScale_inverted, 
            };
        }

        public static PackedTransform Create(float3 position, quaternion rotation, float3 scale)
        {
            // An odd number of negative axes makes the product negative: (1, -1, 1) gives -1 and
            // sets the flag, (-1, -1, 1) gives 1 and does not set it, and a zero scale gives 0 and
            // does not set it.
            bool inverted = scale.x * scale.y * scale.z < 0f;
            return Create(Matrix4x4.TRS(position, rotation, scale), inverted);
        }
        
        public static float4x4 GetMatrix(in PackedTransform instance, out bool inverted)
        {
            uint PackedXAxis = instance.xAxisYAxis.x;
            uint PackedYAxis = instance.xAxisYAxis.y;

            float4x4 unpackedMatrix;
            unpackedMatrix.c0 = new float4(UnpackAxis(PackedXAxis), 0.0f);
            unpackedMatrix.c1 = new float4(UnpackAxis(PackedYAxis), 0.0f);
            // The third column always points along the cross product of the first two, so
            // mirroring is reported only through the inverted output.
            unpackedMatrix.c2 = new float4(math.cross(unpackedMatrix.c0.xyz, unpackedMatrix.c1.xyz), 0.0f);
            unpackedMatrix.c3 = new float4(instance.position.x, instance.position.y, instance.position.z, 1.0f);
            
            ushort xScale = (ushort) PackingHelper.BitFieldDecodeU32(instance.scaleXY, 0, 16);
            ushort yScale = (ushort) PackingHelper.BitFieldDecodeU32(instance.scaleXY, 16, 16);
            ushort zScale = (ushort) PackingHelper.BitFieldDecodeU32(instance.scaleZ_inverted, 0, 16);

            unpackedMatrix.c0 *= math.f16tof32(xScale);
            unpackedMatrix.c1 *= math.f16tof32(yScale);
            unpackedMatrix.c2 *= math.f16tof32(zScale);

            inverted = PackingHelper.BitFieldDecodeU32(instance.scaleZ_inverted, 16, 16) != 0;
            return unpackedMatrix;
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
