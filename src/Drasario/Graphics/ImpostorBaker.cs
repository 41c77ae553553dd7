/*
 * Bakes a target object into impostor texture atlases. A camera renders the object from a grid of
 * view directions into several render targets at once, and the results are converted, dilated,
 * downsampled and optionally saved as PNG files. ComputeAlphaFilledRatio is a separate pre-pass:
 * it renders the views into a single cell, measures how much of the alpha texture is covered and
 * rewrites the description's size and radius, so it must run before Bake to affect the framing.
 * Bake draws with the camera right away, but it records conversion, dilation and downsampling into
 * one command buffer that runs only at the end. Its results go into caller-owned output render
 * textures, which are reused when their size and format still match. SaveTexturesToDisk reads
 * those textures back through a cached array of Texture2D objects, and each texture setting index
 * matches the same index in the drawn, intermediate, output and saved arrays.
 */
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Graphics
{
    public static class ImpostorBaker
    {
        /// <summary>
        /// Shader property IDs are looked up once here, so the blit and dilation steps below can
        /// use integer IDs instead of strings.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int MainTexture = Shader.PropertyToID("_MainTex");
            public static readonly int MaskTexture = Shader.PropertyToID("_MaskTex");
            public static readonly int Viewport = Shader.PropertyToID("_Viewport");
        }

        /// <summary>
        /// Pass indices on the dilation material. Pass 1 is used for a texture whose dilateAlpha
        /// flag is set, and always for growing the mask itself. Pass 0 is used otherwise.
        /// </summary>
        private static class Pass
        {
            public static readonly int DilateRGB = 0;
            public static readonly int DilateRGBA = 1;
        }

        /// <summary>
        /// Names for the two temporary render textures used by Dilate. The same two names are
        /// requested and released on every Dilate call, each time with that call's descriptor.
        /// </summary>
        private static class RenderTextureNameID
        {
            public static readonly int Dilation = Shader.PropertyToID("_Dilation_RT");
            public static readonly int TempSwap = Shader.PropertyToID("_TempSwap_RT");
        }

        /// <summary>
        /// Keyword set on the dilation material when the alpha mask is a single-channel texture
        /// rather than the alpha channel of a four-channel one.
        /// </summary>
        private static class Keywords
        {
            public static readonly string DilationUseSingleChannelAlphaMask = "DRASARIO_DILATION_USE_SINGLE_CHANNEL_ALPHA_MASK";
        }

        /// <summary>
        /// Serializable bundle of all baking options. The derived properties turn the impostor type
        /// into grid and atlas dimensions.
        /// </summary>
        [System.Serializable]
        public struct ImpostorBakerSettings
        {
            public ImpostorSettings impostor;

            public ImpostorDilationSettings dilation;

            public ImpostorTextureGroupSettings textureGroup;

            public ImpostorTextureSettings[] textures;

            /// <summary>
            /// Columns: gridSize for every type except Spherical, which draws only one view.
            /// </summary>
            public int GridSizeX => impostor.type != ImpostorType.Spherical
                ? impostor.gridSize
                : 1
            ;

            /// <summary>
            /// Rows: 1 for Spherical and Horizontal, gridSize for the other types.
            /// </summary>
            public int GridSizeY => impostor.type == ImpostorType.Spherical || impostor.type == ImpostorType.Horizontal
                ? 1
                : impostor.gridSize
            ;

            public int SourceTextureSize => textureGroup.size;

            /// <summary>
            /// A Horizontal atlas is one row of cells, so its height is the width divided by the
            /// grid size. For example, size 2048 with gridSize 8 gives a 2048x256 atlas of
            /// 256-pixel cells. This is integer division, so 2048 / 6 gives 341, which CanBake
            /// later rejects because it is not a power of two.
            /// </summary>
            public int TextureHeight => impostor.type != ImpostorType.Horizontal
                ? textureGroup.size
                : textureGroup.size / impostor.gridSize
            ;
        }

        /// <summary>
        /// Holds the full-size draw targets from Draw. Bake disposes them only after its command
        /// buffer, which reads from them, has executed.
        /// </summary>
        private struct DrawingResults
        {
            public RenderTexture[] colorTextures;

            public RenderTexture depthTexture;

            /// <summary>
            /// Skips null entries, so a result that was only partly filled can still be disposed.
            /// </summary>
            public void Dispose()
            {
                if (colorTextures != null)
                {
                    for (int i = 0; i < colorTextures.Length; ++i)
                    {
                        if (colorTextures[i] != null)
                        {
                            GraphicsHelper.DisposeRenderTexture(ref colorTextures[i]);
                        }
                    }
                }

                if (depthTexture != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref depthTexture);
                }
            }
        }

        /// <summary>
        /// One intermediate temporary render texture in Bake. It stores the descriptor, the integer
        /// name the command buffer allocates it under, an identifier built from that name, and the
        /// resolution it is later downsampled to.
        /// </summary>
        private struct ImpostorTexture
        {
            public RenderTextureDescriptor desc;
            public int name;
            public RenderTargetIdentifier identifier;
            public ImpostorTextureResolution resolution;

            public static ImpostorTexture Create(RenderTextureDescriptor desc, int name, ImpostorTextureResolution resolution)
            {
                return new ImpostorTexture
                {
                    desc = desc,
                    name = name,
                    resolution = resolution,
                    identifier = new RenderTargetIdentifier(name)
                };
            }
        }

        /// <summary>
        /// Input shared by ComputeAlphaFilledRatio and Bake. Rendering is centred on target +
        /// offset. Bake reads only size.radius, while ComputeAlphaFilledRatio overwrites size as a
        /// whole.
        /// </summary>
        public struct ImpostorBakerDescription
        {
            public Camera camera;
            public Vector3 target;
            public Vector3 offset;
            public ImpostorSize size;
        }

        /// <summary>
        /// iterationCount is the number of dilation steps Dilate records per texture; 0 skips
        /// dilation. The shader is turned into a new material in Bake.
        /// </summary>
        [System.Serializable]
        public struct ImpostorDilationSettings
        {
            public int iterationCount;

            public Shader shader;
        }

        /// <summary>
        /// SaveTexturesToDisk combines these into paths of the form
        /// textureAtlasesPath/textureNamePrefix_name.png.
        /// </summary>
        public struct ImpostorSaveDescription
        {
            public string textureNamePrefix;
            public string textureAtlasesPath;
        }

        [System.Serializable]
        public struct ImpostorSettings
        {
            public ImpostorType type;
            public int gridSize;
        }

        /// <summary>
        /// radius is the world-space half extent used to frame the object. ComputeAlphaFilledRatio
        /// writes size as the covered extents scaled so that their larger component is exactly 1.
        /// </summary>
        public struct ImpostorSize
        {
            public Vector2 size;
            public float radius;
        }

        /// <summary>
        /// size is the atlas width in pixels, and also its height except for Horizontal. msaa
        /// applies only to Bake's draw targets. alphaTextureIndex selects which entry of textures
        /// supplies the coverage mask.
        /// </summary>
        [System.Serializable]
        public struct ImpostorTextureGroupSettings
        {
            public int size;
            public int msaa;
            public bool useMipMaps;
            public int alphaTextureIndex;
        }

        /// <summary>
        /// type selects a single-channel or four-channel format in both the render and save paths.
        /// resolution goes to ImpostorHelper.GetTextureSize to get the output size. dilateAlpha
        /// selects the dilation pass for this texture.
        /// </summary>
        [System.Serializable]
        public struct ImpostorTextureSettings
        {
            public string name;
            public string propertyName;
            public ImpostorTextureResolution resolution;
            public ImpostorTextureType type;
            public bool sRGB;
            public bool dilateAlpha;
        }

        /// <summary>
        /// Also decides where coverage is read from: the red channel for SingleChannel, the alpha
        /// channel for FourChannels.
        /// </summary>
        public enum ImpostorTextureType
        {
            SingleChannel = 0,
            FourChannels = 1,
        }

        /// <summary>
        /// Renders the alpha texture's views into a single cell, finds the bounding box of pixels
        /// with non-zero coverage, and rewrites description.size so the framing fits that box plus
        /// a 4-pixel margin. It creates and frees its own render textures. It changes the camera's
        /// projection mode, clip planes, pixel rect and matrices, and leaves them set; only its
        /// target texture is reset.
        /// </summary>
        public static void ComputeAlphaFilledRatio(ref ImpostorBakerDescription description, ImpostorBakerSettings settings)
        {
            int gridSizeX = settings.GridSizeX;
            int gridSizeY = settings.GridSizeY;
            ImpostorType type = settings.impostor.type;
            int sourceTextureSize = settings.textureGroup.size;
            int sourceTextureHeight = settings.TextureHeight;
            ImpostorTextureSettings[] textureSettings = settings.textures;
            ImpostorTextureGroupSettings groupSettings = settings.textureGroup;
            Vector3 target = description.target;
            Vector3 offset = description.offset;
            float radius = description.size.radius;
            Camera camera = description.camera;
            // Size of one grid cell; for example, a 2048 atlas with an 8x8 grid gives 256x256.
            Vector2 drawTextureSize = new Vector2((float)sourceTextureSize / (float)gridSizeX, (float)sourceTextureHeight / (float)gridSizeY);

            // Backup.
            RenderTexture previousTarget = RenderTexture.active;

            // Create textures.
            RenderBuffer[] colorBuffers = new RenderBuffer[textureSettings.Length];
            RenderTexture[] colorTextures = new RenderTexture[textureSettings.Length];
            RenderTargetIdentifier[] colorIdentifiers = new RenderTargetIdentifier[textureSettings.Length];

            for (int i = 0; i < textureSettings.Length; ++i)
            {
                RenderTextureFormat format = RenderTextureFormat.ARGB32;
                // The cell width is used for both sides. For every type the cell is square when
                // size divides evenly by gridSize, for example Horizontal 2048 / 8 gives 256 by
                // 256. These targets are ARGB32 with no MSAA and no mips, whatever the texture
                // type.
                RenderTextureDescriptor colorDesc = CreateTextureDescription((int)drawTextureSize.x, (int)drawTextureSize.x, false, format, false);
                colorTextures[i] = new RenderTexture(colorDesc);
                colorTextures[i].name = $"ImpostorColorRT_{i}";
                colorBuffers[i] = colorTextures[i].colorBuffer;
                colorIdentifiers[i] = new RenderTargetIdentifier(colorTextures[i]);
            }

            // The depth target matches the colour targets in size and uses a single sample.
            RenderTexture depthTexture = new RenderTexture(CreateDepthDescription((int)drawTextureSize.x, (int)drawTextureSize.x, false, 1));
            depthTexture.name = "ImpostorDepthRT";
            RenderTargetIdentifier depthIdentifier = new RenderTargetIdentifier(depthTexture);

            // Clear textures.
            CommandBuffer commandBuffer = new CommandBuffer();
            // Clears all colour targets and the depth target to transparent black before any view
            // is drawn. This way, pixels that no view touches read back with zero coverage and are
            // skipped by the scan below.
            commandBuffer.SetRenderTarget(colorIdentifiers, depthIdentifier);
            commandBuffer.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
            UnityEngine.Graphics.ExecuteCommandBuffer(commandBuffer);
            commandBuffer.Release();

            // Setup the baking camera.
            camera.SetTargetBuffers(colorBuffers, depthTexture.depthBuffer);

            // Draw.
            ImpostorTextureType textureType = textureSettings[groupSettings.alphaTextureIndex].type;
            RenderTexture currentRenderTexture = colorTextures[groupSettings.alphaTextureIndex];
            // The explicit view and projection matrices set for each cell below are the ones used
            // for rendering. These fields give orthographic framing of half-size radius with depth
            // from 0 to twice the radius.
            camera.orthographic = true;
            camera.nearClipPlane = 0.0f;
            camera.farClipPlane = radius * 2.0f;
            camera.orthographicSize = radius;

            // Compute pixel rect.
            camera.pixelRect = new Rect(Vector2.zero, drawTextureSize);

            // Loops over the same directions as Draw, but every view goes into the same cell-sized
            // rectangle at the origin instead of its own atlas cell.
            for (int y = 0; y < gridSizeY; ++y)
            {
                for (int x = 0; x < gridSizeX; ++x)
                {
                    // Maps the cell index to the range 0 to 1, including both ends. The x == 0
                    // check avoids dividing by gridSize - 1 = 0 when an axis has a single cell.
                    // With gridSize 8: x = 0 gives 0, x = 3 gives 3/7 ≈ 0.43, and x = 7 gives 1.
                    Vector2 cellUV =
                        new Vector2(
                            x == 0 ? 0.0f : (float)x / (float)(gridSizeX - 1),
                            y == 0 ? 0.0f : (float)y / (float)(gridSizeY - 1)
                        );
                    Vector3 direction = Vector3.zero;

                    // Calculate direction.
                    if (type == ImpostorType.HemiOctahedron)
                    {
                        direction = ImpostorHelper.UVToHemiOctahedron(cellUV);
                    }
                    else if (type == ImpostorType.Octahedron)
                    {
                        direction = ImpostorHelper.UVToOctahedron(cellUV);
                    }
                    else if (type == ImpostorType.Horizontal)
                    {
                        // Horizontal replaces the mapping with x / gridSizeX, so the values stop
                        // short of 1. With 8 cells they are 0, 0.125 … 0.875.
                        cellUV = new Vector2((float)x / (float)gridSizeX, 0.0f);
                        direction = ImpostorHelper.UVToHorizontal(cellUV);
                    }
                    else if (type == ImpostorType.Spherical)
                    {
                        // Spherical has a single cell, viewed along Vector3.up.
                        direction = Vector3.up;
                    }

                    // The helper's direction has its second and third components swapped before
                    // the camera is built.
                    Vector3 convertedDirection = new Vector3(direction.x, direction.z, direction.y);

                    // Describe the orthograhic camera.
                    ImpostorCamera impostorCamera = new ImpostorCamera(radius, target + offset, convertedDirection);

                    // Setup view matrix.
                    camera.worldToCameraMatrix = impostorCamera.View;

                    // Setup projection matrix.
                    camera.projectionMatrix = impostorCamera.Proj;

                    // Render!
                    camera.Render();
                }
            }

            // Restore.
            camera.targetTexture = null;

            // Read pixel data.
            Texture2D minMaxTexture = new Texture2D((int)drawTextureSize.x, (int)drawTextureSize.y, TextureFormat.ARGB32, false);
            minMaxTexture.name = "ImpostorMinMaxTex";
            // ReadPixels reads from RenderTexture.active, so the alpha target is made active
            // first. The previous active texture is put back once the pixels are copied out.
            RenderTexture.active = currentRenderTexture;
            minMaxTexture.ReadPixels(new Rect(0, 0, (int)drawTextureSize.x, (int)drawTextureSize.y), 0, 0);
            minMaxTexture.Apply();

            // Find min and max.
            Color32[] pixelData = minMaxTexture.GetPixels32();

            // Destroy.
            Object.DestroyImmediate(minMaxTexture, true);

            // Restore.
            RenderTexture.active = previousTarget;

            // Process pixel data.
            Vector2 minPixel = Vector2.one * drawTextureSize;
            // min starts at the cell size and max at zero, so the first covered pixel sets both.
            // If no pixel is covered they stay that way, and each extent below becomes half a
            // cell, for example 128 for a 256 cell, or 132 after padding.
            Vector2 maxPixel = Vector2.zero;
            int textureWidth = (int)drawTextureSize.x;

            // GetPixels32 returns rows one after another, so i % width is the column and i / width
            // is the row.
            for (int i = 0; i < pixelData.Length; ++i)
            {
                // Any non-zero value counts as covered.
                byte alpha = textureType == ImpostorTextureType.FourChannels ? pixelData[i].a : pixelData[i].r;

                if (alpha != 0)
                {
                    float x = (float)(i % textureWidth);
                    float y = (float)(i / textureWidth);

                    minPixel.x = Mathf.Min(minPixel.x, x);
                    minPixel.y = Mathf.Min(minPixel.y, y);
                    maxPixel.x = Mathf.Max(maxPixel.x, x);
                    maxPixel.y = Mathf.Max(maxPixel.y, y);
                }
            }

            // Calculate size and radius.
            Vector2 center = Vector2.one * drawTextureSize * 0.5f;
            // The half-extent is measured from the cell centre to whichever covered edge is
            // farther, so the framing stays centred on the target. For example, covered columns 60
            // to 180 in a 256 cell give max(68, 52) = 68.
            float sizeX = Mathf.Max(Mathf.Abs(center.x - minPixel.x), Mathf.Abs(maxPixel.x - center.x));
            float sizeY = Mathf.Max(Mathf.Abs(center.y - minPixel.y), Mathf.Abs(maxPixel.y - center.y));

            // Padding.
            sizeX += 4.0f;
            sizeY += 4.0f;

            // Converts the padded half-extents to fractions of the cell: 68 + 4 = 72 gives 144 /
            // 256 = 0.5625. Dividing by the larger fraction makes the larger component 1, and
            // scaling the radius by it tightens the framing, or widens it when the fraction is
            // above 1. For example, fractions 0.5625 and 0.75 give size (0.75, 1) and radius ×
            // 0.75.
            Vector2 newSize = new Vector2(sizeX * 2.0f / drawTextureSize.x, sizeY * 2.0f / drawTextureSize.y);
            float newRadius = Mathf.Max(newSize.x, newSize.y);

            description.size = new ImpostorSize
            {
                size = newSize / newRadius,
                radius = radius * newRadius
            };

            // Cleanup.
            for (int i = 0; i < textureSettings.Length; ++i)
            {
                // Frees the temporary colour and depth targets created at the start of this
                // method.
                GraphicsHelper.DisposeRenderTexture(ref colorTextures[i]);
            }

            GraphicsHelper.DisposeRenderTexture(ref depthTexture);
        }

        /// <summary>
        /// Renders the atlases, then records conversion, dilation and downsampling into one command
        /// buffer and executes it, writing one output render texture per texture setting. It
        /// returns false without drawing if the material or texture sizes fail CanBake, or if
        /// outputRenderTextures is shorter than the settings array. Null or mismatched output
        /// entries are replaced, and the caller keeps ownership of them.
        /// </summary>
        public static bool Bake(ImpostorBakerDescription description, ImpostorBakerSettings settings, ref RenderTexture[] outputRenderTextures)
        {
            // Prepare.
            Camera camera = description.camera;
            Vector3 target = description.target;
            Vector3 offset = description.offset;
            float radius = description.size.radius;
            ImpostorType type = settings.impostor.type;
            int gridSizeX = settings.GridSizeX;
            int gridSizeY = settings.GridSizeY;
            int sourceTextureWidth = settings.textureGroup.size;
            int sourceTextureHeight = settings.TextureHeight;
            ImpostorTextureSettings[] textureSettings = settings.textures;
            int msaa = settings.textureGroup.msaa;
            // The material is created before the checks, so CanBake can test it together with the
            // texture sizes.
            Material dilationMaterial = new Material(settings.dilation.shader);
            int dilationIterations = settings.dilation.iterationCount;
            bool mipmaps = settings.textureGroup.useMipMaps;

            // Must be a valid index into textureSettings; it selects both the dilation mask and
            // how the mask is read.
            int alphaIndex = settings.textureGroup.alphaTextureIndex;

            // Check bake settings
            if (!CanBake(sourceTextureWidth, sourceTextureHeight, dilationMaterial))
            {
                return false;
            }

            // Check for missing render textures.
            if (textureSettings.Length > outputRenderTextures.Length)
            {
                // The output array may be longer than the texture list. Extra entries are left as
                // they are, and null or mismatched entries are created further down.
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ImpostorBaker), "Not enough output render textures.");
                return false;
            }

            // Initialize Command Buffer
            CommandBuffer commandBuffer = new CommandBuffer();

            // String builder
            StringBuilder sb = new StringBuilder();

            // Draw impostor texture.
            DrawingResults drawingResults = Draw(camera, target, offset, sourceTextureWidth, sourceTextureHeight, textureSettings, mipmaps, msaa, type, gridSizeX, gridSizeY, radius);

            // Prepare intermediate textures (RenderTexture).
            NativeArray<ImpostorTexture> impostorTextures = new NativeArray<ImpostorTexture>(textureSettings.Length, Allocator.Temp);

            // Each drawn ARGB32 atlas is copied into a temporary texture with the format its type
            // selects, with no multisampling. The copies are only recorded; nothing runs on the
            // GPU until the buffer executes.
            for (int i = 0; i < textureSettings.Length; ++i)
            {
                var settings0 = textureSettings[i];

                // Decide the texture format from the settings.
                RenderTextureFormat impostorFormat = GetImpostorRenderTextureFormat(settings0);

                RenderTextureDescriptor impostorTextureDesc = CreateTextureDescription(sourceTextureWidth, sourceTextureHeight, mipmaps, impostorFormat, settings0.sRGB);

                // Gives a per-index name such as ImpostorTexture_2_2048, so the temporary textures
                // of one bake do not clash.
                int impostorTextureName = GenerateTextureName(ref sb, i, sourceTextureWidth);

                var impostorTexture = ImpostorTexture.Create(impostorTextureDesc, impostorTextureName, settings0.resolution);

                // Blit RenderTexture to intermediate one.
                RenderTargetIdentifier source = new RenderTargetIdentifier(drawingResults.colorTextures[i]);
                // The temporary texture is allocated in the buffer before the blit that writes
                // into it.
                commandBuffer.GetTemporaryRT(impostorTexture.name, impostorTexture.desc);
                commandBuffer.SetGlobalTexture(Uniforms.MainTexture, source);
                commandBuffer.Blit(source, impostorTexture.identifier);

                impostorTextures[i] = impostorTexture;
            }

            // Identify alpha RenderTexture.
            RenderTargetIdentifier alphaRT = impostorTextures[alphaIndex].identifier;
            ImpostorTextureType alphaTextureType = textureSettings[alphaIndex].type;

            // Dilate RenderTextures using alpha mask.
            for (int i = 0; i < impostorTextures.Length; ++i)
            {
                var impostorTexture = impostorTextures[i];

                // Skip alpha texture.
                if (alphaTextureType != ImpostorTextureType.FourChannels && i == alphaIndex)
                {
                    // A single-channel alpha texture is not dilated and keeps its drawn coverage.
                    // A four-channel alpha texture is dilated like the others, using a copy of
                    // itself as the mask.
                    continue;
                }

                RenderTargetIdentifier texture = impostorTexture.identifier;
                RenderTextureFormat format = impostorTexture.desc.colorFormat;
                // The dilation temporaries get the same size, mips, format and sRGB setting as the
                // texture being dilated.
                RenderTextureDescriptor dilationDesc = CreateTextureDescription(sourceTextureWidth, sourceTextureHeight, mipmaps, format, impostorTexture.desc.sRGB);

                bool dilateAlpha = textureSettings[i].dilateAlpha;

                // The same for every texture, since it depends only on the alpha setting.
                bool singleChannelAlpha = alphaTextureType == ImpostorTextureType.SingleChannel;

                Dilate(
                    commandBuffer,
                    texture,
                    alphaRT,
                    dilationDesc,
                    dilationMaterial,
                    dilationIterations,
                    dilateAlpha,
                    singleChannelAlpha
                );
            }

            // Downsample textures and output.
            for (int i = 0; i < textureSettings.Length; ++i)
            {
                var settings0 = textureSettings[i];
                var impostorTexture = impostorTextures[i];

                // Width and height are computed from the same resolution setting, so a Horizontal
                // atlas keeps its aspect ratio.
                int resolutionWidth = ImpostorHelper.GetTextureSize(settings0.resolution, sourceTextureWidth);
                int resolutionHeight = ImpostorHelper.GetTextureSize(settings0.resolution, sourceTextureHeight);

                // Decide the texture format from the settings.
                RenderTextureFormat impostorFormat = GetImpostorRenderTextureFormat(settings0);

                // The cached output is reused if it already matches; otherwise it is replaced.
                // Create allocates it before the blit writes into it.
                RenderTexture textureDest = GetOrCreateRenderTextureFromCache(ref outputRenderTextures, i, resolutionWidth, resolutionHeight, mipmaps, impostorFormat, settings0.sRGB);
                textureDest.Create();

                // The base-2 log of this ratio is passed as the mip level of the temporary texture.
                // It is 0 when the output resolution equals the source width or mipmaps are off.
                int size = mipmaps ? Mathf.RoundToInt(Mathf.Log((float)sourceTextureWidth / (float)resolutionWidth, 2.0f)) : 0;
                // For example, a 2048 source with a 512 output gives log2(4) = 2, so the blit
                // reads the 512-wide level that was generated automatically. With mipmaps off it
                // reads level 0, and the blit scales it to the output size.
                RenderTargetIdentifier texture = new RenderTargetIdentifier(impostorTexture.name, size, CubemapFace.Unknown, 0);
                commandBuffer.SetGlobalTexture(Uniforms.MainTexture, texture);
                commandBuffer.Blit(texture, textureDest);
                // Released right after its last read, which happens in this same iteration.
                commandBuffer.ReleaseTemporaryRT(impostorTexture.name);
            }

            // Cleanup.
            for (int i = 0; i < impostorTextures.Length; ++i)
            {
                commandBuffer.ReleaseTemporaryRT(impostorTextures[i].name);
            }

            // The NativeArray is needed only while commands are recorded; the buffer refers to
            // textures by name.
            impostorTextures.Dispose();

            // Execute and cleanup.
            UnityEngine.Graphics.ExecuteCommandBuffer(commandBuffer);
            // drawingResults is disposed only after execution, because the recorded blits read
            // from its draw targets.
            camera.targetTexture = null;
            drawingResults.Dispose();
            commandBuffer.Release();

            return true;
        }

        /// <summary>
        /// Copies each of the first textureSettings.Length render textures to a Texture2D and
        /// writes it as a PNG. The Texture2D objects come from outputTextures, reused when size and
        /// format match and replaced otherwise. If either array is too short, it logs and writes
        /// nothing.
        /// </summary>
        public static void SaveTexturesToDisk(ImpostorSaveDescription description, ImpostorBakerSettings settings, RenderTexture[] renderTextures, ref Texture2D[] outputTextures)
        {
            // Check for missing render textures.
            ImpostorTextureSettings[] textureSettings = settings.textures;

            // Both arrays must hold at least one entry per texture setting.
            if (textureSettings.Length > renderTextures.Length || textureSettings.Length > outputTextures.Length)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ImpostorBaker), "Not enough output render textures.");
                return;
            }

            // String builder
            StringBuilder sb = new StringBuilder();

            // Save each render textures.
            for (int i = 0; i < textureSettings.Length; ++i)
            {
                var textureSetting = textureSettings[i];

                // Backup.
                RenderTexture source = renderTextures[i];
                // The saved size comes from the render texture itself, not from the settings.
                int width = source.width;
                int height = source.height;

                // Create path.
                ComputeTextureName(ref sb, description, textureSetting);

                // Create texture.
                TextureFormat format = GetImpostorTextureFormat(textureSetting);
                // SingleChannel saves as R8, FourChannels as RGBA32.
                Texture2D outputTexture = GetOrCreateTextureFromCache(ref outputTextures, i, width, height, format);

                // Save
                SaveToTexture2D(source, outputTexture, width, height);

                // Write to disk.
                FileUtils.SaveBytesToDisk(sb.ToString(), outputTexture.EncodeToPNG());
            }
        }

        /// <summary>
        /// Clears and refills the shared builder. For example, path Out, prefix Tree and name
        /// Albedo give Out/Tree_Albedo.png.
        /// </summary>
        public static void ComputeTextureName(ref StringBuilder sb, ImpostorSaveDescription desc, ImpostorTextureSettings settings)
        {
            sb.Clear();
            sb.Append(desc.textureAtlasesPath);
            sb.Append("/");
            sb.Append(desc.textureNamePrefix);
            sb.Append("_");
            sb.Append(settings.name);
            sb.Append(".png");
        }

        /// <summary>
        /// Returns the cached texture at textureIndex if it has the requested size and format.
        /// Otherwise it stores a new texture without mips in that slot. The index must be within
        /// the array.
        /// </summary>
        private static Texture2D GetOrCreateTextureFromCache(ref Texture2D[] textureCaches, int textureIndex, int width, int height, TextureFormat format)
        {
            bool textureMissing = textureCaches[textureIndex] == null;
            // Unity's object-to-bool conversion is false for null or destroyed objects, so those
            // count as missing, not mismatched.
            bool textureMismatch = textureCaches[textureIndex] && 
                (
                    textureCaches[textureIndex].width != width ||
                    textureCaches[textureIndex].height != height ||
                    textureCaches[textureIndex].format != format
                );

            if (textureMissing || textureMismatch)
            {
                textureCaches[textureIndex] = new Texture2D(width, height, format, false);
                textureCaches[textureIndex].name = $"ImpostorTextureCache_{textureIndex}";
            }

            return textureCaches[textureIndex];
        }

        /// <summary>
        /// Same reuse rule as the Texture2D cache, but it also compares mips and sRGB, and it
        /// disposes the old render texture before replacing it.
        /// </summary>
        private static RenderTexture GetOrCreateRenderTextureFromCache(ref RenderTexture[] renderTextureCaches, int textureIndex, int width, int height, bool mipmaps, RenderTextureFormat format, bool sRGB)
        {
            bool textureMissing = renderTextureCaches[textureIndex] == null;
            bool textureMismatch = renderTextureCaches[textureIndex] &&
                (
                    renderTextureCaches[textureIndex].width != width ||
                    renderTextureCaches[textureIndex].height != height ||
                    renderTextureCaches[textureIndex].useMipMap != mipmaps ||
                    renderTextureCaches[textureIndex].format != format ||
                    renderTextureCaches[textureIndex].sRGB != sRGB
                );

            if (textureMissing || textureMismatch)
            {
                if (renderTextureCaches[textureIndex] != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref renderTextureCaches[textureIndex]);
                    renderTextureCaches[textureIndex] = null;
                }

                RenderTextureDescriptor desc = CreateTextureDescription(width, height, mipmaps, format, sRGB);
                renderTextureCaches[textureIndex] = new RenderTexture(desc);
                renderTextureCaches[textureIndex].name = $"ImpostorCacheRT_{textureIndex}";
            }

            return renderTextureCaches[textureIndex];
        }

        /// <summary>
        /// Creates one full-atlas ARGB32 draw target per texture setting, plus a depth target, all
        /// with the given MSAA and mip settings. It binds them all to the camera and renders each
        /// grid direction into its own cell. The returned textures belong to the caller, and the
        /// camera stays bound to them.
        /// </summary>
        private static DrawingResults Draw(Camera camera, Vector3 target, Vector3 offset, int drawTextureWith, int drawTextureHeight, ImpostorTextureSettings[] textureSettings, bool mipmaps, int msaa, ImpostorType type, int gridSizeX, int gridSizeY, float radius)
        {
            DrawingResults results = new DrawingResults();
            results.colorTextures = new RenderTexture[textureSettings.Length];

            // Camera color buffer.
            RenderBuffer[] colorBuffers = new RenderBuffer[textureSettings.Length];

            // Compute render texture size for each impostor texture.
            float textureWidth = (float)drawTextureWith / (float)gridSizeX;
            // The cell size is kept as a float so each cell's rectangle is an exact multiple of
            // it.
            float textureHeight = (float)drawTextureHeight / (float)gridSizeY;

            // Create color textures.
            RenderTargetIdentifier[] colorIdentifiers = new RenderTargetIdentifier[textureSettings.Length];

            for (int i = 0; i < textureSettings.Length; ++i)
            {
                // Every draw target is ARGB32 whatever the texture type; Bake converts formats
                // later.
                RenderTextureDescriptor desc = CreateTextureDescription(drawTextureWith, drawTextureHeight, mipmaps, RenderTextureFormat.ARGB32, textureSettings[i].sRGB, msaa);
                results.colorTextures[i] = new RenderTexture(desc);
                results.colorTextures[i].name = $"ImpostorDrawColorRT_{i}";
                colorBuffers[i] = results.colorTextures[i].colorBuffer;
                colorIdentifiers[i] = new RenderTargetIdentifier(results.colorTextures[i]);
            }

            // Create depth texture.
            RenderTextureDescriptor depthDesc = CreateDepthDescription(drawTextureWith, drawTextureHeight, mipmaps, msaa);
            results.depthTexture = new RenderTexture(depthDesc);
            results.depthTexture.name = "ImpostorDrawDepthRT";

            RenderTargetIdentifier depthIdentifier = new RenderTargetIdentifier(results.depthTexture);

            // Clear textures.
            CommandBuffer commandBuffer = new CommandBuffer();
            // Clears all targets to transparent black once, before any cell is drawn.
            commandBuffer.SetRenderTarget(colorIdentifiers, depthIdentifier);
            commandBuffer.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
            UnityEngine.Graphics.ExecuteCommandBuffer(commandBuffer);
            commandBuffer.Release();

            // Setup the baking camera.
            camera.SetTargetBuffers(colorBuffers, results.depthTexture.depthBuffer);

            // Draw.
            for (int y = 0; y < gridSizeY; ++y)
            {
                // Walks the grid row by row, setting the camera's pixel rect, view and projection
                // for each cell before rendering.
                for (int x = 0; x < gridSizeX; ++x)
                {
                    // Compute normalized cell position.
                    Vector2 cellUV =
                        new Vector2(
                            x == 0 ? 0.0f : (float)x / (float)(gridSizeX - 1),
                            y == 0 ? 0.0f : (float)y / (float)(gridSizeY - 1)
                        );
                    Vector3 direction = Vector3.zero;
                    // Cell x, y covers the rectangle starting at x and y cell sizes; for example,
                    // 256-pixel cells give x = 2, y = 1 → (512, 256, 256, 256).
                    Rect rect = new Rect(x * textureWidth, y * textureHeight, textureWidth, textureHeight);

                    // Calculate direction.
                    if (type == ImpostorType.HemiOctahedron)
                    {
                        direction = ImpostorHelper.UVToHemiOctahedron(cellUV);
                    }
                    else if (type == ImpostorType.Octahedron)
                    {
                        direction = ImpostorHelper.UVToOctahedron(cellUV);
                    }
                    else if (type == ImpostorType.Horizontal)
                    {
                        cellUV = new Vector2((float)x / (float)gridSizeX, 0.0f);
                        direction = ImpostorHelper.UVToHorizontal(cellUV);
                    }
                    else if (type == ImpostorType.Spherical)
                    {
                        direction = Vector3.up;
                        // A Spherical bake has one cell, placed at the atlas origin.
                        rect = new Rect(0.0f, 0.0f, textureWidth, textureHeight);
                    }

                    Vector3 convertedDirection = new Vector3(direction.x, direction.z, direction.y);

                    // Describe the orthograhic camera.
                    ImpostorCamera impostorCamera = new ImpostorCamera(radius, target + offset, convertedDirection);

                    // Setup pixel region.
                    camera.pixelRect = rect;

                    // Setup view matrix.
                    camera.worldToCameraMatrix = impostorCamera.View;

                    // Setup projection matrix.
                    camera.projectionMatrix = impostorCamera.Proj;

                    // Render!
                    camera.Render();
                }
            }

            // The camera stays bound to these buffers; Bake clears its target texture after
            // executing its buffer.
            return results;
        }

        /// <summary>
        /// Records dilation of texture guided by maskTexture into the buffer. The mask is first
        /// copied into a temporary so it can grow without changing the mask source. Each iteration
        /// spreads the texture by one step, then grows the mask by one step, so the next iteration
        /// reaches further.
        /// </summary>
        private static void Dilate(CommandBuffer buffer, RenderTargetIdentifier texture, RenderTargetIdentifier maskTexture, RenderTextureDescriptor desc, Material material, int dilation, bool dilateAlpha, bool singleChannelAlpha)
        {
            // Zero means no dilation. A negative count gets past this check but records only the
            // mask copy and the releases.
            if (dilation == 0)
            {
                return;
            }

            buffer.GetTemporaryRT(RenderTextureNameID.Dilation, desc);
            buffer.GetTemporaryRT(RenderTextureNameID.TempSwap, desc);

            RenderTargetIdentifier dilationRT = new RenderTargetIdentifier(RenderTextureNameID.Dilation);
            RenderTargetIdentifier tempRT = new RenderTargetIdentifier(RenderTextureNameID.TempSwap);
            int pass = dilateAlpha ? Pass.DilateRGBA : Pass.DilateRGB;

            // This is set on the material right away, not recorded in the buffer.
            GraphicsHelper.SetKeyword(Keywords.DilationUseSingleChannelAlphaMask, singleChannelAlpha, material);

            buffer.SetGlobalTexture(Uniforms.MainTexture, maskTexture);
            buffer.Blit(maskTexture, dilationRT);

            for (int i = 0; i < dilation; ++i)
            {
                buffer.SetGlobalTexture(Uniforms.MaskTexture, dilationRT);
                buffer.SetGlobalTexture(Uniforms.MainTexture, texture);
                // Dilates into a temporary and copies back, because a blit cannot read from and
                // write to the same target.
                buffer.Blit(texture, tempRT, material, pass);

                buffer.SetGlobalTexture(Uniforms.MainTexture, tempRT);
                buffer.Blit(tempRT, texture);

                buffer.SetGlobalTexture(Uniforms.MainTexture, dilationRT);
                // The mask always grows with the RGBA pass, whatever pass the texture uses.
                buffer.Blit(dilationRT, tempRT, material, Pass.DilateRGBA);

                buffer.SetGlobalTexture(Uniforms.MainTexture, tempRT);
                buffer.Blit(tempRT, dilationRT);
            }

            buffer.ReleaseTemporaryRT(RenderTextureNameID.Dilation);
            buffer.ReleaseTemporaryRT(RenderTextureNameID.TempSwap);
        }

        /// <summary>
        /// Builds a name from the index and size and turns it into a shader property ID, which
        /// serves as the temporary texture's name.
        /// </summary>
        private static int GenerateTextureName(ref StringBuilder sb, int index, int size)
        {
            sb.Clear();
            sb.Append("ImpostorTexture_");
            sb.Append(index);
            sb.Append("_");
            sb.Append(size);

            return Shader.PropertyToID(sb.ToString());
        }

        /// <summary>
        /// Colour descriptors have no depth, and mips are generated automatically whenever they are
        /// enabled. MSAA defaults to a single sample.
        /// </summary>
        private static RenderTextureDescriptor CreateTextureDescription(int width, int height, bool mipmaps, RenderTextureFormat format, bool sRGB, int msaa = 1)
        {
            return new RenderTextureDescriptor(width, height, format)
            {
                depthBufferBits = 0,
                useMipMap = mipmaps,
                autoGenerateMips = mipmaps,
                msaaSamples = msaa,
                sRGB = sRGB
            };
        }

        private static RenderTextureDescriptor CreateDepthDescription(int width, int height, bool mipmaps, int msaa)
        {
            // 24-bit depth with the same size, mips and MSAA as the matching colour targets.
            return new RenderTextureDescriptor(width, height, RenderTextureFormat.Depth, 24)
            {
                useMipMap = mipmaps,
                autoGenerateMips = mipmaps,
                msaaSamples = msaa
            };
        }

        /// <summary>
        /// SingleChannel maps to R8. FourChannels, and any other value, map to ARGB32.
        /// </summary>
        private static RenderTextureFormat GetImpostorRenderTextureFormat(ImpostorTextureSettings settings)
        {
            RenderTextureFormat format = RenderTextureFormat.ARGB32;

            switch (settings.type)
            {
                case ImpostorTextureType.SingleChannel:
                    format = RenderTextureFormat.R8;
                    break;

                case ImpostorTextureType.FourChannels:
                    format = RenderTextureFormat.ARGB32;
                    break;
            }

            return format;
        }

        /// <summary>
        /// The save-side match for the render format: R8 for SingleChannel, RGBA32 otherwise.
        /// </summary>
        private static TextureFormat GetImpostorTextureFormat(ImpostorTextureSettings settings)
        {
            TextureFormat format = TextureFormat.RGBA32;

            switch (settings.type)
            {
                case ImpostorTextureType.SingleChannel:
                    format = TextureFormat.R8;
                    break;

                case ImpostorTextureType.FourChannels:
                    format = TextureFormat.RGBA32;
                    break;
            }

            return format;
        }

        /// <summary>
        /// ReadPixels copies from the current render target, so src is bound first and the
        /// previously active texture is rebound afterwards. Apply uploads the copied pixels to dst.
        /// </summary>
        private static void SaveToTexture2D(RenderTexture src, Texture2D dst, int width, int height)
        {
            RenderTexture previousActive = RenderTexture.active;
            UnityEngine.Graphics.SetRenderTarget(src);
            dst.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            dst.Apply();
            UnityEngine.Graphics.SetRenderTarget(previousActive);
        }

        /// <summary>
        /// Logs the first failed check and returns false. The dilation material must exist, and the
        /// width and height must be powers of two.
        /// </summary>
        private static bool CanBake(int textureWidth, int textureHeight, Material dilationMaterial)
        {
            // Check dependencies.
            if (dilationMaterial == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ImpostorBaker), "No dilation material found.");
                return false;
            }

            // Check texture dimension.
            if (!IsPow2(textureWidth))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ImpostorBaker), "Texture width must be power of 2.");
                return false;
            }

            if (!IsPow2(textureHeight))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ImpostorBaker), "Texture height must be power of 2.");
                return false;
            }

            return true;
        }

        private static bool IsPow2(int val)
        {
            // A power of two has one set bit, so subtracting 1 clears it: 256 & 255 = 0, while 384
            // & 383 ≠ 0. Zero also passes, since 0 & -1 = 0.
            return (val & (val - 1)) == 0;
        }
    }
}
