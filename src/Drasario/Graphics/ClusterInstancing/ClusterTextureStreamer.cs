using System;
using System.Runtime.CompilerServices;
using Drasario.Graphics.StreamingVirtualTextures;
using Drasario.Streaming;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Binds the textures for cluster materials, from either a virtual texture stack or a static
    /// streaming texture array, and maps each render texture to its bindless texture.
    /// </summary>
    public partial struct ClusterTextureStreamer
    {
        /// <summary>
        /// A single texture slot of a shader; whether it is a virtual or an array texture depends
        /// only on virtualStackIndex.
        /// </summary>
        private struct ClusterShaderTextureProperty
        {
            /// <summary>
            /// The invalid virtual stack index used to indicate that a texture is not a virtual texture.
            /// </summary>
            public const uint InvalidVirtualStackIndex = uint.MaxValue;

            /// <summary>
            /// Name of the shader property for the texture.
            /// </summary>
            public string propertyName;

            /// <summary>
            /// ID of the shader property for the texture.
            /// </summary>
            public int propertyID;

            /// <summary>
            /// ID of the shader property for the texture size.
            /// </summary>
            public int sizePropertyID;

            /// <summary>
            /// Array index of the texture when used as a non virtual texture.
            /// </summary>
            public uint arrayIndex;

            /// <summary>
            /// Stack index of the texture when used as a virtual texture.
            /// </summary>
            public uint virtualStackIndex;

            /// <summary>
            /// Index of the texture property in the shader.
            /// </summary>
            public uint propertyIndex;

            /// <summary>
            /// Checks if a shader texture property is a virtual texture.
            /// </summary>
            /// <param name="property">Shader texture property.</param>
            /// <returns>True if the shader texture property is a virtual texture, false otherwise.</returns>
            public static bool IsVirtual(in ClusterShaderTextureProperty property)
            {
                // Every value other than uint.MaxValue counts as a valid stack index, so non
                // virtual entries must be given exactly this sentinel.
                return property.virtualStackIndex != InvalidVirtualStackIndex;
            }
        }

        private static class Keywords
        {
            /// <summary>
            /// Gets the global keyword for using SVT.
            /// </summary>
            public static readonly GlobalKeyword UseSVT = GlobalKeyword.Create("DRASARIO_USE_SVT");
        }

        /// <summary>
        /// A slice of shaderTextureProperties: the entries from offset to offset + count - 1 belong
        /// to a single shader.
        /// </summary>
        private struct ClusterShaderTexturePropertyHandle
        {
            /// <summary>
            /// Offset of texture properties of this shader in the shader texture property array.
            /// </summary>
            public uint offset;

            /// <summary>
            /// Texture properties count of this shader.
            /// </summary>
            public uint count;
        }

        /// <summary>
        /// Equal to the fixed size of ClusterMaterialTextureSetKey.textureIndices; the two have to
        /// change together.
        /// </summary>
        private const uint MaxTexturePerStack = 16;

        /// <summary>
        /// Streaming Texture Array System responsible to update static textures.
        /// </summary>
        public StreamingTextureArraySystem staticSystem;

        // Per-material, per stack indices.
        private uint[] materialSetIndices;

        /// <summary>
        /// Hash of the texture physical array indices or indirection texture indices.
        /// </summary>
        private GraphicsUnsafeHash<ClusterTextureHashKey, uint> textureHash;

        /// <summary>
        /// Indexed by shader index; every lookup assumes the index is in range, with no bounds
        /// handling other than the array's own.
        /// </summary>
        private ClusterShaderTexturePropertyHandle[] shaderTexturePropertyHdls;
        private ClusterShaderTextureProperty[] shaderTextureProperties;

        /// <summary>
        /// Counts gathered over all shaders; virtualTextureCount also acts as the offset that
        /// places static property indices after the virtual ones.
        /// </summary>
        private uint virtualStackCount;
        private uint virtualTextureCount;
        private uint arrayTextureCount;
        private uint totalPhysicalTextureCount;

        /// <summary>
        /// Releases the static array system, the shared virtual texture state and the hash
        /// together; the virtual texture release is static, so it affects every user of that
        /// system.
        /// </summary>
        public static void Dispose(ref ClusterTextureStreamer streamer)
        {
            StreamingTextureArraySystem.Dispose(ref streamer.staticSystem);
            StreamingVirtualTexture.Dispose();
            GraphicsUnsafeHash<ClusterTextureHashKey, uint>.Dispose(ref streamer.textureHash);
        }

        /// <summary>
        /// Forwards directly to the virtual texture system; no streamer instance is needed.
        /// </summary>
        public static void CheckTexturesValidity(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode)
        {
            StreamingVirtualTexture.CheckTexturesValidity(ref bigFile, streamingMode);
        }

        /// <summary>
        /// Walks only the slice that belongs to this shader index, and leaves a property untouched
        /// when no texture is available yet, so the material keeps what it had.
        /// </summary>
        public static void ApplyToMaterial(in ClusterTextureStreamer streamer, Material material, int shaderIndex)
        {
            ClusterShaderTexturePropertyHandle texturePropertyHandle = streamer.shaderTexturePropertyHdls[shaderIndex];

            for (uint i = 0; i < texturePropertyHandle.count; ++i)
            {
                ClusterShaderTextureProperty property = streamer.shaderTextureProperties[texturePropertyHandle.offset + i];

                Texture texture;

                if (ClusterShaderTextureProperty.IsVirtual(in property))
                {
                    // Virtual properties are bound to the physical texture of their stack,
                    // selected by arrayIndex.
                    texture = StreamingVirtualTexture.GetPhysicalTexture(property.virtualStackIndex, property.arrayIndex);
                }
                else
                {
                    texture = streamer.staticSystem.textureArrays[(int)property.arrayIndex].texture;
                }

                // Skip properties without an available texture.
                if (texture != null)
                {
                    material.SetTexture(property.propertyID, texture);
                    // Size vector layout: xy hold reciprocal texel size, zw hold pixel size; for a
                    // 2048 x 1024 texture this is (1/2048, 1/1024, 2048, 1024).
                    material.SetVector(property.sizePropertyID, new Vector4(1.0f / texture.width, 1.0f / texture.height, texture.width, texture.height));
                }
            }
        }

        /// <summary>
        /// The material texture set key for the texture set hash.
        /// </summary>
        private unsafe struct ClusterMaterialTextureSetKey
        {
            /// <summary>
            /// the element count used in the array.
            /// </summary>
            public uint textureCount;

            /// <summary>
            /// the physical stack index, used for the indirection index.
            /// </summary>
            public uint stackIndex;

            /// <summary>
            /// The fixed array of up to 16 element indices.
            /// </summary>
            public fixed uint textureIndices[16];

            /// <summary>
            /// Clear key for reuse.
            /// </summary>
            /// <param name="stack">The stack against which the key is indexing.</param>
            /// <param name="stackIndex">The physcial stack index</param>
            public static void Clear(ClusterMaterialTextureSetKey* stack, uint stackIndex)
            {
                (*stack).stackIndex = stackIndex;
                (*stack).textureCount = 0;
            }
        }

        /// <summary>
        /// Key of the render texture hash; each field is compared, so keys clash only when the set,
        /// the handle index and the property index are all the same.
        /// </summary>
        public unsafe struct ClusterTextureHashKey
        {
            /// <summary>
            /// The material set index for static textures or physical stack indices for virtual textures.
            /// </summary>
            public uint virtualSetIndex;

            /// <summary>
            /// The texture handle of the render target.
            /// </summary>
            public GraphicsBindlessTextureHandle handle;

            /// <summary>
            /// The index of the texture property in the shader.
            /// </summary>
            public uint propertyIndex;

            /// <summary>
            /// Computes a hash value for the given TextureHashKey.
            /// </summary>
            /// <param name="texture">The pointer to the TextureHashKey object.</param>
            /// <returns>The computed hash value.</returns>
            public static ulong Hash(ClusterTextureHashKey* texture)
            {
                // A plain XOR of the three fields; equal or swapped values cancel out, so
                // collisions are resolved by AreEquals.
                return texture->virtualSetIndex ^ texture->handle.index ^ texture->propertyIndex;
            }

            /// <summary>
            /// Compares only the index of the handle, so two handles with the same index are
            /// treated as one key.
            /// </summary>
            public static bool AreEquals(ClusterTextureHashKey* texture1, ClusterTextureHashKey* texture2)
            {
                return texture1->virtualSetIndex == texture2->virtualSetIndex &&
                    texture1->handle.index == texture2->handle.index &&
                    texture1->propertyIndex == texture2->propertyIndex;
            }
        }

        /// <summary>
        /// Returns GraphicsBindlessTexture.Invalid when this combination of render texture and
        /// property has no hash entry.
        /// </summary>
        public static unsafe GraphicsBindlessTexture GetRenderTexture(in ClusterTextureStreamer streamer, in GraphicsBindlessTextureHandle rtHandle, uint shaderIndex, uint materialIndex, uint shaderTexturePropertyIndex)
        {
            ClusterShaderTexturePropertyHandle texturePropertyHandle = streamer.shaderTexturePropertyHdls[shaderIndex];
            ClusterShaderTextureProperty property = streamer.shaderTextureProperties[texturePropertyHandle.offset + shaderTexturePropertyIndex];

            // Static property indices are shifted past every virtual index so the two kinds never
            // share a property index within the hash; for example with 5 virtual textures, static
            // property 2 becomes 7.
            uint propertyIndex = ClusterShaderTextureProperty.IsVirtual(in property) ? property.propertyIndex : streamer.virtualTextureCount + property.propertyIndex;
            // Virtual sets are stored row by material; for example material 3, stack 1 with 4
            // stacks reads entry 3 * 4 + 1 = 13.
            uint virtualSetIndex = ClusterShaderTextureProperty.IsVirtual(in property) ? streamer.materialSetIndices[materialIndex * streamer.virtualStackCount + property.virtualStackIndex] : property.arrayIndex;

            ClusterTextureHashKey hashKey = new() { handle = rtHandle, propertyIndex = propertyIndex, virtualSetIndex = virtualSetIndex };

            // The value stored in the hash is read as an indirection index for virtual properties
            // and as a static texture index for everything else.
            if (GraphicsUnsafeHash<ClusterTextureHashKey, uint>.TryGetUniqueElement(in streamer.textureHash, &hashKey, out uint* index))
            {
                uint textureIndex = *index;

                // If the texture is in a virtual stack, return the indirection index.
                if (ClusterShaderTextureProperty.IsVirtual(in property))
                    return StreamingVirtualTexture.GetIndirectionTexture(textureIndex);

                // Otherwise return the static array index
                return streamer.staticSystem.textures[(int)textureIndex].texture;
            }

            // Invalid is also returned when the property exists but this render texture handle was
            // never added to the hash.
            return GraphicsBindlessTexture.Invalid;
        }
    }
}
