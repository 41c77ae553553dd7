namespace Drasario.Graphics
{
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>
    /// Helper class that records debug display commands.
    /// </summary>
    public static class RenderTextureDebug
    {
        /// <summary>
        /// Key passed to the allocator both when the debug texture is taken in Begin and when it is
        /// released in End, so the two calls pair up.
        /// </summary>
        private static readonly string Identifier = DefaultShaderName;

        /// <summary>
        /// Texture ID of the render target where debug display is drawn during rendering.
        /// </summary>
        public static RenderTargetIdentifier debugTextureID = -1;

        /// <summary>
        /// Stays zero until Begin runs. The public Draw variants do nothing while either axis is
        /// zero.
        /// </summary>
        private static Vector2Int _debugTextureSize = Vector2Int.zero; 

        // Compute KernelIndex
        private static ComputeKernel _clearKernel;
        private static ComputeKernel _defaultDrawKernel; 
        private static ComputeKernel _defaultDrawIndirectRadianceKernel;
        private static ComputeKernel _defaultDrawPackedNormalKernel;
        private static ComputeKernel _defaultDrawArrayKernel;
        private static ComputeKernel _defaultDrawHiZKernel;

        // This values needs to be kept in sync in Display2DRTCommon.hlsl
        /// <summary>
        /// The name of the default shader used by the debug display.
        /// </summary>
        public const string DefaultShaderName = "RenderTextureDebug";
        /// <summary>
        /// The name of the default blend shader used by the debug display.
        /// </summary>
        public const string DefaultBlendShaderName = "Drasario/SRP/Tools/Blend";

        /// <summary>
        /// Maximum number of per-frame debug drawing commands.
        /// </summary>
        public const uint MaxRenderTextureCommandCount = 32;

        /// <summary>
        /// Created in Begin and rebuilt only when the blend shader changes. End blits through pass
        /// 1 of this material.
        /// </summary>
        private static Material _blendMaterial = null;

        /// <summary>
        /// Taken from the default draw kernel in Begin. Draw sets the RGB multiplier only when a
        /// kernel belongs to this shader.
        /// </summary>
        private static ComputeShader _renderTextureDebugComputeShader;
        /// <summary>
        /// Fixed pool of 32 slots, where state None marks a free slot. End does not clear slots, so
        /// a command stays Used and is redrawn every frame until ReleaseDrawCommand frees it.
        /// </summary>
        private static RenderTextureDebugCommand[] _commandBuffer = new RenderTextureDebugCommand[MaxRenderTextureCommandCount];
        /// <summary>
        /// Identifies a command.
        /// </summary>
        public struct RenderTextureDebugCommandHandle
        {
            /// <summary>
            /// This is the value returned when a function fails to return a command.
            /// </summary>
            public const int InvalidIndex = -1;

            /// <summary>
            /// The index of the command.
            /// </summary>
            public int index;

            /// <summary>
            /// Command handle representing an invalid handle.
            /// </summary>
            public static readonly RenderTextureDebugCommandHandle Invalid = new()
            {
                index = InvalidIndex,
            };
        }

        /// <summary>
        /// Checks for a handle to a command.
        /// </summary>
        /// <param name="handle">The handle to check.</param>
        /// <returns>Whether the handle is a valid handle.</returns>
        public static bool IsValid(RenderTextureDebugCommandHandle handle) => handle.index != RenderTextureDebugCommandHandle.InvalidIndex;

        /// <summary>
        /// Shader IDs used by the debug display.
        /// </summary>
        public static class TextureIDs
        {
            public static readonly int DebugTexture = Shader.PropertyToID("_DebugTexture");
        }
        private static class Uniforms
        {
            public static readonly int InputTextureProperty = Shader.PropertyToID("_InputDebugTexture");
            public static readonly int InputTextureArrayProperty = Shader.PropertyToID("_InputDebugTextureArray");
            public static readonly int InputTextureArraySliceProperty = Shader.PropertyToID("_InputDebugTextureArraySlice");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputDebugTexture");

            public static readonly int DebugRTOffsetAndSizeProperty = Shader.PropertyToID("drasarioGlobal_DebugRTOffsetAndSize");
            public static readonly int DebugRTMipLevelProperty = Shader.PropertyToID("_drasarioGlobal_DebugRTMipLevel");
            public static readonly int DebugDrawRgbMultiplierProperty = Shader.PropertyToID("_DebugDrawRgbMultiplier");

            public static readonly int InputDebugNormalTextureProperty = Shader.PropertyToID("_InputDebugNormalTexture");
            public static readonly int NormalMatrixProperty = Shader.PropertyToID("_NormalMatrix");
        }

        /// <summary>
        /// Debug Render Textures Commands
        /// </summary>
        public static class Kernels
        {
            /// <summary>
            /// Clear texture
            /// </summary>
            public const string Clear = "Clear";
            /// <summary>
            /// Draw texture
            /// </summary>
            public const string Draw = "Draw";
            /// <summary>
            /// Draw indirect lighting texture
            /// </summary>
            public const string DrawIndirectRadiance = "DrawIndirectRadiance";
            /// <summary>
            /// Draw Packed normal texture
            /// </summary>
            public const string DrawPackedNormal = "DrawPackedNormal";
            /// <summary>
            /// Draw texture slice
            /// </summary>
            public const string DrawSlice = "DrawSlice";
            /// <summary>
            /// Draw texture Hiz
            /// </summary>
            public const string DrawHiZ = "DrawHiZ";
        }
        
        /// <summary>
        /// None marks a free pool slot and Used a queued command.
        /// </summary>
        private enum RenderTextureDebugCommandState
        {
            None,
            Used,
        }

        /// <summary>
        /// One queued draw. End uses dimension to choose between Draw (Tex2D) and DrawSlice
        /// (Tex2DArray). Any other dimension is never drawn.
        /// </summary>
        struct RenderTextureDebugCommand
        {
            public RenderTextureDebugCommandState state;
            public RenderTargetIdentifier texture;
            public TextureDimension dimension;
            public uint slice;
            public float mipLevel;
            public Vector2Int offset;
            public Vector2Int size;
            public ComputeKernel kernel;
        }
        #region DrawCommand

        /// <summary>
        /// Draws the specified RenderTexture. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="debugKernel"></param>
        /// <param name="debugDrawRgbMultiplier"></param>
        public static void Draw(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel,
            Vector2Int offset, Vector2Int size, ComputeKernel debugKernel = default, float debugDrawRgbMultiplier = 1)
        {
            // -1 means there is no debug texture, either before the first Begin or after End, so
            // the draw is dropped.
            if (debugTextureID == -1)
            {
                return;
            }

            if (_debugTextureSize.x == 0 || _debugTextureSize.y == 0)
            {
                return;
            }

            // An invalid or default kernel falls back to the cached plain draw kernel, which Begin
            // creates.
            var commandKernel = debugKernel;
            if (!ComputeKernel.IsValid(commandKernel))
                commandKernel = _defaultDrawKernel;

            Draw(cmdBuffer, commandKernel, texture, mipLevel, 0, Uniforms.InputTextureProperty, offset, size, debugDrawRgbMultiplier);
        }

        /// <summary>
        /// Draws the specified RenderTexture with IndirectRadiancePass. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        public static void DrawIndirectRadiance(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel,
            Vector2Int offset, Vector2Int size)
        {
            Draw(cmdBuffer, texture, mipLevel, offset, size, _defaultDrawIndirectRadianceKernel);
        }

        /// <summary>
        /// Draws the specified RenderTexture using camera normal matrix. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="normalMatrix"></param>
        /// <param name="debugKernel"></param>
        public static void DrawPackedNormal(CommandBuffer cmdBuffer, RenderTargetIdentifier texture,
            Vector2Int offset, Vector2Int size, Matrix4x4 normalMatrix, ComputeKernel debugKernel = default)
        {
            // Same guards as Draw: no debug texture, or a zero-sized one, means nothing is
            // recorded.
            if (debugTextureID == -1)
            {
                return;
            }

            if (_debugTextureSize.x == 0 || _debugTextureSize.y == 0)
            {
                return;
            }

            var commandKernel = debugKernel;
            if (!ComputeKernel.IsValid(commandKernel))
                commandKernel = _defaultDrawPackedNormalKernel;

            // Set here because the shared Draw below only sets offset, size, mip, slice and
            // textures.
            cmdBuffer.SetComputeMatrixParam(commandKernel.ComputeShader, Uniforms.NormalMatrixProperty, normalMatrix);

            // Packed normals are always read at mip 0 and slice 0, with the default RGB multiplier
            // of 1.
            Draw(cmdBuffer, commandKernel, texture, 0, 0, Uniforms.InputDebugNormalTextureProperty, offset, size);
        }

        /// <summary>
        /// Draws the specified RenderTexture with the input shader. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="shader">Draw Shader file</param>
        /// <param name="kernelName"></param>
        /// <param name="debugDrawRgbMultiplier"></param>
        public static void Draw(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel,
            Vector2Int offset, Vector2Int size, ComputeShader shader, string kernelName, float debugDrawRgbMultiplier = 1)
        {
            // If the kernel cannot be created, the result is invalid and the call draws with the
            // default kernel instead.
            var commandKernel = ComputeKernel.TryCreate(shader, kernelName);
            Draw(cmdBuffer, texture, mipLevel, offset, size, commandKernel, debugDrawRgbMultiplier);
        }

        /// <summary>
        /// Draws the specified RenderTexture ArraySlice. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="slice">Slice index.</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="debugKernel"></param>
        public static void DrawSlice(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel, uint slice,
            Vector2Int offset, Vector2Int size, ComputeKernel debugKernel = default)
        {
            // Same guards as Draw: no debug texture, or a zero-sized one, means nothing is
            // recorded.
            if (debugTextureID == -1)
            {
                return;
            }

            if (_debugTextureSize.x == 0 || _debugTextureSize.y == 0)
            {
                return;
            }

            var commandKernel = debugKernel;
            if (!ComputeKernel.IsValid(commandKernel))
                commandKernel = _defaultDrawArrayKernel;

            // The slice goes to the shader as a float parameter, bound to the array input
            // property.
            Draw(cmdBuffer, commandKernel, texture, mipLevel, (float)slice, Uniforms.InputTextureArrayProperty, offset, size);
        }

        /// <summary>
        /// Draws the specified RenderTexture ArraySlice with the input shader. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="slice">Slice index.</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="shader">Draw Shader file</param>
        /// <param name="kernelName"></param>
        public static void DrawSlice(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel, uint slice,
            Vector2Int offset, Vector2Int size, ComputeShader shader, string kernelName)
        {
            // If the kernel cannot be created, DrawSlice falls back to the default array kernel.
            var commandKernel = ComputeKernel.TryCreate(shader, kernelName);
            DrawSlice(cmdBuffer, texture, mipLevel, slice, offset, size, commandKernel);
        }

        /// <summary>
        /// Draws the specified RenderTexture as HierarchicalDepth. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel"></param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        public static void DrawHiZ(CommandBuffer cmdBuffer, RenderTargetIdentifier texture, float mipLevel,
            Vector2Int offset, Vector2Int size)
        {
            // Goes through Draw, so it shares Draw's guards and uses an RGB multiplier of 1.
            Draw(cmdBuffer, texture, mipLevel, offset, size, _defaultDrawHiZKernel);
        }

        /// <summary>
        /// Draws the specified RenderTexture. This should be called multiple times each frame.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="drawKernel"></param>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel">The mip level to sample</param>
        /// <param name="slice">The slice to draw. This parameter is ignored when drawing a regular 2D render texture and must be 0.</param>
        /// <param name="inputTextureProperty"></param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="debugDrawRgbMultiplier"></param>
        public static void Draw(CommandBuffer cmdBuffer, ComputeKernel drawKernel, RenderTargetIdentifier texture, float mipLevel, float slice, int inputTextureProperty,
            Vector2Int offset, Vector2Int size, float debugDrawRgbMultiplier = 1)
        {
            // An invalid kernel turns the whole call into a no-op.
            if (!ComputeKernel.IsValid(drawKernel))
                return;

            var shader = drawKernel.ComputeShader;
            if(shader != null)
            {
                // Only the built-in debug shader receives the RGB multiplier. Custom kernels are
                // never given it.
                if (shader == _renderTextureDebugComputeShader)
                {
                    cmdBuffer.SetComputeFloatParam(shader, Uniforms.DebugDrawRgbMultiplierProperty, debugDrawRgbMultiplier);
                }
            }

            cmdBuffer.SetComputeVectorParam(drawKernel.ComputeShader, Uniforms.DebugRTOffsetAndSizeProperty,
                new Vector4(offset.x, offset.y, size.x, size.y));

            cmdBuffer.SetComputeFloatParam(drawKernel.ComputeShader, Uniforms.DebugRTMipLevelProperty, mipLevel);
            cmdBuffer.SetComputeFloatParam(drawKernel.ComputeShader, Uniforms.InputTextureArraySliceProperty, slice);

            // A texture of -1 leaves the input slot unbound, so the kernel reads whatever was
            // bound before.
            if (texture != -1)
            {
                drawKernel.SetComputeTextureParam(cmdBuffer, inputTextureProperty, texture);
            }

            drawKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTextureProperty, debugTextureID);

            // Clips the rectangle to the debug texture. For example, size 512x512 at offset (1700,
            // 0) on a 1920x1080 texture gives w = 220 and h = 512.
            var w = Mathf.Min(size.x, _debugTextureSize.x - offset.x);
            var h = Mathf.Min(size.y, _debugTextureSize.y - offset.y);
            // An offset at or past the texture edge gives w or h <= 0, and the dispatch is
            // skipped.
            if (w > 0 && h > 0)
            {
                drawKernel.CeilDispatch(cmdBuffer, w, h, 1);
            }
        }

        #endregion

        #region CommandBuffer

        /// <summary>
        /// Adds a debug drawing command to debug display commands.
        /// </summary>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel">The mip level to sample</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="debugKernel"></param>
        /// <returns>A handle to the command.</returns>
        public static RenderTextureDebugCommandHandle AddDrawCommand(RenderTargetIdentifier texture, float mipLevel,
            Vector2Int offset, Vector2Int size, ComputeKernel debugKernel = default)
        {
            // Stays Invalid when all 32 slots are in use, and the command is then dropped.
            RenderTextureDebugCommandHandle result = RenderTextureDebugCommandHandle.Invalid;
            for (int i = 0; i < _commandBuffer.Length; i++)
            {
                ref RenderTextureDebugCommand command = ref _commandBuffer[i];
                // Takes the lowest free slot, so the handle index is the slot position.
                if (command.state == RenderTextureDebugCommandState.None)
                {
                    command.state = RenderTextureDebugCommandState.Used;
                    command.texture = texture;
                    command.dimension = TextureDimension.Tex2D;
                    command.slice = 0;
                    command.mipLevel = mipLevel;
                    command.offset = offset;
                    command.size = size;
                    command.kernel = debugKernel;
                    result.index = i;

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a debug drawing command to debug display commands.
        /// </summary>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel">The mip level to sample</param>
        /// <param name="slice">The slice to draw.</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="debugKernel"></param>
        /// <returns>A handle to the command.</returns>
        public static RenderTextureDebugCommandHandle AddDrawCommand(RenderTargetIdentifier texture, float mipLevel, uint slice,
            Vector2Int offset, Vector2Int size, ComputeKernel debugKernel = default)
        {
            RenderTextureDebugCommandHandle result = RenderTextureDebugCommandHandle.Invalid;
            for (int i = 0; i < _commandBuffer.Length; i++)
            {
                ref RenderTextureDebugCommand command = ref _commandBuffer[i];
                if (command.state == RenderTextureDebugCommandState.None)
                {
                    command.state = RenderTextureDebugCommandState.Used;
                    command.texture = texture;
                    // Marked as an array draw, so End routes this command through DrawSlice with
                    // its slice.
                    command.dimension = TextureDimension.Tex2DArray;
                    command.slice = slice;
                    command.mipLevel = mipLevel;
                    command.offset = offset;
                    command.size = size;
                    command.kernel = debugKernel;
                    result.index = i;

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a debug drawing command to debug display commands.
        /// </summary>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel">The mip level to sample</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="shader">The compute shader used to draw.</param>
        /// <param name="kernelName">The kernel name in the compute shader.</param>
        /// <returns>A handle to the command.</returns>
        public static RenderTextureDebugCommandHandle AddDrawCommand(RenderTargetIdentifier texture, float mipLevel,
              Vector2Int offset, Vector2Int size, ComputeShader shader, string kernelName)
        {
            var commandKernel = ComputeKernel.TryCreate(shader, kernelName);
            return AddDrawCommand(texture, mipLevel, offset, size, commandKernel);
        }

        /// <summary>
        /// Adds a debug drawing command to debug display commands.
        /// </summary>
        /// <param name="texture">The texture to draw.</param>
        /// <param name="mipLevel">The mip level to sample</param>
        /// <param name="slice">The slice to draw.</param>
        /// <param name="offset">top-left offset of the RenderTexture rectangle to draw.</param>
        /// <param name="size">Size of the RenderTexture rectangle to draw.</param>
        /// <param name="shader">The compute shader used to draw.</param>
        /// <param name="kernelName">The kernel name in the compute shader.</param>
        /// <returns>A handle to the command.</returns>
        public static RenderTextureDebugCommandHandle AddDrawCommand(RenderTargetIdentifier texture, float mipLevel, uint slice,
            Vector2Int offset, Vector2Int size, ComputeShader shader, string kernelName)
        {
            var commandKernel = ComputeKernel.TryCreate(shader, kernelName);
            return AddDrawCommand(texture, mipLevel, slice, offset, size, commandKernel);
        }

        /// <summary>
        /// Releases the specified debug command. This is useful if you want to cancel drawing a debug command
        /// that was previously added in the frame.
        /// </summary>
        /// <param name="handle">The handle of the command to release.</param>
        public static void ReleaseDrawCommand(RenderTextureDebugCommandHandle handle)
        {
            // Invalid handles are ignored. Any other index is used directly and must lie in 0..31.
            if (handle.index == RenderTextureDebugCommandHandle.InvalidIndex)
            {
                return;
            }

            // Resets the slot to free with texture -1, so End skips it and the next Add can reuse
            // it.
            _commandBuffer[handle.index] = new RenderTextureDebugCommand
            {
                state = RenderTextureDebugCommandState.None,
                dimension = TextureDimension.None,
                slice = 0,
                kernel = default,
                mipLevel = 0,
                offset = Vector2Int.zero,
                size = Vector2Int.zero,
                texture = -1,
            };
        }
        #endregion

        /// <summary>
        /// Begins debug display rendering in the current frame. If debug display drawing is enabled, this clears the
        /// debug display render texture. This should be called once per frame when using the FrameDebugger.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="camera">The Camera being rendered.</param>
        /// <param name="shader">The debug compute shader.</param>
        /// <param name="blendShader"></param>
        /// <example>
        /// <code>
        /// void FrameSetup(ScriptableRenderContext context, CommandBuffer cmdBuffer, Camera camera)
        /// {
        ///    RenderTextureDebug.Begin(cmdBuffer, camera, shader, blendShader);
        /// }
        /// </code>
        /// </example>
        public static void Begin(CommandBuffer cmdBuffer, Camera camera, ComputeShader shader, Shader blendShader)
        {
            // Without both shaders nothing is allocated and debugTextureID stays -1, so every draw
            // this frame is skipped.
            if (shader == null || blendShader == null)
            {
                return;
            }

            // Matches the camera's pixel size and enables random write, because the compute
            // kernels write to it as their output.
            var descriptor = new RenderTextureDescriptor(camera.pixelWidth, camera.pixelHeight, RenderTextureFormat.ARGB32)
            {
                autoGenerateMips = false,
                depthBufferBits = 0,
                dimension = TextureDimension.Tex2D,
                enableRandomWrite = true,
                mipCount = 1,
                useMipMap = false,
                volumeDepth = 1,
                sRGB = false,
                useDynamicScale = false
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextureDebug.TextureIDs.DebugTexture,
                descriptor, false, FilterMode.Trilinear);
            debugTextureID = new RenderTargetIdentifier(RenderTextureDebug.TextureIDs.DebugTexture);

            // Remembered so that Draw can clip rectangles to the texture bounds.
            _debugTextureSize = new Vector2Int(camera.pixelWidth, camera.pixelHeight);

            // Kernels are created once and cached. While they stay valid, a different shader
            // passed later is not used for them.
            if (!ComputeKernel.IsValid(_clearKernel))
                _clearKernel = ComputeKernel.TryCreate(shader, Kernels.Clear);

            if (!ComputeKernel.IsValid(_defaultDrawKernel))
                _defaultDrawKernel = ComputeKernel.TryCreate(shader, Kernels.Draw);

            if (!ComputeKernel.IsValid(_defaultDrawIndirectRadianceKernel))
                _defaultDrawIndirectRadianceKernel = ComputeKernel.TryCreate(shader, Kernels.DrawIndirectRadiance);

            if (!ComputeKernel.IsValid(_defaultDrawPackedNormalKernel))
                _defaultDrawPackedNormalKernel = ComputeKernel.TryCreate(shader, Kernels.DrawPackedNormal);

            if (!ComputeKernel.IsValid(_defaultDrawArrayKernel))
                _defaultDrawArrayKernel = ComputeKernel.TryCreate(shader, Kernels.DrawSlice);

            if (!ComputeKernel.IsValid(_defaultDrawHiZKernel))
                _defaultDrawHiZKernel = ComputeKernel.TryCreate(shader, Kernels.DrawHiZ);

            // Records which shader counts as built-in for the RGB multiplier check in Draw.
            if (ComputeKernel.IsValid(_defaultDrawKernel))
                _renderTextureDebugComputeShader = _defaultDrawKernel.ComputeShader;

            // The clear is recorded before any queued command is drawn in End, so every frame
            // starts from an empty overlay.
            _clearKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTextureProperty, debugTextureID);
            _clearKernel.CeilDispatch(cmdBuffer, camera.pixelWidth, camera.pixelHeight, 1);

            // Rebuilt only on first use or when a different blend shader is passed.
            if (_blendMaterial == null || _blendMaterial.shader != blendShader)
            {
                _blendMaterial = new Material(blendShader);
            }
        }
        
        /// <summary>
        /// Draws display debug. This should be called once per frame after all debug display commands have been
        /// added.
        /// </summary>
        /// <param name="cmdBuffer">A command buffer.</param>
        /// <param name="backbufferRenderTargetID"></param>
        /// <example>
        /// <code>
        /// RenderTextureDebug.End(cmdBuffer, new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
        /// </code>
        /// </example>
        public static void End(CommandBuffer cmdBuffer, RenderTargetIdentifier backbufferRenderTargetID)
        {
            // Commands are drawn in slot order, so a later slot overwrites an earlier one where
            // their rectangles overlap.
            for (int i = 0; i < _commandBuffer.Length; i++)
            {
                // The command is read as a copy. Its slot stays Used, so it is drawn again next
                // frame.
                var command = _commandBuffer[i];
                if (command.state == RenderTextureDebugCommandState.Used)
                {
                    if (command.dimension == TextureDimension.Tex2D)
                    {
                        Draw(cmdBuffer, command.texture, command.mipLevel, command.offset, command.size, command.kernel);
                    }
                    else if (command.dimension == TextureDimension.Tex2DArray)
                    {
                        DrawSlice(cmdBuffer, command.texture, command.mipLevel, command.slice, command.offset, command.size, command.kernel);
                    }
                }
            }

            // After blitting and releasing the texture, the ID is reset to -1 so that draws
            // recorded after End are skipped until the next Begin.
            if (debugTextureID != -1)
            {
                cmdBuffer.Blit(debugTextureID, backbufferRenderTargetID, _blendMaterial, 1);
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextureDebug.TextureIDs.DebugTexture);
                debugTextureID = -1;
            }
        }
    }
}
