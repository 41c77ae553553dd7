/*
 * Pairs Unity engine graphics objects with descriptions for a native graphics layer. Each nested
 * struct keeps the Unity object in `unity` and, in Create, builds `native` once: a description
 * with width, height, dimension, slices, format and mip count, plus a Resource. The Resource holds
 * the engine's native pointer, a zero owner handle, offset 0 and a byte size. For textures the
 * size comes from the mip chain; for buffers it is count times stride. `native` reflects the Unity
 * object only as it was at Create time. The Dispose methods on the buffer and render-texture
 * wrappers release the engine object and reset `native` to default.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{

    public static class NativeUnityResource
    {
        /// <summary>
        /// Shared by the Texture2D, Texture2DArray, Texture3D and GenericTexture wrappers. The size
        /// combines the description's width, height, slices and mips with the source's own
        /// graphicsFormat. For example, a 256x256 RGBA8 texture with one mip and one slice gives
        /// 256*256*4 = 262144 bytes. Flags are always None here, so these textures never carry
        /// AllowWrite; only the RenderTexture path sets it, from enableRandomWrite.
        /// </summary>
        static unsafe NativeGraphics.Resource GetNativeTextureResource(Texture source, in NativeGraphics.TextureDescription desc)
        {
            return new NativeGraphics.Resource
            {
                type = NativeGraphics.ResourceType.Texture,
                handle = new NativeGraphics.ResourceHandle { val = source.GetNativeTexturePtr().ToPointer() },
                flags = NativeGraphics.ResourceFlags.None,
                owner = new NativeGraphics.ResourceMemory
                {
                    handle = new NativeGraphics.ResourceHandle { val = (void*)0 },
                    offset = 0,
                    size = GraphicsFormatUtility.ComputeMipChainSize((int)desc.width, (int)desc.height, (int)desc.depthOrSlice, source.graphicsFormat, (int)desc.mipCount),
                    type = NativeGraphics.MemoryType.Video
                }
            };
        }
        /// <summary>
        /// Holds an engine GraphicsBuffer together with its native view. Create does no validation,
        /// so the result is only meaningful while IsValid holds.
        /// </summary>
        public struct GraphicsBuffer
        {
            public UnityEngine.GraphicsBuffer unity;
            public NativeGraphics.Buffer native;

            public static GraphicsBuffer Create(UnityEngine.GraphicsBuffer source)
            {
                GraphicsBuffer buffer;
                buffer.unity = source;
                buffer.native = GetNativeBuffer(source);
                return buffer;
            }

            /// <summary>
            /// Checks only the engine object, and is false when it is null or Unity reports it
            /// released. `native` is not consulted.
            /// </summary>
            public static bool IsValid(in GraphicsBuffer buffer)
            {
                return buffer.unity != null && buffer.unity.IsValid();
            }

            /// <summary>
            /// Nulling `unity` makes a repeated Dispose skip the engine call. Resetting `native`
            /// removes the released buffer's pointer from the struct.
            /// </summary>
            public static void Dispose(ref GraphicsBuffer buffer)
            {
                if (buffer.unity != null)
                {
                    buffer.unity.Dispose();
                    buffer.unity = null;
                }
                buffer.native = new NativeGraphics.Buffer();
            }

            /// <summary>
            /// Each target flag is tested on its own and OR-ed in, so combined targets map to
            /// combined usages. For example, Vertex|CopyDestination becomes
            /// Vertex|TransferDestination. Structured and Raw both map to Structured. A target with
            /// none of these flags yields None.
            /// </summary>
            static NativeGraphics.BufferUsageFlags GetBufferUsage(UnityEngine.GraphicsBuffer.Target target)
            {
                var bufferUsage = NativeGraphics.BufferUsageFlags.None;
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.Vertex))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.Vertex;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.Index))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.Index;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.IndirectArguments))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.IndirectArguments;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.Structured) ||
                    target.HasFlag(UnityEngine.GraphicsBuffer.Target.Raw))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.Structured;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.CopyDestination))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.TransferDestination;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.CopySource))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.TransferSource;
                }
                if (target.HasFlag(UnityEngine.GraphicsBuffer.Target.Constant))
                {
                    bufferUsage |= NativeGraphics.BufferUsageFlags.Constant;
                }

                return bufferUsage;
            }

            /// <summary>
            /// LockBufferForWrite decides two fields together. Without it the resource gets
            /// AllowWrite and GpuWritable memory; with it, the resource gets no flags and Upload
            /// memory. The size is count times stride: 1024 elements of stride 16 give 16384 bytes.
            /// </summary>
            private static unsafe NativeGraphics.Buffer GetNativeBuffer(UnityEngine.GraphicsBuffer source)
            {
                return new NativeGraphics.Buffer
                {
                    count = (uint)source.count,
                    stride = (uint)source.stride,
                    resource = new NativeGraphics.Resource
                    {
                        type = NativeGraphics.ResourceType.Buffer,
                        flags = (source.usageFlags & UnityEngine.GraphicsBuffer.UsageFlags.LockBufferForWrite) == 0 ? NativeGraphics.ResourceFlags.AllowWrite : NativeGraphics.ResourceFlags.None,
                        handle = new NativeGraphics.ResourceHandle { val = source.GetNativeBufferPtr().ToPointer() },
                        owner = new NativeGraphics.ResourceMemory
                        {
                            handle = new NativeGraphics.ResourceHandle { val = (void*)0 },
                            offset = 0,
                            type = (source.usageFlags & UnityEngine.GraphicsBuffer.UsageFlags.LockBufferForWrite) == 0 ? NativeGraphics.MemoryType.GpuWritable : NativeGraphics.MemoryType.Upload,
                            size = (uint)(source.count * source.stride),
                        }
                    },
                    usage = GetBufferUsage(source.target),
                };
            }
        }

        /// <summary>
        /// Holds an engine RenderTexture together with its native view, whose resource flags follow
        /// enableRandomWrite.
        /// </summary>
        public struct RenderTexture
        {
            public UnityEngine.RenderTexture unity;
            public NativeGraphics.Texture native;

            public static RenderTexture Create(UnityEngine.RenderTexture source)
            {
                RenderTexture texture;
                texture.unity = source;
                texture.native = GetNativeTexture(source);
                return texture;
            }

            /// <summary>
            /// The engine object is released through GraphicsHelper.DisposeRenderTexture, which
            /// receives the field by reference. `native` is then reset to default.
            /// </summary>
            public static void Dispose(ref RenderTexture rt)
            {
                if (rt.unity != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref rt.unity);
                }
                rt.native = new NativeGraphics.Texture();
            }

            /// <summary>
            /// A RenderTexture object that exists but has no GPU resource yet reports false,
            /// because IsCreated is required.
            /// </summary>
            public static bool IsValid(in RenderTexture rt)
            {
                return rt.unity != null && rt.unity.IsCreated();
            }

            /// <summary>
            /// Unknown and Any fall back to Tex2D. Any other value not listed, such as CubeArray or
            /// None, throws NotImplementedException instead of mapping silently.
            /// </summary>
            static NativeGraphics.TextureDimension GetTextureDimension(TextureDimension source)
            {
                NativeGraphics.TextureDimension dimension = NativeGraphics.TextureDimension.Tex2D;
                switch (source)
                {
                    case TextureDimension.Unknown:
                    case TextureDimension.Any:
                    case TextureDimension.Tex2D:
                        dimension = NativeGraphics.TextureDimension.Tex2D;
                        break;
                    case TextureDimension.Tex3D:
                        dimension = NativeGraphics.TextureDimension.Tex3D;
                        break;
                    case TextureDimension.Cube:
                        dimension = NativeGraphics.TextureDimension.TexCube;
                        break;
                    case TextureDimension.Tex2DArray:
                        dimension = NativeGraphics.TextureDimension.Tex2DArray;
                        break;
                    default:
                        throw new NotImplementedException();
                }

                return dimension;
            }

            /// <summary>
            /// Unlike the shared helper, this builds both parts directly from the source.
            /// volumeDepth gives the slice count, and enableRandomWrite gives AllowWrite. Any
            /// source with more than one mip is flagged GenerateMipMaps; a 512x512 target with 10
            /// mips gets that flag and mipCount 10.
            /// </summary>
            private static unsafe NativeGraphics.Texture GetNativeTexture(UnityEngine.RenderTexture source)
            {
                NativeGraphics.Texture desc = default;
                desc.desc = new NativeGraphics.TextureDescription
                {
                    width = (uint)source.width,
                    height = (uint)source.height,
                    dimension = GetTextureDimension(source.dimension),
                    depthOrSlice = (uint)source.volumeDepth,
                    clear = default,
                    flags = source.mipmapCount > 1 ? NativeGraphics.TextureFlags.GenerateMipMaps : NativeGraphics.TextureFlags.None,
                    format = NativeGraphicsHelper.GetTextureFormat(source.graphicsFormat),
                    mipCount = (uint)source.mipmapCount,
                    resourceFlags = NativeGraphics.ResourceFlags.None
                };

                desc.resource = new NativeGraphics.Resource
                {
                    type = NativeGraphics.ResourceType.Texture,
                    handle = new NativeGraphics.ResourceHandle { val = source.GetNativeTexturePtr().ToPointer() },
                    flags = source.enableRandomWrite ? NativeGraphics.ResourceFlags.AllowWrite : NativeGraphics.ResourceFlags.None,
                    owner = new NativeGraphics.ResourceMemory
                    {
                        handle = new NativeGraphics.ResourceHandle { val = (void*)0 },
                        offset = 0,
                        size = GraphicsFormatUtility.ComputeMipChainSize(source.width, source.height, source.volumeDepth, source.graphicsFormat, source.mipmapCount),
                        type = NativeGraphics.MemoryType.Video
                    }
                };

                return desc;
            }
        }

        /// <summary>
        /// Wraps an engine Texture2D; the native slice count is always 1.
        /// </summary>
        public struct Texture2D
        {
            public UnityEngine.Texture2D unity;
            public NativeGraphics.Texture native;

            public static Texture2D Create(UnityEngine.Texture2D source)
            {
                Texture2D texture;
                texture.unity = source;
                texture.native = GetNativeTexture2D(source);
                return texture;
            }

            /// <summary>
            /// Public so callers can get a description without touching the texture's native
            /// pointer.
            /// </summary>
            public static NativeGraphics.TextureDescription GetNativeTex2DDescription(UnityEngine.Texture2D source)
            {
                NativeGraphics.TextureDescription desc = new NativeGraphics.TextureDescription
                {
                    width = (uint)source.width,
                    height = (uint)source.height,
                    dimension = NativeGraphics.TextureDimension.Tex2D,
                    depthOrSlice = 1,
                    clear = default,
                    flags = source.mipmapCount > 1 ? NativeGraphics.TextureFlags.GenerateMipMaps : NativeGraphics.TextureFlags.None,
                    format = NativeGraphicsHelper.GetTextureFormat(source.graphicsFormat),
                    mipCount = (uint)source.mipmapCount,
                    resourceFlags = NativeGraphics.ResourceFlags.None
                };

                return desc;
            }

            /// <summary>
            /// The description is filled in before the resource because GetNativeTextureResource
            /// reads its sizes.
            /// </summary>
            private static unsafe NativeGraphics.Texture GetNativeTexture2D(UnityEngine.Texture2D source)
            {
                NativeGraphics.Texture desc = default;
                desc.desc = GetNativeTex2DDescription(source);
                desc.resource = NativeUnityResource.GetNativeTextureResource(source, in desc.desc);
                return desc;
            }
        }

        /// <summary>
        /// Wraps an engine Texture2DArray, whose depth becomes the native slice count.
        /// </summary>
        public struct Texture2DArray
        {
            public UnityEngine.Texture2DArray unity;
            public NativeGraphics.Texture native;

            public static Texture2DArray Create(UnityEngine.Texture2DArray source)
            {
                Texture2DArray texture;
                texture.unity = source;
                texture.native = GetNativeTexture2DArray(source);
                return texture;
            }

            /// <summary>
            /// depthOrSlice takes the array's layer count, so the resource size covers every layer.
            /// </summary>
            public static NativeGraphics.TextureDescription GetNativeTexture2DArrayDescription(UnityEngine.Texture2DArray source)
            {
                NativeGraphics.TextureDescription desc = new NativeGraphics.TextureDescription
                {
                    width = (uint)source.width,
                    height = (uint)source.height,
                    dimension = NativeGraphics.TextureDimension.Tex2DArray,
                    depthOrSlice = (uint)source.depth,
                    clear = default,
                    flags = source.mipmapCount > 1 ? NativeGraphics.TextureFlags.GenerateMipMaps : NativeGraphics.TextureFlags.None,
                    format = NativeGraphicsHelper.GetTextureFormat(source.graphicsFormat),
                    mipCount = (uint)source.mipmapCount,
                    resourceFlags = NativeGraphics.ResourceFlags.None
                };

                return desc;
            }

            /// <summary>
            /// Description first, then the resource sized from it, in the same order as the
            /// Texture2D wrapper.
            /// </summary>
            private static unsafe NativeGraphics.Texture GetNativeTexture2DArray(UnityEngine.Texture2DArray source)
            {
                NativeGraphics.Texture desc = default;
                desc.desc = GetNativeTexture2DArrayDescription(source);
                desc.resource = NativeUnityResource.GetNativeTextureResource(source, in desc.desc);
                return desc;
            }
        }

        /// <summary>
        /// Wraps an engine Texture3D, whose depth becomes the native volume depth.
        /// </summary>
        public struct Texture3D
        {
            public UnityEngine.Texture3D unity;
            public NativeGraphics.Texture native;

            public static Texture3D Create(UnityEngine.Texture3D source)
            {
                Texture3D texture;
                texture.unity = source;
                texture.native = GetNativeTexture3D(source);
                return texture;
            }

            /// <summary>
            /// depthOrSlice holds volume depth here. A 64x64x64 volume gives 64, so the mip-chain
            /// size counts all 64 slices.
            /// </summary>
            public static NativeGraphics.TextureDescription GetNativeTexture3DDescription(UnityEngine.Texture3D source)
            {
                NativeGraphics.TextureDescription desc = new NativeGraphics.TextureDescription
                {
                    width = (uint)source.width,
                    height = (uint)source.height,
                    dimension = NativeGraphics.TextureDimension.Tex3D,
                    depthOrSlice = (uint)source.depth,
                    clear = default,
                    flags = source.mipmapCount > 1 ? NativeGraphics.TextureFlags.GenerateMipMaps : NativeGraphics.TextureFlags.None,
                    format = NativeGraphicsHelper.GetTextureFormat(source.graphicsFormat),
                    mipCount = (uint)source.mipmapCount,
                    resourceFlags = NativeGraphics.ResourceFlags.None
                };

                return desc;
            }

            private static unsafe NativeGraphics.Texture GetNativeTexture3D(UnityEngine.Texture3D source)
            {
                NativeGraphics.Texture desc = default;
                desc.desc = GetNativeTexture3DDescription(source);
                desc.resource = NativeUnityResource.GetNativeTextureResource(source, in desc.desc);
                return desc;
            }
        }

        /// <summary>
        /// Accepts any engine Texture and works out its slice count from its dimension at Create
        /// time.
        /// </summary>
        public struct GenericTexture
        {
            public UnityEngine.Texture unity;
            public NativeGraphics.Texture native;

            public static GenericTexture Create(UnityEngine.Texture source)
            {
                GenericTexture texture;
                texture.unity = source;
                texture.native = GetNativeTexture(source);
                return texture;
            }

            /// <summary>
            /// Only null is checked. A released render texture still counts as valid here, unlike
            /// RenderTexture.IsValid.
            /// </summary>
            public static bool IsValid(in GenericTexture texture)
            {
                return texture.unity != null;
            }

            /// <summary>
            /// depthOrSlice stays 1 for plain 2D and any dimension not listed. The dimension is
            /// mapped through NativeGraphicsHelper.GetTextureDimension, not the RenderTexture
            /// wrapper's own switch.
            /// </summary>
            public static NativeGraphics.TextureDescription GetNativeGenericTexDescription(UnityEngine.Texture source)
            {
                uint depthOrSlice = 1;
                switch (source.dimension)
                {
                    case TextureDimension.Tex2DArray:
                        // Render textures report their volume depth; for other textures the casts
                        // depend on dimension matching the concrete engine type and throw if they differ.
                        depthOrSlice = source is UnityEngine.RenderTexture rtArray ? (uint)rtArray.volumeDepth : (uint)((UnityEngine.Texture2DArray)source).depth;
                        break;
                    case TextureDimension.Tex3D:
                        depthOrSlice = source is UnityEngine.RenderTexture rtVolume ? (uint)rtVolume.volumeDepth : (uint)((UnityEngine.Texture3D)source).depth;
                        break;
                    // A cube is described as six slices, one per face, so its size counts six
                    // faces.
                    case TextureDimension.Cube:
                        depthOrSlice = 6;
                        break;
                }

                NativeGraphics.TextureDescription desc = new NativeGraphics.TextureDescription
                {
                    width = (uint)source.width,
                    height = (uint)source.height,
                    dimension = NativeGraphicsHelper.GetTextureDimension(source.dimension),
                    depthOrSlice = depthOrSlice,
                    clear = default,
                    flags = source.mipmapCount > 1 ? NativeGraphics.TextureFlags.GenerateMipMaps : NativeGraphics.TextureFlags.None,
                    format = NativeGraphicsHelper.GetTextureFormat(source.graphicsFormat),
                    mipCount = (uint)source.mipmapCount,
                    resourceFlags = NativeGraphics.ResourceFlags.None
                };

                return desc;
            }

            /// <summary>
            /// Shares GetNativeTextureResource with the typed wrappers, so resource flags stay None
            /// even for render textures that allow random write.
            /// </summary>
            private static unsafe NativeGraphics.Texture GetNativeTexture(UnityEngine.Texture source)
            {
                NativeGraphics.Texture desc = default;
                desc.desc = GetNativeGenericTexDescription(source);
                desc.resource = NativeUnityResource.GetNativeTextureResource(source, in desc.desc);
                return desc;
            }
        }
    }
}
