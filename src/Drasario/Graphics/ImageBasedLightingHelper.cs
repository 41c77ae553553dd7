/*
 * Records cubemap image-based-lighting work into command buffers, using one internal shader, a
 * lazily built cube mesh and six 90-degree face views. The specular path copies mip 0 of a source
 * cubemap and draws mips 1 to 7, with linear roughness rising by 1/7 per mip. It either passes
 * roughness and sample count to the runtime pass or reads GGX sample directions that
 * PrecomputeSpecularConvolution stores in a structured buffer. Other methods blit whole cubemaps
 * or single faces, and convert cubemap mips to and from a region of an octahedral texture. The
 * shader, material and mesh are cached in static fields shared by all calls.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Mathf = UnityEngine.Mathf;

namespace Drasario.Graphics
{
    public static class ImageBasedLightingHelper
    {
        #region Constants

        private static readonly string CONVOLUTION_SHADER_NAME = "Drasario/Misc/ImageBasedLighting";
        private static Shader _ConvolutionShader = null;
        private static Material _ConvolutionMaterial = null;
        private static Mesh _ConvolutionCubeMesh = null;

        /// <summary>
        /// A 90-degree field of view with aspect 1 spans exactly one cube face, so each face is
        /// drawn by pairing this projection with one of the views below.
        /// </summary>
        private static readonly Matrix4x4 _Projection = Matrix4x4.Perspective(90f, 1f, 0.1f, 10.0f);
        /// <summary>
        /// Indexed by a face's offset from CubemapFace.PositiveX, and every drawing method below
        /// looks up views this way, so the order here fixes which face each view renders.
        /// </summary>
        private static readonly Matrix4x4[] _Views = new Matrix4x4[]
        {
            Matrix4x4.LookAt(Vector3.zero, new Vector3(1.0f, 0, 0), new Vector3(0.0f, 1, 0)),
            Matrix4x4.LookAt(Vector3.zero, new Vector3(-1.0f, 0, 0), new Vector3(0.0f, 1, 0)),
            Matrix4x4.LookAt(Vector3.zero, new Vector3(0, -1.0f, 0), new Vector3(0.0f, 0, 1)),
            Matrix4x4.LookAt(Vector3.zero, new Vector3(0, 1.0f, 0), new Vector3(0.0f, 0, -1)),
            Matrix4x4.LookAt(Vector3.zero, new Vector3(0, 0, 1.0f), new Vector3(0.0f, 1, 0)),
            Matrix4x4.LookAt(Vector3.zero, new Vector3(0, 0, -1.0f), new Vector3(0.0f, 1, 0)),
        };

        private static class Uniforms
        {
            public static readonly int SkyboxTexture     = Shader.PropertyToID("_Skybox");
            public static readonly int SkyboxIlluminance = Shader.PropertyToID("_SkyboxIlluminance");
            public static readonly int SkyboxRotation    = Shader.PropertyToID("_SkyboxRotation");
            public static readonly int MipmapParameters  = Shader.PropertyToID("_MipmapParameters");
            public static readonly int SamplesData       = Shader.PropertyToID("_SamplesData");
            public static readonly int LinearRoughness   = Shader.PropertyToID("_LinearRoughness");
            public static readonly int SampleCount       = Shader.PropertyToID("_SampleCount");
            public static readonly int MipIndex          = Shader.PropertyToID("_MipIndex");
            public static readonly int TexelSize         = Shader.PropertyToID("_TexelSize");
            public static readonly int Viewport          = Shader.PropertyToID("_Viewport");
            public static readonly int Texture           = Shader.PropertyToID("_Texture");
            public static readonly int FacesMask         = Shader.PropertyToID("_FacesMask");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword PrefilteredMipmaps = GlobalKeyword.Create("PREFILTERED_MIPMAPS");
        }

        /// <summary>
        /// These pass indices are handed to DrawMesh as the shaderPass argument of the convolution
        /// material, so they have to follow the pass order of that shader.
        /// </summary>
        private static class Passes
        {
            public static int CubemapConvolutionPrecalc = 0;
            public static int CubemapConvolutionRuntime = 1;
            public static int CubemapBlit = 2;
            public static int BlitCubeMapToOctahedral = 3;
            public static int BlitOctahedralToCubeMap = 4;
            public static int BlitOctahedralToCubeMapInverted = 5;
        }

        public const int MinimumTextureResolution = 128;
        public const int MaximumTextureResolution = 8192;
        /// <summary>
        /// Bit i of a mipmap mask selects mip i, and bit i of a faces mask selects the face at
        /// offset i from PositiveX. The two all-masks set the low 8 and 6 bits, matching
        /// MipmapCount and the six faces.
        /// </summary>
        public const int MipmapCount              = 8;
        public const int AllMipmapsMask           = 0b11111111;
        public const int AllFacesMask             = 0b00111111;

        #endregion

        public enum CubemapConvolutionMode
        {
            Precalculated,
            Runtime,
        }

        /// <summary>
        /// Holds the result of PrecomputeSpecularConvolution: per-mip parameters, the GPU buffer of
        /// sample directions, and the three inputs they were built from, which are compared to skip
        /// rebuilding.
        /// </summary>
        public struct PrecomputedConvolution
        {
            public Vector4[]     mipmapsData;
            public ComputeBuffer buffer;
            public uint          sampleCount;
            public bool          useInputMipmaps;
            public uint          resolution;
        }

        #region Convolution methods

        /// <summary>
        /// Destroys only the cached cube mesh; the next draw rebuilds it through
        /// GetConvolutionCubeMesh.
        /// </summary>
        public static void Dispose()
        {
            if (_ConvolutionCubeMesh != null)
            {
                Object.DestroyImmediate(_ConvolutionCubeMesh);
                _ConvolutionCubeMesh = null;
            }
        }
        
        public static void InitializeConvolutionCubeMesh()
        {
            if (_ConvolutionCubeMesh == null)
            {
                _ConvolutionCubeMesh = GraphicsHelper.BuildCubemapMesh();
            }
        }

        private static Shader GetConvolutionShader()
        {
            if (_ConvolutionShader == null)
            {
                _ConvolutionShader = Shader.Find(CONVOLUTION_SHADER_NAME);
            }

            return _ConvolutionShader;
        }

        /// <summary>
        /// The material is rebuilt when the cached one was destroyed or when the shader passed in
        /// differs from the one it uses.
        /// </summary>
        private static Material GetConvolutionMaterial(Shader convolutionShader)
        {
            if (_ConvolutionMaterial == null || _ConvolutionMaterial.shader != convolutionShader)
            {
                _ConvolutionMaterial = new Material(convolutionShader);
            }

            return _ConvolutionMaterial;
        }

        private static Mesh GetConvolutionCubeMesh()
        {
            InitializeConvolutionCubeMesh();
            return _ConvolutionCubeMesh;
        }

        /// <summary>
        /// Fetches the cached material and mesh and records the whole specular convolution into
        /// commandBuffer. In precalculated mode the convolution argument must come from
        /// PrecomputeSpecularConvolution, since its mipmapsData is read for each drawn mip.
        /// </summary>
        public static void ApplyCubemapSpecularConvolution(CommandBuffer commandBuffer, RenderTargetIdentifier inputID, RenderTextureDescriptor inputDescriptor, RenderTargetIdentifier outputID, RenderTextureDescriptor outputDescriptor, int mipmapsMask, int facesMask, CubemapConvolutionMode mode, bool usePrefiltering, uint sampleCount, in PrecomputedConvolution convolution = default)
        {
            var convolutionMaterial = GetConvolutionMaterial(GetConvolutionShader());
            var convolutionCubeMesh = GetConvolutionCubeMesh();

            UpdateSpecularConvolution(commandBuffer,
                inputID, convolutionMaterial, convolutionCubeMesh, outputID,
                mipmapsMask,
                facesMask,
                mode,
                sampleCount,
                usePrefiltering,
                in convolution);
        }

        public static void PrecomputeSpecularConvolution(ref PrecomputedConvolution convolution, uint sampleCount, bool useInputMipmaps, uint resolution)
        {
            // Returns early when a buffer exists and was built from the same sample count, mipmap
            // flag and resolution, so repeated calls cost nothing after the first build.
            if (convolution.buffer != null && convolution.sampleCount == sampleCount && convolution.useInputMipmaps == useInputMipmaps && convolution.resolution == resolution)
                return;
            
            convolution.sampleCount      = sampleCount;
            convolution.useInputMipmaps  = useInputMipmaps;
            convolution.resolution       = resolution;
            // One entry per convolved mip: entry i describes mip i+1, because mip 0 is copied and
            // never convolved.
            convolution.mipmapsData      = new Vector4[MipmapCount - 1];
            
            var samplesData    = new List<Vector4>();
            // This is the roughness for mip 1. It grows by the same step each iteration, so entry
            // i uses (i+1)/7 and the last entry reaches 1.
            var linearRoughness      = 0.14285714285714285714285714285714f; // 1.0f / 7
            var deltaLinearRoughness = linearRoughness;
            var samplesDataOffset    = 0;
            // Without input mipmaps, the sample count ramps from a sixteenth of sampleCount at the
            // first entry to the full count at the last. For sampleCount 256 the minimum is 16,
            // and entry 3 gets Lerp(16, 256, 0.5) = 136. With input mipmaps, every entry uses the
            // full count. A sampleCount below 16 gives a minimum of 1.
            var minSampleCount       = (uint) Mathf.Max(1, sampleCount / 16);

            for (int i = 0; i < MipmapCount - 1; ++i)
            {
                var currentSampleCount = useInputMipmaps
                    ? sampleCount
                    : (uint) Mathf.Lerp(minSampleCount, sampleCount, (float) i / (MipmapCount - 2));

                // First pass to determine the number of valid samples
                uint j = 0;
                // Takes one sequence value per index j and inverts the GGX distribution for
                // cosTheta, with alpha = linearRoughness squared. An index counts as valid when
                // the mirrored direction stays above the horizon, so j ends as the number of
                // indices needed to collect currentSampleCount valid ones.
                for (int k = 0; k < currentSampleCount;)
                {
                    var hammersley       = RandomSequence.RadicalInverseVanDerCorpus(j);
                    var linearRoughness2 = linearRoughness * linearRoughness;
                    var linearRoughness4 = linearRoughness2 * linearRoughness2;
                    var cosTheta         = Mathf.Sqrt((1.0f - hammersley) / (1.0f + (linearRoughness4 - 1.0f) * hammersley));
                    // 2cos²θ − 1 is the z of the direction reflected about a half vector at angle
                    // θ from the normal, so this keeps only samples with positive N·L.
                    if (Mathf.Clamp01(2.0f * cosTheta * cosTheta - 1.0f) > 0.0f)
                    {
                        ++k;
                    }

                    ++j;
                }

                // Second pass to fill all the valid samples.
                var running        = 0;
                var weightTotal    = 0.0f;
                // The second pass spreads RandomSequence.Hammersley over exactly that many indices
                // and again keeps only positive-N·L directions; running counts the kept ones.
                var totalSampleCount = j;
                for (j = 0; j < totalSampleCount; ++j)
                {
                    var hammersley               = RandomSequence.Hammersley(j, totalSampleCount);
                    var halfVectorTangentSpace   = (Vector3) GGXIsotropicDistribution.Sample(hammersley, linearRoughness * linearRoughness);
                    // Reflects the view direction, taken as the normal (0,0,1), about the half
                    // vector: L = 2(N·H)H − N.
                    var lightDirectionTangentSpace = 2.0f * Mathf.Max(Vector3.Dot(Vector3.forward, halfVectorTangentSpace), 0.0f) * halfVectorTangentSpace - Vector3.forward;
                    var nDotL                    = Mathf.Clamp01(lightDirectionTangentSpace.z);

                    if (nDotL > 0.0f)
                    {
                        var H = halfVectorTangentSpace;
                        var VdotH = H.z;
                        var NdotH = H.z;
                        // Because view and normal coincide, VdotH equals NdotH, and this pdf
                        // reduces to the distribution value divided by 4.
                        var pdf = GGXIsotropicDistribution.NDF(H, linearRoughness * linearRoughness) * NdotH / (4.0f * VdotH);

                        // omegaP is the solid angle one sample covers, and omegaS is the solid
                        // angle of one texel of a cubemap with resolution-square faces. Half the
                        // log2 of their ratio, plus a bias of 1, picks the source mip to sample,
                        // clamped at 0; a ratio of 16 gives 0.5·4 + 1 = 3. Without input mipmaps,
                        // every sample reads mip 0.
                        var omegaP = 1.0f / (sampleCount * pdf);
                        var omegaS = 4.0f * Mathf.PI / (6.0f * resolution * resolution);
                        var lodBias = 1.0f;
                        var mipLevel = useInputMipmaps ?
                            Mathf.Max(0.5f * Mathf.Log(omegaP / omegaS, 2f) + lodBias, 0f) :
                            0f;

                        // Stored as the tangent-space light direction in xyz and the source mip
                        // level in w.
                        var data = new Vector4(lightDirectionTangentSpace.x, lightDirectionTangentSpace.y, lightDirectionTangentSpace.z, mipLevel);
                        samplesData.Add(data);

                        weightTotal += nDotL;
                        ++running;
                    }
                }

                // Per-mip parameters: x is linear roughness, y is the start offset of this mip's
                // samples in the shared buffer, z is their count, and w is the reciprocal of their
                // summed N·L weights.
                convolution.mipmapsData[i].x = linearRoughness;
                convolution.mipmapsData[i].y = samplesDataOffset;
                convolution.mipmapsData[i].z = running;
                convolution.mipmapsData[i].w = 1f / weightTotal;

                // Offsets are cumulative: if entry 0 keeps 16 samples, entry 1 starts at 16.
                samplesDataOffset += running;
                linearRoughness += deltaLinearRoughness;
            }

            convolution.buffer?.Dispose();

            var samplesFloat4 = samplesData.ToArray();
            // A stride of four floats matches the Vector4 elements, one per kept sample across all
            // mips.
            convolution.buffer = new ComputeBuffer(samplesFloat4.Length, 4 * sizeof(float), ComputeBufferType.Structured)
            {
                name = "_ConvolutionCubeSamplesDataBuffer"
            };
            convolution.buffer.SetData(samplesFloat4);
        }

        public static void DisposeSpecularConvolution(ref PrecomputedConvolution convolution)
        {
            // Resetting to default clears the buffer reference and the cached inputs, so the next
            // PrecomputeSpecularConvolution call rebuilds everything.
            convolution.buffer?.Release();
            convolution = default;
        }

        private static void UpdateSpecularConvolution(CommandBuffer buffer, RenderTargetIdentifier inputID, Material material,
            Mesh cubeMesh,
            RenderTargetIdentifier outputID, int mipmapsMask, int facesMask,
            CubemapConvolutionMode mode,
            uint sampleCount,
            bool useInputMipmaps,
            in PrecomputedConvolution convolution)
        {
            // Bit 0 of the mip mask selects mip 0, which is copied face by face from the source
            // without filtering.
            if ((mipmapsMask & 1) != 0)
            {
                // First mipmap is simply copied into buffer
                for (var i = 0; i < 6; ++i)
                {
                    if ((facesMask & (1 << i)) != 0)
                    {
                        var dstFace = (int) CubemapFace.PositiveX + i;
                        buffer.CopyTexture(inputID, dstFace, 0, outputID, dstFace, 0);
                    }
                }
            }

            // Mirrors the roughness ramp of PrecomputeSpecularConvolution so mip i gets i/7. For a
            // mask of 0b101, mip 0 is copied and mip 2 is drawn with roughness 2/7.
            var linearRoughness = 0.14285714285714285714285714285714f; // 1.0f / 7
            var deltaLinearRoughness = linearRoughness;
            var passIndex       = mode == CubemapConvolutionMode.Runtime ? Passes.CubemapConvolutionRuntime : Passes.CubemapConvolutionPrecalc;
            
            // These settings are shared by every draw below, so they are set once before the mip
            // loop.
            buffer.SetKeyword(Keywords.PrefilteredMipmaps, useInputMipmaps);
            buffer.SetProjectionMatrix(_Projection);
            buffer.SetGlobalBuffer(Uniforms.SamplesData, convolution.buffer);
            buffer.SetGlobalTexture(Uniforms.SkyboxTexture, inputID);

            for (var mipIndex = 1; mipIndex < MipmapCount; ++mipIndex)
            {
                if ((mipmapsMask & (1 << mipIndex)) != 0)
                {
                    if (mode == CubemapConvolutionMode.Runtime)
                    {
                        // The runtime pass gets a sample count of at least 1 and, under the
                        // LinearRoughness name, the squared roughness.
                        buffer.SetGlobalInt(Uniforms.SampleCount, (int) Mathf.Max(1, sampleCount));
                        var linearRoughness2 = linearRoughness * linearRoughness;
                        buffer.SetGlobalFloat(Uniforms.LinearRoughness, linearRoughness2);
                    }
                    else
                    {
                        // Uses mipIndex − 1 because mipmapsData has no entry for the copied mip 0.
                        buffer.SetGlobalVector(Uniforms.MipmapParameters, convolution.mipmapsData[mipIndex - 1]);
                    }

                    for (var i = 0; i < 6; ++i)
                    {
                        if ((facesMask & (1 << i)) != 0)
                        {
                            var face = (CubemapFace) ((int)CubemapFace.PositiveX + i);
                            
                            buffer.SetViewMatrix(_Views[(int) face - (int) CubemapFace.PositiveX]);

                            buffer.SetRenderTarget(outputID, mipIndex, face);
                            buffer.DrawMesh(cubeMesh, Matrix4x4.identity, material, 0, passIndex);
                        }
                    }
                }

                // Advanced for every mip, drawn or skipped, so the roughness stays tied to the mip
                // index.
                linearRoughness += deltaLinearRoughness;
            }
        }

        /// <summary>
        /// Draws all six faces with the given material and pass into one mip of output; there is no
        /// face mask here.
        /// </summary>
        public static void BlitCubemap(
            CommandBuffer cmdBuffer,
            Material material,
            RenderTargetIdentifier output,
            int materialPass = 0,
            int outputMip    = 0
        )
        {
            var convolutionCubeMesh = GetConvolutionCubeMesh();

            cmdBuffer.SetProjectionMatrix(_Projection);

            for (var i = 0; i < 6; ++i)
            {
                var face = (CubemapFace) ((int) CubemapFace.PositiveX + i);
                cmdBuffer.SetViewMatrix(_Views[(int) face - (int) CubemapFace.PositiveX]);
                cmdBuffer.SetRenderTarget(output, outputMip, face);
                cmdBuffer.DrawMesh(convolutionCubeMesh, Matrix4x4.identity, material, 0, materialPass);
            }
        }

        /// <summary>
        /// Sets the source texture, illuminance, rotation and source mip as global shader values,
        /// then blits with this helper's own material and its CubemapBlit pass.
        /// </summary>
        public static void BlitCubemap(
            CommandBuffer cmdBuffer,
            RenderTargetIdentifier input,
            RenderTargetIdentifier output,
            float illuminance = 1.0f,
            float rotation = 0,
            int inputMip = 0,
            int outputMip = 0)
        {
            var convolutionMaterial = GetConvolutionMaterial(GetConvolutionShader());

            cmdBuffer.SetGlobalTexture(Uniforms.SkyboxTexture, input);
            cmdBuffer.SetGlobalFloat(Uniforms.SkyboxIlluminance, illuminance);
            cmdBuffer.SetGlobalFloat(Uniforms.SkyboxRotation, rotation);
            cmdBuffer.SetGlobalInt(Uniforms.MipIndex, inputMip);

            BlitCubemap(cmdBuffer, convolutionMaterial, output, Passes.CubemapBlit, outputMip);
        }

        /// <summary>
        /// Single-face form of BlitCubemap, using the view indexed by the face's offset from
        /// PositiveX.
        /// </summary>
        public static void BlitCubemapFace(
            CommandBuffer cmdBuffer,
            Material material,
            RenderTargetIdentifier output,
            CubemapFace face,
            int materialPass = 0,
            int outputMip    = 0
        )
        {
            var convolutionCubeMesh = GetConvolutionCubeMesh();

            cmdBuffer.SetProjectionMatrix(_Projection);

            var i = (int) face - (int) CubemapFace.PositiveX;
            cmdBuffer.SetViewMatrix(_Views[i]);
            cmdBuffer.SetRenderTarget(output, outputMip, face);
            cmdBuffer.DrawMesh(convolutionCubeMesh, Matrix4x4.identity, material, 0, materialPass);
        }

        /// <summary>
        /// Single-face counterpart of the overload that sets the skybox globals before blitting.
        /// </summary>
        public static void BlitCubemapFace(
            CommandBuffer cmdBuffer,
            RenderTargetIdentifier input,
            RenderTargetIdentifier output,
            CubemapFace face,
            float illuminance = 1.0f,
            float rotation    = 0,
            int inputMip      = 0,
            int outputMip     = 0
        )
        {
            var convolutionMaterial = GetConvolutionMaterial(GetConvolutionShader());

            cmdBuffer.SetGlobalTexture(Uniforms.SkyboxTexture, input);
            cmdBuffer.SetGlobalFloat(Uniforms.SkyboxIlluminance, illuminance);
            cmdBuffer.SetGlobalFloat(Uniforms.SkyboxRotation, rotation);
            cmdBuffer.SetGlobalInt(Uniforms.MipIndex, inputMip);

            BlitCubemapFace(cmdBuffer, convolutionMaterial, output, face, Passes.CubemapBlit, outputMip);
        }
        
        /// <summary>
        /// Writes the selected cubemap mips into matching mips of a 2D texture region, with one
        /// draw per mip. The face mask is sent to the shader as a uniform rather than selecting
        /// draws.
        /// </summary>
        public static void BlitCubemapToOctahedral(CommandBuffer cmdBuffer, RenderTargetIdentifier input, RenderTexture output, RectInt viewport, int mipMapsMask, int facesMask)
        {
            var convolutionMaterial = GetConvolutionMaterial(GetConvolutionShader());
            var convolutionCubeMesh = GetConvolutionCubeMesh();

            var x        = viewport.x;
            var y        = viewport.y;

            var width   = viewport.width;
            var height  = viewport.height;
            var texWidth  = output.width;
            var texHeight = output.height;

            cmdBuffer.BeginSample("BlitCubemapToOctahedral");
            cmdBuffer.SetGlobalTexture(Uniforms.SkyboxTexture, input);
            cmdBuffer.SetProjectionMatrix(_Projection);
            // A single fixed view serves the one draw made per mip.
            cmdBuffer.SetViewMatrix(_Views[5]);
            cmdBuffer.SetGlobalInt(Uniforms.FacesMask, facesMask);

            for (var mipIndex = 0; mipIndex < MipmapCount; ++mipIndex)
            {
                if ((mipMapsMask & (1 << mipIndex)) != 0)
                {
                    cmdBuffer.SetRenderTarget(output, mipIndex);
                    cmdBuffer.SetViewport(new Rect(x, y, width, height));
                    cmdBuffer.SetGlobalInt(Uniforms.MipIndex, mipIndex);
                    cmdBuffer.SetGlobalVector(Uniforms.TexelSize, TextureHelper.GetTextureTexelSize(texWidth, texHeight));
                    cmdBuffer.SetGlobalVector(Uniforms.Viewport, new Vector4(x, y, width, height));
                    cmdBuffer.DrawMesh(convolutionCubeMesh, Matrix4x4.identity,
                        convolutionMaterial, 0, Passes.BlitCubeMapToOctahedral);
                }

                // Region and texture size halve with integer division after each mip, drawn or
                // not, so they follow the mip chain. A 256×256 region at (64,32) on a 1024 texture
                // becomes 128×128 at (32,16) on 512 for mip 1, and odd sizes round down.
                x /= 2;
                y /= 2;
                width /= 2;
                height /= 2;
                texWidth /= 2;
                texHeight /= 2;
            }
            cmdBuffer.EndSample("BlitCubemapToOctahedral");
        }

        /// <summary>
        /// Reverse of BlitCubemapToOctahedral: for each selected mip it reads the given region of
        /// input and draws every selected face of output at that mip, with invert choosing the
        /// inverted pass.
        /// </summary>
        public static void BlitOctahedralToCubemap(CommandBuffer cmdBuffer, RenderTexture input, RectInt viewport, RenderTargetIdentifier output, int mipMapsMask, int facesMask,
            bool invert = false)
        {
            var convolutionMaterial = GetConvolutionMaterial(GetConvolutionShader());
            var convolutionCubeMesh = GetConvolutionCubeMesh();

            var x        = viewport.x;
            var y        = viewport.y;

            var width   = viewport.width;
            var height  = viewport.height;

            var texWidth  = input.width;
            var texHeight = input.height;

            cmdBuffer.BeginSample("BlitOctahedralToCubemap");
            cmdBuffer.SetGlobalTexture(Uniforms.Texture, input);
            cmdBuffer.SetProjectionMatrix(_Projection);

            for (var mipIndex = 0; mipIndex < MipmapCount; ++mipIndex)
            {
                if ((mipMapsMask & (1 << mipIndex)) != 0)
                {
                    cmdBuffer.SetGlobalInt(Uniforms.MipIndex, mipIndex);
                    cmdBuffer.SetGlobalVector(Uniforms.TexelSize,
                        TextureHelper.GetTextureTexelSize(texWidth, texHeight));
                    cmdBuffer.SetGlobalVector(Uniforms.Viewport, new Vector4(x, y, width, height));

                    for (var i = 0; i < 6; ++i)
                    {
                        if ((facesMask & (1 << i)) != 0)
                        {
                            var face = (CubemapFace) ((int) CubemapFace.PositiveX + i);
                            cmdBuffer.SetViewMatrix(_Views[(int) face - (int) CubemapFace.PositiveX]);

                            cmdBuffer.SetRenderTarget(output, mipIndex, face);
                            cmdBuffer.DrawMesh(convolutionCubeMesh, Matrix4x4.identity, convolutionMaterial, 0,
                                (invert) ? Passes.BlitOctahedralToCubeMapInverted : Passes.BlitOctahedralToCubeMap);
                        }
                    }
                }

                // Same halving as in BlitCubemapToOctahedral, so mip n reads the region scaled
                // down by 2^n.
                x /= 2;
                y /= 2;
                width /= 2;
                height /= 2;
                texWidth /= 2;
                texHeight /= 2;
            }

            cmdBuffer.EndSample("BlitOctahedralToCubemap");
        }
        #endregion
    }
}
