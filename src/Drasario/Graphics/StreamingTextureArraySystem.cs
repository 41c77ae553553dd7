using Unity.Mathematics;
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using AOT;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Burst;
using Object = UnityEngine.Object;

namespace Drasario.Graphics
{
    // System holding all the data for a texture array streaming system
    public struct StreamingTextureArraySystem
    {
        // Texture arrays descriptions (indexed by format)
        public TextureArrayDescription[] textureArrayDescs;
        // Texture arrays (indexed by format)
        public TextureArray[] textureArrays;
        // Texture descriptions (indexed by instance)
        public GraphicsBindlessTextureDescription[] textures;

        /// <summary>
        /// Holds one request per texture instance, sized to the texture count in Create; every
        /// packed description is submitted here once at creation.
        /// </summary>
        public ResourceRequestContainer<GraphicsBindlessTextureDescription> requests;

        // Log 2 of the ansio level
        public float anisoLog2;

        // Command buffer used to upload textures into the arrays
        private CommandBuffer uploadCommandBuffer;

        // Texture array
        public struct TextureArray
        {
            /// <summary>
            /// Next slice to hand out; after Create it equals the array's sliceCount, since every
            /// texture takes exactly one slice.
            /// </summary>
            public int firstFreeSlice;
            public Texture2DArray texture;
        }

        // Texture array description
        public struct TextureArrayDescription
        {
            // Maximal dimensions
            public int width;
            public int height;
            public int mipCount;

            // Texture constant
            public GraphicsFormat format;
            public TextureWrapMode wrapMode;
            public FilterMode filterMode;

            // Anisotropic level
            public uint anisoLevel;

            // How many slices
            public int sliceCount;

            /// <summary>
            /// Upper bound passed to TextureHelper.ComputeClampTexture, so width, height and mip
            /// count of the array never exceed what this clamp allows.
            /// </summary>
            public uint maxSize;
        }

        // Description of a texture's state
        public struct TextureDescription
        {
            /// <summary>
            /// Asset identity and handle are copied unchanged into the bindless description.
            /// </summary>
            public AssetGUID guid;
            public GraphicsBindlessTextureHandle handle;
            public int width;
            public int height;
            public int mipCount;

            /// <summary>
            /// Index into the format arrays, not a slice; it must be below formats.Length or the
            /// lookup into textureArrayDescs throws.
            /// </summary>
            public uint arrayIndex;
        }

        // Create the texture streaming system from texture's definitions
        public static StreamingTextureArraySystem Create(in StreamingTextureArraySettings settings, StreamingTextureArrayPhysicalDescription[] formats, TextureDescription[] textures)
        {
            // Every field is assigned below before the struct is returned, which the compiler
            // requires for a local struct.
            StreamingTextureArraySystem streamingSystem;

            // Allocate all the arrays
            streamingSystem.textureArrays = new TextureArray[formats.Length];
            streamingSystem.textureArrayDescs = new TextureArrayDescription[formats.Length];
            streamingSystem.textures = new GraphicsBindlessTextureDescription[textures.Length];
            // Sized from textures.Length so each texture can launch one request without growing
            // the container.
            streamingSystem.requests = ResourceRequestContainer<GraphicsBindlessTextureDescription>.Create((uint)textures.Length);

            // Compute the log for the anisotropic filtering
            streamingSystem.anisoLog2 = math.log2(settings.anisoLevel);

            // A single reused buffer, so uploads record, execute and clear it one at a time.
            streamingSystem.uploadCommandBuffer = new CommandBuffer { name = "Static Textures Upload Buffer" };
            // First we need to initialize the format array
            for (int i = 0; i < formats.Length; ++i)
            {
                // Taken by ref only to avoid copying the struct; formats is not modified.
                ref var format = ref formats[i];

                // Create the description
                streamingSystem.textureArrayDescs[i] = new TextureArrayDescription
                {
                    format = GraphicsFormatUtility.GetGraphicsFormat(format.format.format, format.format.srgb),
                    width = 0,
                    height = 0,
                    mipCount = 0,
                    sliceCount = 0,
                    filterMode = format.filterMode,
                    wrapMode = format.wrapMode,
                    anisoLevel = settings.anisoLevel,
                    maxSize = format.maxSize
                };
            }

            // Next we need to iterate all textures to find, for every format the maximal dimensions and how many slices are required
            for (int i = 0; i < textures.Length; ++i)
            {
                TextureDescription textureDescription = textures[i];

                // Fetch the current array description for this texture
                uint formatIndex = textureDescription.arrayIndex;
                // Taken by ref so the max dimensions and slice count accumulate in place across
                // textures sharing a format.
                ref TextureArrayDescription arrayDescription = ref streamingSystem.textureArrayDescs[formatIndex];

                // Increase the buffer size if necessary for each dimension
                int w = Mathf.Max(arrayDescription.width, textureDescription.width);
                int h = Mathf.Max(arrayDescription.height, textureDescription.height);
                int m = Mathf.Max(arrayDescription.mipCount, textureDescription.mipCount);

                // The clamp runs on the running maximum, so the array dimensions are the largest
                // clamped size among its textures.
                TextureHelper.ComputeClampTexture((int)arrayDescription.maxSize, ref w, ref h, ref m);

                // Write the values back
                arrayDescription.width = w;
                arrayDescription.height = h;
                arrayDescription.mipCount = m;

                // One more slice to store
                arrayDescription.sliceCount++;
            }

            // Let's create every texture array accross the formats
            for (int i = 0; i < formats.Length; ++i)
            {
                // If there is at least one texture in the array
                if (streamingSystem.textureArrayDescs[i].sliceCount > 0)
                {
                    // Formats with no textures keep a default TextureArray whose texture is null,
                    // which Dispose skips.
                    streamingSystem.textureArrays[i] = new TextureArray
                    {
                        firstFreeSlice = 0, // No element has been inserted at this point
                        texture = CreateTextureArray(streamingSystem.textureArrayDescs[i])
                    };
                }
            }

            // Now we can pack all the texture ids in their relevant formats and allocate them
            for (int i = 0; i < textures.Length; ++i)
            {
                // Fetch the texture description
                TextureDescription textureDescription = textures[i];

                // Fetch the texture array that we will be using
                uint formatIndex = textureDescription.arrayIndex;
                ref TextureArrayDescription arrayDescription = ref streamingSystem.textureArrayDescs[formatIndex];

                // Fetch the slice an increment it
                int slice = streamingSystem.textureArrays[formatIndex].firstFreeSlice++;

                // Config at this point
                int width = textureDescription.width;
                int height = textureDescription.height;
                int mipCount = textureDescription.mipCount;

                // The texture is clamped by the same rule as its array, so its mip count is
                // comparable to the array's.
                TextureHelper.ComputeClampTexture((int)arrayDescription.maxSize, ref width, ref height, ref mipCount);
                // How many top mips the texture skips inside the array, e.g. array mipCount 11 and
                // texture mipCount 9 give a bias of 2.
                int mipBias = arrayDescription.mipCount - mipCount;
                // Pack and write the texture description
                GraphicsBindlessTextureDescription description = new GraphicsBindlessTextureDescription
                {
                    guid = textureDescription.guid,
                    handle = textureDescription.handle,
                    texture = GraphicsBindlessTexture.Pack(formatIndex, (uint)slice, mipBias)
                };
                streamingSystem.textures[i] = description;
                // Each description is submitted as a load request right after its slot is
                // assigned.
                ResourceRequestContainer<GraphicsBindlessTextureDescription>.TryLaunchRequest(ref streamingSystem.requests, description);
            }
            return streamingSystem;
        }

        /// <summary>
        /// Safe to call on a default system: a null textureArrays means Create never ran, and
        /// nothing is released.
        /// </summary>
        public static void Dispose(ref StreamingTextureArraySystem system)
        {
            if (system.textureArrays == null) return;
            ResourceRequestContainer<GraphicsBindlessTextureDescription>.Dispose(ref system.requests);

            for (int i = 0; i < system.textureArrays.Length; ++i )
            {
                var array = system.textureArrays[i];
                if (array.texture != null)
                {
                    // Destroy is deferred and only allowed in play mode; outside it
                    // DestroyImmediate is needed to free the texture.
                    if (Application.isPlaying)
                        GameObject.Destroy(array.texture);
                    else
                        GameObject.DestroyImmediate(array.texture);
                }
            }
            if (system.uploadCommandBuffer != null)
            {
                system.uploadCommandBuffer.Dispose();
                system.uploadCommandBuffer = null;
            }
        }

        // Function that takes a Bindless Texture handle and returns the Texture2DArray and the slice to bind to a given property
        public static Texture2DArray GetTexture(in StreamingTextureArraySystem system, GraphicsBindlessTexture texture, out uint slice)
        {
            // The mip bias is unpacked but unused; only the format index and slice are needed to
            // bind.
            GraphicsBindlessTexture.Unpack(texture, out uint format, out slice, out int mipBias);
            return system.textureArrays[(int)format].texture;
        }

        // Function that copies a source texture into the slice of the texture array given by a Bindless Texture handle
        public static void UploadTexture(in StreamingTextureArraySystem system, Texture sourceTexture, GraphicsBindlessTexture texture)
        {
            // Just be safe for now
            if (sourceTexture == null)
                sourceTexture = Texture2D.whiteTexture;

            // Fetch the target slice and texture
            GraphicsBindlessTexture.Unpack(texture, out uint format, out uint slice, out int mipBias);
            var targetTexture = system.textureArrays[(int)format].texture;

            // Records the copy into the shared buffer; it is executed immediately and cleared so
            // the next upload starts empty.
            TextureHelper.UploadTextureToArray(system.uploadCommandBuffer, sourceTexture, targetTexture, slice);
            // Let's push the command into the texture
            UnityEngine.Graphics.ExecuteCommandBuffer(system.uploadCommandBuffer);
            system.uploadCommandBuffer.Clear();
        }

        // Function used to create a 2D texture array from its description
        private static Texture2DArray CreateTextureArray(in TextureArrayDescription desc)
        {
            // Pixels stay uninitialised because each slice is filled later by UploadTexture.
            var array = new Texture2DArray(desc.width, desc.height, desc.sliceCount, desc.format,
                TextureCreationFlags.DontInitializePixels | TextureCreationFlags.MipChain, desc.mipCount)
            {
                filterMode = desc.filterMode,
                wrapMode = desc.wrapMode,
                anisoLevel = (int)desc.anisoLevel
            };
            return array;
        }
    }
}
