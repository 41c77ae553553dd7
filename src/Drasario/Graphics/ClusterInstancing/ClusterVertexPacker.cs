/*
 * Rewrites a cluster mesh's vertex buffer from full ClusterVertex structs into a tightly packed
 * byte layout chosen by a pack description. PackVertices is the entry point: it sums per-attribute
 * sizes into a stride, then repacks every vertex attribute by attribute in the description's
 * order, then optionally expands the buffer to one packed vertex per index. GetAttributeSize is
 * the single source of sizes for both the stride and each write offset, which keeps the two in
 * step. With the Compress flag, normals and tangents shrink to one 32-bit octahedral word each,
 * and the tangent sign is kept in the top bit; the Unpack methods reverse that encoding.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics.ClusterInstancing
{
    public static class ClusterVertexPacker
    {
        /// <summary>
        /// Grid resolution per axis: packed words hold x as value % 32768 and y as value / 32768
        /// (see UnpackNormal), so the largest word, 32767 + 32767 * 32768 = 2^30 - 1, leaves bit 31
        /// free for the tangent sign.
        /// </summary>
        public const uint OctahedronSize = 32768;
        /// <summary>
        /// Largest coordinate on that grid; UnpackNormal divides by it so 0 and 32767 map to 0.0
        /// and 1.0.
        /// </summary>
        public const uint OctahedronStride = OctahedronSize - 1;

        /// <summary>
        /// Replaces clusterMesh.vertices, read as a byte array of ClusterVertex structs, with the
        /// packed layout allocated from allocator, and writes the per-vertex byte size to
        /// vertexStride. With zero attributes nothing happens: the mesh keeps its original buffer
        /// and vertexStride keeps the caller's value.
        /// </summary>
        public static void PackVertices(ref ClusterMesh clusterMesh, in ClusterVertexPackDescription desc, Allocator allocator, ref uint vertexStride)
        {
            unsafe
            {
                if (desc.attributeCount > 0)
                {
                    vertexStride = GetVertexStride(in desc);
                    GenerateClusterVertex(ref clusterMesh, in desc, vertexStride, allocator);

                    // Coalesce has to follow packing, because it copies vertexStride-sized records
                    // out of the already packed buffer.
                    if ((desc.flags & ClusterVertexFlags.Coalesce) > 0)
                        Coalesce(ref clusterMesh, (int)vertexStride, allocator);
                }
            }
        }

        /// <summary>
        /// Sums GetAttributeSize over the listed attributes, using the same flags PackVertex uses.
        /// Example: Position, Normal, Tangent, UV0 gives 12 + 12 + 16 + 8 = 48 bytes uncompressed
        /// and 12 + 4 + 4 + 8 = 28 with Compress. An attribute repeated in the list is counted each
        /// time.
        /// </summary>
        public static unsafe uint GetVertexStride(in ClusterVertexPackDescription desc)
        {
            uint vertexStride = 0;
            for (uint i = 0; i < desc.attributeCount; ++i)
            {
                ClusterVertexPackAttribute attribute = desc.attributes[i];
                vertexStride += GetAttributeSize(attribute, desc.flags);
            }

            return vertexStride;
        }

        private static unsafe void GenerateClusterVertex(ref ClusterMesh clusterMesh, in ClusterVertexPackDescription desc, uint vertexStride, Allocator nativeArrayAllocator)
        {
            int vertexCount = clusterMesh.vertices.Length / sizeof(ClusterVertex);
            // Left uninitialized; PackVertex advances through offsets that sum to this same
            // vertexStride, so each record is fully overwritten.
            var byteVertices = new NativeArray<byte>((int)vertexStride * vertexCount, nativeArrayAllocator, NativeArrayOptions.UninitializedMemory);

            var destination = (byte*)byteVertices.GetUnsafePtr();
            for (int i = 0; i < vertexCount; i++)
            {
                var vertex = clusterMesh.vertices.GetFromByteNativeArray<ClusterVertex>(i);
                PackVertex(vertex, destination, desc);
                destination += vertexStride;
            }

            // The old struct buffer is disposed here, so callers must not keep using the previous
            // vertices array.
            clusterMesh.vertices.Dispose();
            clusterMesh.vertices = byteVertices;
        }
        /// <summary>
        /// De-indexes the mesh: output record i is a copy of the packed vertex at indices[i], so
        /// shared vertices are duplicated and the buffer grows to indexCount records. Example: a
        /// quad with 4 vertices and indices 0,1,2,2,3,0 becomes 6 records in that order. The
        /// indices array itself is left unchanged.
        /// </summary>
        private static unsafe void Coalesce(ref ClusterMesh clusterMesh, int vertexStride, Allocator nativeArrayAllocator)
        {
            int indexCount = clusterMesh.indices.Length;
            var byteVertices = new NativeArray<byte>(vertexStride * indexCount, nativeArrayAllocator, NativeArrayOptions.UninitializedMemory);
            for (int i = 0; i < indexCount; i++)
            {
                int index = clusterMesh.indices[i];
                var byteVertex = clusterMesh.vertices.GetFromByteNativeArray(index, vertexStride);
                byteVertices.SetToByteNativeArray(i, byteVertex, vertexStride);
            }
            clusterMesh.vertices.Dispose();
            clusterMesh.vertices = byteVertices ;
        }

        private static unsafe void PackVertex(ClusterVertex source, byte* dest, ClusterVertexPackDescription desc)
        {
            // Running byte offset within the destination record; it is advanced by the same sizes
            // GetVertexStride summed, so the attribute order in desc fixes the layout.
            uint offset = 0;
            for (int i = 0; i < desc.attributeCount; ++i)
            {
                var attribute = desc.attributes[i];
                var attributeSize = GetAttributeSize(attribute, desc.flags);
                switch (attribute)
                {
                    case ClusterVertexPackAttribute.Position:
                        UnsafeUtility.MemCpy(dest + offset, &source.position, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.Normal:
                        // Compressed normal: one 32-bit octahedral word, matching the 4 bytes
                        // GetCompressedAttributeSize reports.
                        if ((desc.flags & ClusterVertexFlags.Compress) > 0)
                        {
                            uint packedNormal = PackNormal(source.normal);
                            UnsafeUtility.MemCpy(dest + offset, &packedNormal, attributeSize);
                        }
                        else UnsafeUtility.MemCpy(dest + offset, &source.normal, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.Tangent:
                        if ((desc.flags & ClusterVertexFlags.Compress) > 0)
                        {
                            uint packedTangent = PackTangent(source.tangent);
                            UnsafeUtility.MemCpy(dest + offset, &packedTangent, attributeSize);
                        }
                        else UnsafeUtility.MemCpy(dest + offset, &source.tangent, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.Color:
                        UnsafeUtility.MemCpy(dest + offset, &source.color, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.UV0:
                        UnsafeUtility.MemCpy(dest + offset, &source.uv0, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.UV1:
                        UnsafeUtility.MemCpy(dest + offset, &source.uv1, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.UV2:
                        UnsafeUtility.MemCpy(dest + offset, &source.uv2, attributeSize);
                        break;
                    case ClusterVertexPackAttribute.UV3:
                        UnsafeUtility.MemCpy(dest + offset, &source.uv3, attributeSize);
                        break;
                }
                // Attributes outside the switch get size 0 from both size tables, so they add no
                // bytes and no offset.
                offset += attributeSize;
            }
        }

        /// <summary>
        /// Byte sizes with Compress set: normal and tangent shrink to 4 bytes each, while position,
        /// color and UVs keep their uncompressed sizes.
        /// </summary>
        private static uint GetCompressedAttributeSize(ClusterVertexPackAttribute attribute)
        {
            uint attributeSize = 0;
            switch (attribute)
            {
                case ClusterVertexPackAttribute.Position:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float3>();
                    break;
                case ClusterVertexPackAttribute.Normal:
                    attributeSize = 4;
                    break;
                case ClusterVertexPackAttribute.Tangent:
                    attributeSize = 4;
                    break;
                case ClusterVertexPackAttribute.Color:
                    attributeSize = 4;
                    break;
                case ClusterVertexPackAttribute.UV0:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV1:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV2:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV3:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
            }

            return attributeSize;
        }
        /// <summary>
        /// Byte sizes without Compress: position and normal 12, tangent 16, each UV 8, color 4;
        /// unlisted attributes 0.
        /// </summary>
        private static uint GetUncompressedAttributeSize(ClusterVertexPackAttribute attribute)
        {
            uint attributeSize = 0;
            switch (attribute)
            {
                case ClusterVertexPackAttribute.Position:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float3>();
                    break;
                case ClusterVertexPackAttribute.Normal:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float3>();
                    break;
                case ClusterVertexPackAttribute.Tangent:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float4>();
                    break;
                case ClusterVertexPackAttribute.Color:
                    attributeSize = 4;
                    break;
                case ClusterVertexPackAttribute.UV0:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV1:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV2:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
                case ClusterVertexPackAttribute.UV3:
                    attributeSize = (uint)UnsafeUtility.SizeOf<float2>();
                    break;
            }

            return attributeSize;
        }
        private static uint GetAttributeSize(ClusterVertexPackAttribute attribute, ClusterVertexFlags flags)
        {
            if ((flags & ClusterVertexFlags.Compress) <= 0)
                return GetUncompressedAttributeSize(attribute);
            return GetCompressedAttributeSize(attribute);
        }

        /// <summary>
        /// Encodes a direction into one uint through GraphicsGeometryHelper.PackAxis on the
        /// 32768-wide grid; UnpackNormal decodes it.
        /// </summary>
        private static uint PackNormal(float3 sourceNormal)
        {
            GraphicsGeometryHelper.PackAxis(in sourceNormal, ClusterVertexPacker.OctahedronStride, ClusterVertexPacker.OctahedronSize, out var output);
            return output;
        }
        private static uint PackTangent(float4 sourceTangent)
        {
            // Bit 31 carries the handedness: set when w > 0 and clear when w <= 0, so a w of 0
            // decodes as -1 in UnpackTangent.
            return PackNormal(sourceTangent.xyz) | (sourceTangent.w <= 0 ? 0 : 0x80000000);
        }

        private static float3 UnpackNormal(uint sourceNormal)
        {
            // Splits the word into grid coordinates. For example, 32768 * 5 + 7 gives (7, 5),
            // which becomes (7, 5) / 32767 before octahedral decoding.
            var unpackedPackedNormal = new uint2(sourceNormal % OctahedronSize, sourceNormal / OctahedronSize);
            return ImpostorHelper.UVToOctahedron(new float2(unpackedPackedNormal) / OctahedronStride);
        }
        private static float4 UnpackTangent(uint sourceTangent)
        {
            float w = (sourceTangent & 0x80000000)> 0 ? 1.0f : -1.0f;
            // Clears the sign bit so it does not leak into the y coordinate, where bit 31 would
            // add 65536 to value / 32768.
            sourceTangent &= 0x7FFFFFFF;
            var unpackedNormal = UnpackNormal(sourceTangent);

            return new float4(unpackedNormal, w);
        }
    }
}
