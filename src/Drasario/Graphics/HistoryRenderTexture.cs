/*
 * Manages per-camera pools of history render textures and graphics buffers, each entry looked up
 * by an integer hash code. Create sets the initial capacity. UpdateHistoryTexture and
 * UpdateHistoryBuffer find or append an entry, reallocate it when the requested shape differs, and
 * otherwise increase its frameIndex, so 0 marks freshly allocated contents. Update swaps the
 * current and previous sides of dynamically scaled textures. ReleaseHistoryTexture,
 * ReleaseHistoryBuffer and Dispose free the GPU objects, and Dispose also nulls the arrays, which
 * makes IsValid false.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Holds one history texture pair with texel sizes. With dynamic resolution, current and
    /// previous are two separate RenderTextures; otherwise both fields refer to the same one.
    /// </summary>
    public class HistoryRenderTexture
    {
        public RenderTexture current;
        public Vector4 currentTexelSize;
        public RenderTexture previous;
        public Vector4 previousTexelSize;
    }

    public struct CameraHistoryResources
    {
        public enum HistoryResourceType
        {
            GraphicsBuffer,
            RenderTexture
        }

        /// <summary>
        /// Number of slots handed out so far; textures.Length is the capacity, and released slots
        /// still count.
        /// </summary>
        public int textureCount;
        public HistoryResource<HistoryRenderTexture>[] textures;
        public int bufferCount;
        public HistoryResource<GraphicsBuffer>[] buffers;

        public static CameraHistoryResources Create(int textureCount, int bufferCount)
        {
            // The arrays are preallocated to the requested capacity while the counts start at
            // zero. Entries are appended and the array doubles when it is full, growing to at
            // least one slot when the capacity is zero.
            return new CameraHistoryResources
            {
                textures = new HistoryResource<HistoryRenderTexture>[textureCount],
                textureCount = 0,
                buffers = new HistoryResource<GraphicsBuffer>[bufferCount],
                bufferCount = 0
            };
        }

        /// <summary>
        /// False for a default struct and after Dispose, since both set the arrays to null.
        /// </summary>
        public static bool IsValid(in CameraHistoryResources resources)
        {
            return resources.textures != null && resources.buffers != null;
        }

        /// <summary>
        /// Releases every slot over the full array length, not just up to the counts, and then
        /// drops the arrays.
        /// </summary>
        public static void Dispose(ref CameraHistoryResources historyResources)
        {
            DisposeResources(historyResources.textures, HistoryResourceType.RenderTexture);
            historyResources.textures = null;
            historyResources.textureCount = 0;

            DisposeResources(historyResources.buffers, HistoryResourceType.GraphicsBuffer);
            historyResources.buffers = null;
            historyResources.bufferCount = 0;
        }

        /// <summary>
        /// Exchanges the two sides of each dynamically scaled texture. The texture that was
        /// previous becomes current, to be written this frame, and last frame's current becomes
        /// previous. ApplyDynamicScale and the recomputed texel size bring the new current to the
        /// present scale, while previousTexelSize keeps the size the texture had when it was
        /// written.
        /// </summary>
        public static void Update(ref CameraHistoryResources historyResources)
        {
            var count = historyResources.textureCount;
            for (var i = 0; i < count; i++)
            {
                ref var resource = ref historyResources.textures[i];
                if (resource.resource == null || resource.resource.current == null)
                    continue;
                // Textures created without dynamic scaling use one RenderTexture for both sides,
                // so there is nothing to swap.
                if (resource.resource.current.descriptor.useDynamicScaleExplicit == false)
                    continue;

                var current = resource.resource.current;
                var currentTexelSize = resource.resource.currentTexelSize;

                resource.resource.current = resource.resource.previous;
                resource.resource.current.ApplyDynamicScale();

                resource.resource.currentTexelSize = TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(resource.resource.current.descriptor));

                resource.resource.previous = current;
                resource.resource.previousTexelSize = currentTexelSize;
            }
        }

        /// <summary>
        /// A null array is ignored. hashCode is left as it is because Dispose discards the arrays
        /// right after.
        /// </summary>
        static void DisposeResources<T>(HistoryResource<T>[] resources, HistoryResourceType type)
        {
            if (resources == null) return;

            var length = resources.Length;
            for (var i = 0; i < length; i++)
            {
                ref var resource = ref resources[i];
                if (resource.resource != null)
                    Release(resource.resource, type);
                resource.resource = default;
                resource.frameIndex = 0;
            }
        }

        /// <summary>
        /// Linear scan over the whole array, including unused slots past the count, which hold
        /// hashCode 0; returns -1 when no slot matches.
        /// </summary>
        static int GetHistoryResourceIndex<T>(HistoryResource<T>[] resources, int hashCode)
        {
            int length = resources.Length;
            for (var i = 0; i < length; i++)
            {
                if (resources[i].hashCode == hashCode)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns default, which is null for these class types, when the hash is not found.
        /// </summary>
        static T GetHistoryRenderResource<T>(HistoryResource<T>[] resources, int hashCode)
        {
            var index = GetHistoryResourceIndex(resources, hashCode);
            return index != -1 ? resources[index].resource : default;
        }

        public static HistoryRenderTexture GetHistoryRenderTexture(in CameraHistoryResources camera, int hashCode)
        {
            return GetHistoryRenderResource(camera.textures, hashCode);
        }

        public static GraphicsBuffer GetHistoryBuffer(in CameraHistoryResources camera, int hashCode)
        {
            return GetHistoryRenderResource(camera.buffers, hashCode);
        }

        /// <summary>
        /// Returns false if the hash is absent. Otherwise the slot is cleared in place and the
        /// count is not reduced, so later additions still append after it.
        /// </summary>
        static bool ReleaseHistoryResource<T>(HistoryResource<T>[] resources, int hashCode, HistoryResourceType type)
        {
            var index = GetHistoryResourceIndex(resources, hashCode);
            if (index == -1) return false;

            ref var item = ref resources[index];
            if (item.resource != null)
                Release(item.resource, type);
            item.resource = default; // Reset the structure
            item.frameIndex = 0;
            item.hashCode = 0;
            return true;
        }

        public static bool ReleaseHistoryTexture(ref CameraHistoryResources resources, int hashCode)
        {
            return ReleaseHistoryResource(resources.textures, hashCode, HistoryResourceType.RenderTexture);
        }

        public static bool ReleaseHistoryBuffer(ref CameraHistoryResources resources, int hashCode)
        {
            return ReleaseHistoryResource(resources.buffers, hashCode, HistoryResourceType.GraphicsBuffer);
        }

        /// <summary>
        /// Find-or-create for a texture entry. Called each frame with the same descriptor, an
        /// entry's frameIndex goes 0, 1, 2 and so on; a width change releases the pair, allocates a
        /// new one and sets frameIndex back to 0. The returned value is a struct copy of the stored
        /// slot.
        /// </summary>
        public static HistoryResource<HistoryRenderTexture> UpdateHistoryTexture(
            ref CameraHistoryResources resources,
            int hashCode,
            RenderTextureDescriptor descriptor)
        {
            var index = GetHistoryResourceIndex(resources.textures, hashCode);
            HistoryResource<HistoryRenderTexture> result;
            if (index == -1)
            {
                // The count is incremented first, so index is the newly claimed slot.
                index = resources.textureCount++;
                if (index >= resources.textures.Length)
                {
                    // Doubling the capacity, with at least one slot so that an empty array can
                    // grow before the write below.
                    var newArray = new HistoryResource<HistoryRenderTexture>[Math.Max(1, resources.textures.Length * 2)];
                    Array.Copy(resources.textures, 0, newArray, 0, resources.textures.Length);
                    resources.textures = newArray;
                }

                result = new HistoryResource<HistoryRenderTexture>
                {
                    frameIndex = 0,
                    resource = CreateRenderTexture(descriptor),
                    hashCode = hashCode
                };
                resources.textures[index] = result;
            }
            else
            {
                // DynamicResolutionAlwaysOn & DynamicResolution are part of the RenderTextureDescriptor but they aren't a
                // part of the equality check. So we double check to make sure that if one of these changes, we do reallocate.
                var useDynamicScaleExplicit = descriptor.useDynamicScale;
                result = resources.textures[index];
                // CreateRenderTexture moves the requested useDynamicScale into
                // useDynamicScaleExplicit, so the stored texture's explicit flag is the one to
                // compare against the request.
                if (result.resource == null ||
                    result.resource.current == null ||
                    result.resource.current.useDynamicScaleExplicit != useDynamicScaleExplicit ||
                    result.resource.current.descriptor.width != descriptor.width ||
                    result.resource.current.descriptor.height != descriptor.height ||
                    result.resource.current.descriptor.colorFormat != descriptor.colorFormat ||
                    result.resource.current.descriptor.depthBufferBits != descriptor.depthBufferBits ||
                    result.resource.current.descriptor.volumeDepth != descriptor.volumeDepth ||
                    result.resource.current.descriptor.useMipMap != descriptor.useMipMap ||
                    result.resource.current.descriptor.enableRandomWrite != descriptor.enableRandomWrite)
                {
                    // The old pair is released before its replacement is created.
                    if (result.resource != null)
                        ReleaseRenderTexture(result.resource);
                    result.resource = CreateRenderTexture(descriptor);
                    result.frameIndex = 0;
                }
                else
                {
                    result.frameIndex++;
                }
                // result is a copy, so it has to be written back for the new resource or
                // frameIndex to persist.
                resources.textures[index] = result;
            }

            return result;
        }

        /// <summary>
        /// Records a GPU copy into the current side only; previous is not touched.
        /// </summary>
        public static void CopyHistoryTexture(CommandBuffer cmdBuffer, RenderTargetIdentifier source, HistoryRenderTexture historyTexture)
        {
            cmdBuffer.CopyTexture(source, (RenderTargetIdentifier)historyTexture.current);
        }

        /// <summary>
        /// Same find-or-create scheme as UpdateHistoryTexture, with reallocation whenever target,
        /// count or stride differs from the stored buffer.
        /// </summary>
        public static HistoryResource<GraphicsBuffer> UpdateHistoryBuffer(
            ref CameraHistoryResources resources,
            int hashCode,
            GraphicsBuffer.Target target,
            int count,
            int stride)
        {
            Assert.IsNotNull(resources.buffers);
            var index = GetHistoryResourceIndex(resources.buffers, hashCode);
            HistoryResource<GraphicsBuffer> result;
            if (index == -1)
            {
                // Request for creating a history resource
                index = resources.bufferCount++;
                if (index >= resources.buffers.Length)
                {
                    var newArray = new HistoryResource<GraphicsBuffer>[Math.Max(1, resources.buffers.Length * 2)];
                    Array.Copy(resources.buffers, 0, newArray, 0, resources.buffers.Length);
                    resources.buffers = newArray;
                }

                result = new HistoryResource<GraphicsBuffer>
                {
                    frameIndex = 0,
                    resource = CreateBuffer(target, count, stride),
                    hashCode = hashCode
                };
                resources.buffers[index] = result;
            }
            else
            {
                result = resources.buffers[index];
                if (result.resource == null ||
                    result.resource.target != target ||
                    result.resource.count != count ||
                    result.resource.stride != stride)
                {
                    if (result.resource != null)
                        ReleaseBuffer(result.resource);
                    result.resource = CreateBuffer(target, count, stride);
                    result.frameIndex = 0;
                }
                else
                {
                    result.frameIndex++;
                }
                resources.buffers[index] = result;
            }

            return result;
        }

        /// <summary>
        /// The type argument picks the cast, so it must match what the array holds.
        /// </summary>
        static void Release<T>(T resource, HistoryResourceType type)
        {
            switch (type)
            {
                case HistoryResourceType.GraphicsBuffer:
                    ReleaseBuffer(resource as GraphicsBuffer);
                    break;

                case HistoryResourceType.RenderTexture:
                    ReleaseRenderTexture(resource as HistoryRenderTexture);
                    break;
            }
        }

        /// <summary>
        /// desc is passed by value, so clearing useDynamicScale here does not affect the caller's
        /// descriptor.
        /// </summary>
        static HistoryRenderTexture CreateRenderTexture(RenderTextureDescriptor desc)
        {
            var dynamicResolution = desc.useDynamicScale;

            // Dynamic resolution gets a second texture so that Update can alternate between the
            // two; both are scaled to the present resolution straight away.
            if (dynamicResolution)
            {
                desc.useDynamicScale = false;
                desc.useDynamicScaleExplicit = true;
            }

            var history = new HistoryRenderTexture();

            history.current = new RenderTexture(desc)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            history.current.Create();

            if (dynamicResolution)
            {
                history.previous = new RenderTexture(desc)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                history.previous.Create();
                history.current.ApplyDynamicScale();
                history.previous.ApplyDynamicScale();
            }
            else
            {
                history.previous = history.current;
            }

            // Texel sizes come from the dynamically scaled size, not the allocated size.
            history.currentTexelSize = TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(history.current.descriptor));
            history.previousTexelSize = TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(history.previous.descriptor));

            return history;
        }

        /// <summary>
        /// When previous and current are the same texture, only one dispose is made.
        /// </summary>
        static void ReleaseRenderTexture(HistoryRenderTexture texture)
        {
            if (texture.previous != texture.current)
            {
                Assert.IsNotNull(texture.previous);
                GraphicsHelper.DisposeRenderTexture(ref texture.previous);
            }

            Assert.IsNotNull(texture.current);
            GraphicsHelper.DisposeRenderTexture(ref texture.current);
        }

        static GraphicsBuffer CreateBuffer(GraphicsBuffer.Target target, int count, int stride)
        {
            return new GraphicsBuffer(target, count, stride)
            {
                name = nameof(CameraHistoryResources),
            };
        }

        static void ReleaseBuffer(GraphicsBuffer buffer)
        {
            buffer.Release();
        }
    }
}
