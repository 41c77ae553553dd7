using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Drasario.Graphics;
using Drasario.Common;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Simple pool holding textures that are required as intermediate during texture upload.
    /// Each texture matches a specific set of properties (resolution and format).
    /// </summary>
    public struct TextureCubeCopyPool
    {
        /// <summary>
        /// Handle to a registered texture in a <see cref="TextureCubeCopyPool"/> pool.
        /// </summary>
        public struct Handle
        {
            /// <summary>
            /// All bits set marks an unused handle, so index 0 stays a valid slot.
            /// </summary>
            public const uint InvalidHandle = 0xffffffff;

            public static bool IsValid(in Handle handle)
            {
                return handle.index != InvalidHandle;
            }

            public uint index;

            public static readonly Handle Invalid = new Handle { index = InvalidHandle };
        }

        private enum ElementState
        {
            Available = 0,
            InUse = 1,
        }

        private struct Element
        {
            public ElementState state;
            public UnityEngine.Cubemap texture;
        }
        /// <summary>
        /// Slots below elementCount hold a created texture; slots at or above it have not been
        /// filled yet.
        /// </summary>
        private uint elementCount;
        private Element[] elements;
        public uint totalAllocateSize;
        /// <summary>
        /// Create a texture pool.
        /// </summary>
        /// <param name="textureCount"> The number of texture in the pool. This represents the number of upload that can happen on the same frame. </param>
        public static TextureCubeCopyPool Create(int textureCount)
        {
            // Slots are created empty; textures are only allocated on demand in RegisterTexture,
            // so the pool grows up to textureCount and never beyond.
            TextureCubeCopyPool pool = new TextureCubeCopyPool { elements = new Element[textureCount], elementCount = 0 };
            for (uint i = 0; i < pool.elements.Length; ++i)
            {
                pool.elements[i] = new Element { state = ElementState.Available, texture = null };
            }
            return pool;
        }
        /// <summary>
        /// Register a destination texture in the pool based on resolution and format.
        /// </summary>
        /// <param name="pool"> The pool to search in. </param>
        /// <param name="size"> The required height and width resolution of the texture. Should match the dimensions of the source texture for mip particular mip level. </param>
        /// <param name="mipmapCount"> The required mipmap count for the texture. This should be the same as the source texture. </param>
        /// <param name="graphicsFormat"> The required graphics format. This should be the same as the source texture. </param>
        /// <param name="dest"> The selected uploaded texture if successful. </param>
        /// <remarks>
        /// When succesfull, dest will contain the desired texture.
        /// When failing, dest is null and handle is the invalid handle.
        /// The handle can be used with <see cref="UnregisterTexture(ref TextureCubeCopyPool, Handle)"/> to clear the used texture from the list and be ready for another registration.
        /// The expected behaviour is to call this method until success, execute the upload on the returned texture and unregister it once completed.
        /// </remarks>
        public static Handle RegisterTexture(ref TextureCubeCopyPool pool, uint size, uint mipmapCount, GraphicsFormat graphicsFormat, out UnityEngine.Cubemap dest)
        {
            Handle handle = TextureCubeCopyPool.Handle.Invalid;
            dest = null;
            // Reuse is tried first: the first free texture with the same width, mip count and
            // format wins. Only width is compared because the cubemap faces are square.
            for (uint i = 0; i < pool.elementCount; ++i)
            {
                ref Element element = ref pool.elements[i];
                if (element.state == ElementState.Available)
                {
                    ref UnityEngine.Cubemap texture = ref element.texture;
                    if (texture.width == size && texture.mipmapCount == mipmapCount && texture.graphicsFormat == graphicsFormat)
                    {
                        handle = new Handle
                        {
                            index = i
                        };
                        element.state = ElementState.InUse;
                        break;
                    }
                }
            }
            // A new texture is created only when no match was found and a slot is still free; once
            // every slot is filled with non-matching or busy textures, the call fails with Invalid
            // and a null dest.
            if (!Handle.IsValid(in handle) && pool.elementCount < pool.elements.Length)
            {
                uint newIdx = pool.elementCount++;
                // Pixels are neither initialized nor uploaded on creation because every face of
                // the needed mip is overwritten by the async read before Apply.
                UnityEngine.Experimental.Rendering.TextureCreationFlags flag = UnityEngine.Experimental.Rendering.TextureCreationFlags.DontInitializePixels | UnityEngine.Experimental.Rendering.TextureCreationFlags.DontUploadUponCreate;
                if (mipmapCount > 1)
                {
                    flag |= UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain;
                }
                pool.elements[newIdx] = new Element
                {
                    state = ElementState.InUse,
                    texture = new UnityEngine.Cubemap((int)size, graphicsFormat, flag, (int)mipmapCount)
                };
                // Hidden and not saved, so the intermediate never appears in the scene and is only
                // released by Dispose.
                pool.elements[newIdx].texture.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                handle = new Handle
                {
                    index = newIdx
                };
                // Only ever grows: it counts the six faces of each created texture, for example 6
                // times the mip chain size, and is never reduced when a texture is reused or
                // destroyed.
                pool.totalAllocateSize += UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipChainSize((int)size, (int)size, graphicsFormat, (int)mipmapCount) * (uint)ReflectionProbesAtlas.CubemapFaceCount;
            }
            if (Handle.IsValid(in handle))
            {
                dest = pool.elements[handle.index].texture;
            }
            return handle;
        }
        /// <summary>
        /// Remove t texture from the registered waiting list so it can be used again.
        /// </summary>
        public static void UnregisterTexture(ref TextureCubeCopyPool pool, Handle handle)
        {
            // An invalid handle is ignored, so it is harmless to unregister an element that never
            // received a texture.
            if (Handle.IsValid(in handle))
            {
                pool.elements[handle.index].state = ElementState.Available;
            }
        }
        /// <summary>
        /// Returns the texture in the pool corresponding to the given handle.
        /// </summary>
        public static UnityEngine.Cubemap GetTexture(ref TextureCubeCopyPool pool, Handle handle)
        {
            if (Handle.IsValid(in handle))
            {
                return pool.elements[handle.index].texture;
            }
            return null;
        }
        /// <summary>
        /// Destroy the pool and all textures stored in this pool.
        /// </summary>
        public static void Dispose(ref TextureCubeCopyPool pool)
        {
            // Only the first elementCount slots ever hold a texture, so the rest are skipped.
            for (int i = 0; i < pool.elementCount; ++i)
            {
                GraphicsHelper.DisposeCubemap(ref pool.elements[i].texture);
            }
            pool.elements = null;
            pool.elementCount = 0;
        }
    }
}
