/*
 * Packs every material's property values into one raw GPU buffer, grouped by shader, and records
 * where each shader's block starts. Create first sums materialCount * stride over all shaders to
 * size the buffer. It then walks each shader's contiguous material range and fills a
 * zero-initialised stride-sized staging block per material: texture properties are resolved
 * through the texture streamer, and other properties are copied as bytes from the shared data
 * blob. Each block is uploaded at a running byte offset. A second buffer stores one (byte offset,
 * first material index) pair per shader, so material m of a shader sits at offset + (m -
 * firstMaterialIndex) * stride.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterMaterialStreamer
    {
        public GraphicsBuffer materialBuffer;
        public GraphicsBuffer shaderMaterialOffsetsAndIndices;

        public static unsafe ClusterMaterialStreamer Create(in ClusterTextureStreamer textureStreamer, ClusterInstancingShader* shaders, int shaderCount,
            ClusterInstancingMaterial* materials,
            ClusterInstancingMaterialProperty* materialProperties, byte* materialPropertiesData, int materialPropertiesDataSize)
        {
            // Example: 3 materials with stride 48 plus 2 with stride 32 need 144 + 64 = 208 bytes,
            // which is 52 four-byte elements; strides are taken as whole words, and the / 4 drops
            // any remainder.
            int bytesRequired = 0;
            for (int i = 0; i < shaderCount; ++i)
            {
                var shader = shaders[i];
                bytesRequired += (int)(shader.materialCount * shader.stride);
            }

            ClusterMaterialStreamer streamer = new ClusterMaterialStreamer()
            {
                materialBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, bytesRequired / 4, 4),
                shaderMaterialOffsetsAndIndices = new GraphicsBuffer(GraphicsBuffer.Target.Structured, shaderCount, UnsafeUtility.SizeOf<Vector2Int>())
            };
            streamer.materialBuffer.name = nameof(materialBuffer);
            streamer.shaderMaterialOffsetsAndIndices.name = nameof(shaderMaterialOffsetsAndIndices);

            // One pair per shader, filled in shader order and uploaded once after all the
            // materials.
            var shaderDataOffsets = new Vector2Int[shaderCount];

            int bytesCurrent = 0;
            for (int i = 0; i < shaderCount; ++i)
            {
                var shader = shaders[i];
                // One stride-sized staging block per shader, zero-filled when created and reused
                // for each of that shader's materials.
                var shaderData = MaterialData.Create((int)shader.stride);
                // Exclusive end index; a materialCount of zero gives an end equal to the start, so
                // the material loop below runs no iterations.
                var materialIndexEnd = shader.firstMaterialIndex + shader.materialCount;
                // x is the shader's starting byte offset in materialBuffer and y its first global
                // material index; in the example above, the second shader gets x = 144.
                shaderDataOffsets[i] = new Vector2Int(bytesCurrent, (int)shader.firstMaterialIndex);
                for (uint materialIndex = shader.firstMaterialIndex; materialIndex < materialIndexEnd; ++materialIndex)
                {
                    // Materials are indexed by global material index, so each shader's range must
                    // lie inside the materials array.
                    var material = *(ClusterInstancingMaterial*)((nint)materials + sizeof(ClusterInstancingMaterial) * (int)materialIndex);
                    // Inclusive end: firstMaterialPropertyIndex 5 with count 3 visits 5, 6 and 7,
                    // and a count of 0 gives end 4, so the loop does not run.
                    int materialPropertyIndexEnd = material.firstMaterialPropertyIndex + material.materialPropertyCount - 1;
                    // Position of the texture within the material, passed to GetRenderTexture with
                    // the shader and material index; it also counts zero-size and invalid
                    // textures, so positions stay fixed.
                    uint textureCount = 0;
                    for (int materialPropertyIndex = material.firstMaterialPropertyIndex;
                        materialPropertyIndex <= materialPropertyIndexEnd; ++materialPropertyIndex)
                    {
                        var materialProperty = materialProperties[materialPropertyIndex];
                        if (materialProperty.type == ClusterInstancingMaterialPropertyType.Texture)
                        {
                            // SetProperty copies description.size bytes, so the Invalid write in
                            // the zero-size branch copies nothing; the branch only skips reading
                            // the handle.
                            if (materialProperty.description.size > 0)
                            {
                                GraphicsBindlessTextureHandle bindlessTextureHandle =
                                    ClusterInstancingMaterialProperty.GetPropertyValue<GraphicsBindlessTextureHandle>(
                                        materialPropertiesData, materialPropertiesDataSize, materialProperty.dataHandle);
                                if (GraphicsBindlessTextureHandle.IsValid(bindlessTextureHandle))
                                {
                                    var renderTexture = ClusterTextureStreamer.GetRenderTexture(in textureStreamer, in bindlessTextureHandle, (uint)i, materialIndex, textureCount);
                                    MaterialData.SetProperty(ref shaderData, materialProperty.description, renderTexture);
                                }
                                else
                                {
                                    MaterialData.SetProperty(ref shaderData, materialProperty.description, GraphicsBindlessTexture.Invalid);
                                }
                            }
                            else
                            {
                                MaterialData.SetProperty(ref shaderData, materialProperty.description, GraphicsBindlessTexture.Invalid);
                            }
                            textureCount++;
                        }
                        else
                        {
                            // Non-texture values are copied as description.size raw bytes from the
                            // blob at dataHandle.offset to description.offset in the block.
                            byte* dataPointer = materialPropertiesData + materialProperty.dataHandle.offset;
                            MaterialData.SetProperty(ref shaderData, materialProperty.description, dataPointer);
                        }
                    }
                    // Upload material data
                    streamer.materialBuffer.SetData(shaderData.data, 0, bytesCurrent / 4, (int)shader.stride / 4);
                    // Advances by one stride per material; after all shaders it equals
                    // bytesRequired, and bytesCurrent / 4 is the upload's element offset.
                    bytesCurrent += (int)shader.stride;
                }
                // Freed per shader because the next shader may have a different stride.
                MaterialData.Dispose(ref shaderData);
            }
            streamer.shaderMaterialOffsetsAndIndices.SetData(shaderDataOffsets);
            return streamer;
        }

        /// <summary>
        /// The null checks let this run on a default streamer or on one already disposed.
        /// </summary>
        public static void Dispose(ref ClusterMaterialStreamer streamer)
        {
            if (streamer.materialBuffer != null)
            {
                streamer.materialBuffer.Dispose();
                streamer.materialBuffer = null;
            }
            if (streamer.shaderMaterialOffsetsAndIndices != null)
            {
                streamer.shaderMaterialOffsetsAndIndices.Dispose();
                streamer.shaderMaterialOffsetsAndIndices = null;
            }

        }

        public struct MaterialData
        {
            public NativeArray<uint> data;

            /// <summary>
            /// Holds sizeInBytes / 4 words, cleared to zero; it uses a TempJob allocation, so it
            /// must be disposed soon, as Create does after each shader.
            /// </summary>
            public static MaterialData Create(int sizeInBytes)
            {
                MaterialData data = new MaterialData();
                data.data = new NativeArray<uint>(sizeInBytes / 4, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                return data;
            }

            public static void Dispose(ref MaterialData shaderData)
            {
                GraphicsHelper.DisposeNativeArray(ref shaderData.data);
            }

            /// <summary>
            /// Copies description.size bytes from value into the block at description.offset +
            /// dstOffset. The pointer is taken without safety checks, so callers must keep that
            /// range inside the block.
            /// </summary>
            public unsafe static void SetProperty<T>(ref MaterialData data, ClusterInstancingMaterialPropertyDescription description, T value, int dstOffset = 0) where T : unmanaged
            {
                T* pValue = &value;
                UnsafeUtility.MemCpy((byte*)data.data.GetUnsafeBufferPointerWithoutChecks() + dstOffset + description.offset, pValue, description.size);
            }

            public unsafe static void SetProperty(ref MaterialData data, ClusterInstancingMaterialPropertyDescription description, byte* value, int dstOffset = 0)
            {
                // A null pointer writes nothing, leaving the bytes already in the block at that
                // offset.
                if ((nint)value != 0)
                {
                    UnsafeUtility.MemCpy((byte*)data.data.GetUnsafeBufferPointerWithoutChecks() + dstOffset + description.offset, value, description.size);
                }
            }
        }

    }
}
