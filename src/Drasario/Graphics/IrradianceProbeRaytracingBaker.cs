/*
 * Bakes irradiance probes on the GPU by ray tracing and returns L2 spherical harmonics plus a
 * validity value for each probe. Callers set up an IrradianceProbeRaytracingData with CreateData,
 * fill its chunks through SetAdditionalBakedProbes, run Bake, gather the results with
 * RetrieveBakeResult and free them with ClearBakeResult. BakeSample holds everything one bake
 * needs: the acceleration structure, light and sky inputs, and probe buffers sized for the largest
 * chunk. Each chunk is traced into one radiance texture slice per probe, resolved to SH by a
 * compute pass and read back into its own arrays. DebugProbe runs the same pipeline for a single
 * position.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class IrradianceProbeRaytracingBaker
    {
        #region Buffers and Enums
        /// <summary>
        /// Per-bake parameters. radianceTexResolution sets the width and height of each probe's
        /// radiance slice and so the ray dispatch size. The ray counts go to the shader unchanged.
        /// When shSampleCount is zero, Resolve does nothing and the SH and validity buffers are not
        /// written.
        /// </summary>
        [System.Serializable]
        public struct BakeSettings
        {
            public uint radianceTexResolution;
            public uint directRaysPerPixel;
            public uint indirectRaysPerPixel;
            public uint shSampleCount;
        }

        public static class DefaultShaderNames
        {
            public const string Raytracing = "IrradianceProbeRayGen";
        }

        public static class KernelNames
        {
            public const string SHResolve = "SHResolve";
        }

        public static class RayGenerationNames
        {
            public const string IrradianceProbeGenRays = "IrradianceProbeGenRays";
        }

        public static class RayTracingShaderPass
        {
            public const string SurfaceData = "SurfaceData";
        }

        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are looked up once when this class is first used, then passed to the
            /// CommandBuffer ray tracing setters for every dispatch.
            /// </summary>
            public static readonly int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");

            // output 
            public static readonly int PositionBufferProperty = Shader.PropertyToID("_PositionBuffer");
            public static readonly int RWTempRadianceTextureProperty = Shader.PropertyToID("_RWTempRadianceTexture");
            public static readonly int RWTempValidityBufferProperty = Shader.PropertyToID("_RWTempValidityBuffer");

            // raytracing properties
            public static readonly int UseNVSERProperty = Shader.PropertyToID("_UseNVSER");
            public static readonly int DirectRayCountProperty = Shader.PropertyToID("_DirectRayCount");
            public static readonly int IndirectRayCountProperty = Shader.PropertyToID("_IndirectRayCount");

            // skybox
            public static int SkyboxTextureProperty = Shader.PropertyToID("_SkyboxTexture");
            public static int SkyboxRotationProperty = Shader.PropertyToID("_SkyboxRotation");
            public static int SkyboxIlluminanceProperty = Shader.PropertyToID("_SkyboxIlluminance");
            public static int SkyboxDistributionBufferProperty = Shader.PropertyToID("_SkyboxDistributionBuffer");
            public static int SkyboxDistributionResolutionProperty =
                Shader.PropertyToID("_SkyboxDistributionResolution");

            // lights
            public static readonly int WSSunLightDirectionProperty = Shader.PropertyToID("_WSSunLightDirection");
            public static readonly int SunLightColorProperty = Shader.PropertyToID("_SunLightColor");
            public static readonly int HasSunLightProperty = Shader.PropertyToID("_HasSunLight");
            public static readonly int LightCountProperty = Shader.PropertyToID("_LightCount");
            public static readonly int LightDataProperty = Shader.PropertyToID("_LightData");
            public static readonly int BakedLightCountProperty = Shader.PropertyToID("_BakedLightCount");
        }
        #endregion

        #region Public methods

        public static IrradianceProbeRaytracingData CreateData(int chunkCount)
        {
            return IrradianceProbeRaytracingData.Create(chunkCount);
        }

        /// <summary>
        /// Fire-and-forget async method: control returns to the caller at the first await, and the
        /// result arrives only through callback. When accelerationStructure is null, one is built
        /// here and handed to callback, so the receiver owns it and must dispose it. Every chunk
        /// must already hold positions and result arrays, because chunk sizes set the GPU buffer
        /// sizes.
        /// </summary>
        public static async void Bake(BakeSettings bakeSettings,
            bool isBakingInvalidProbes,
            IrradianceProbeRaytracingData data,
            System.Action<RayTracingAccelerationStructure> callback,
            RayTracingAccelerationStructure accelerationStructure = null,
            int parentProgressId = -1)
        {
            int chunkCount = data.chunks.Length;
            IDrasarioLogger.Log<GraphicsLogTag>($"Starting bake with {chunkCount} chunks.");

            // probe count
            uint totalProbeCount = 0;
            uint maxProbeCount = 0;
            // The largest chunk sets the size of the shared probe buffers, which every chunk then
            // reuses. For example, chunks of 300, 1200 and 50 probes give maxProbeCount 1200.
            for (int chunkIndex = 0; chunkIndex < chunkCount; ++chunkIndex)
            {
                uint chunkProbeCount = (uint)data.chunks[chunkIndex].positions.Length;
                maxProbeCount = math.max(maxProbeCount, chunkProbeCount);
                totalProbeCount += chunkProbeCount;
            }

            // baking
            var cmdBuffer = new CommandBuffer();
            // Create records the light upload, the sky cubemap blit and, if needed, the
            // acceleration structure build into cmdBuffer. Those commands run together with the
            // first chunk's dispatch when that buffer is executed.
            var bakeSample = BakeSample.Create(cmdBuffer, bakeSettings, maxProbeCount, accelerationStructure);
            if (BakeSample.IsValid(in bakeSample))
            {
                // SetBool is called on the shader object, not through the command buffer, so the
                // setting stays on the shader for every chunk dispatched below.
                if (NVAPIPlugin.IsShaderExecutionReorderingSupported)
                {
                    NVAPIPlugin.SetupNVAPI(bakeSample.rayGenShader, 1);
                    bakeSample.rayGenShader.SetBool(Uniforms.UseNVSERProperty, true);
                }
                else
                {
                    bakeSample.rayGenShader.SetBool(Uniforms.UseNVSERProperty, false);
                }

                int chunkIndex = 0;
                while (chunkIndex < chunkCount)
                {
                    // Each chunk overwrites the same shared GPU buffers, so its results must be
                    // read back before the next chunk is recorded.
                    BakeSample.Execute(in bakeSample, cmdBuffer, data.chunks[chunkIndex].positions);
                    UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
                    cmdBuffer.Clear();

                    // GraphicsBuffer.GetData is a blocking readback that waits for the GPU to
                    // finish the commands just executed. It fills the chunk's arrays, which are
                    // exactly the chunk's probe count long, from the start of the larger shared
                    // buffers.
                    Chunk.CopyToReadback(ref data.chunks[chunkIndex], in bakeSample.probes.outputSHBuffer,
                        in bakeSample.probes.outputValidityBuffer);

                    // Hands control back to the caller's synchronization context between chunks,
                    // so in Unity the main thread keeps running frames during a long bake. The
                    // loop resumes on a later continuation.
                    await Task.Yield();
                    ++chunkIndex;
                }

                await Task.Yield();

                // Submits any GPU work still queued before the sample's resources are released.
                GL.Flush();
            }

            // Read before BakeSample.Dispose, which nulls the field. Dispose does not release the
            // structure itself, so it survives and reaches the callback.
            accelerationStructure = bakeSample.accelerationStructure;

            cmdBuffer.Dispose();
            BakeSample.Dispose(ref bakeSample);

            IDrasarioLogger.Log<GraphicsLogTag>($"Bake finished for {chunkCount} chunks.");

            callback?.Invoke(accelerationStructure);
        }

        /// <summary>
        /// Traces one probe at position and returns its SH and validity. dest receives copies of
        /// radiance texture slice 0 in its element 0 before the resolve and in its element 1 after
        /// it, so it needs at least two elements of matching size and format. A non-null
        /// accelerationStructure stays owned by the caller.
        /// </summary>
        public static ProbeResult DebugProbe(BakeSettings settings,
            Vector3 position, RenderTexture dest, RayTracingAccelerationStructure accelerationStructure = null)
        {
            var result = new ProbeResult();

            var cmdBuffer = new CommandBuffer();
            var bakeSample = BakeSample.Create(cmdBuffer, settings, 1, accelerationStructure);
            // Executed right away, unlike in Bake, so lights, sky and the acceleration structure
            // are ready before the single probe is traced.
            UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
            cmdBuffer.Clear();

            if (BakeSample.IsValid(in bakeSample))
            {
                // The one-element array makes the dispatch depth 1, so only slice 0 of the
                // radiance texture is written.
                var probePositions = new Vector3[] { position };

                if (NVAPIPlugin.IsShaderExecutionReorderingSupported)
                {
                    NVAPIPlugin.SetupNVAPI(bakeSample.rayGenShader, 1);
                    bakeSample.rayGenShader.SetBool(Uniforms.UseNVSERProperty, true);
                }
                else
                {
                    bakeSample.rayGenShader.SetBool(Uniforms.UseNVSERProperty, false);
                }

                BakeSample.Raytrace(in bakeSample, cmdBuffer, probePositions);

                // debug copy (radiance OR full result if sh sample count equals 0)
                cmdBuffer.CopyTexture(bakeSample.probes.tmpRadianceTexture, 0, dest, 0);

                // Resolves one probe, with probeIndex 0 passed through to the resolve pass.
                BakeSample.Resolve(in bakeSample, cmdBuffer, 1, 0);

                // debug copy
                cmdBuffer.CopyTexture(bakeSample.probes.tmpRadianceTexture, 0, dest, 1);

                UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
                cmdBuffer.Clear();

                // read back (debug only)
                var valid = new float[1];
                // Blocking readbacks of element 0 only. The shared buffers were sized for one
                // probe in Create above.
                bakeSample.probes.outputValidityBuffer.unity.GetData(valid);
                result.validity = valid[0];

                var sh = new SphericalHarmonicsL2[1];
                bakeSample.probes.outputSHBuffer.unity.GetData(sh);
                result.sh = sh[0];
            }

            cmdBuffer.Dispose();
            // A structure built here has no other owner, so it is released with the sample.
            if (accelerationStructure == null && bakeSample.accelerationStructure != null)
            {
                bakeSample.accelerationStructure.Dispose();
            }
            BakeSample.Dispose(ref bakeSample);
            return result;
        }

        /// <summary>
        /// Joins the per-chunk results, in chunk order, into one array sized to the total probe
        /// count. For example, chunks of 3 and 5 probes are written at offsets 0 and 3 of an
        /// 8-entry result. The probe order matches the order in which positions were assigned to
        /// chunks.
        /// </summary>
        public static IrradianceProbeBakeData RetrieveBakeResult(in IrradianceProbeRaytracingData data)
        {
            // probe count
            uint totalProbeCount = 0;
            for (int chunkIndex = 0; chunkIndex < data.chunks.Length; ++chunkIndex)
            {
                ref readonly Chunk chunk = ref data.chunks[chunkIndex];
                totalProbeCount += (uint)chunk.positions.Length;
            }

            var shs = IrradianceProbeBakeData.Create((int)totalProbeCount);
            uint probeOffset = 0;
            for (uint i = 0; i < data.chunks.Length; i++)
            {
                ref readonly var chunk = ref data.chunks[i];
                Chunk.CopyToBakeResult(in chunk, shs.shs, shs.probeValidity, probeOffset,
                    (uint)chunk.positions.Length);
                probeOffset += (uint)chunk.positions.Length;
            }

            return shs;
        }

        /// <summary>
        /// Releases only the CPU-side chunk arrays. No GPU resources are held between calls.
        /// </summary>
        public static void ClearBakeResult(ref IrradianceProbeRaytracingData data)
        {
            IrradianceProbeRaytracingData.Dispose(ref data);
        }

        /// <summary>
        /// Fills one chunk with a copy of positions[offset .. offset + count], clamped to the end
        /// of the array. An out-of-range chunkIndex is ignored.
        /// </summary>
        public static void SetAdditionalBakedProbes(ref IrradianceProbeRaytracingData data,
            int chunkIndex, Vector3[] positions, uint offset, uint count)
        {
            IrradianceProbeRaytracingData.SetAdditionalBakedProbes(ref data, chunkIndex, positions, offset, count);
        }
        #endregion

        #region Internal structures
        /// <summary>
        /// CPU-side result for a single probe, returned by DebugProbe.
        /// </summary>
        public struct ProbeResult
        {
            public SphericalHarmonicsL2 sh;
            public float validity;

            public static string ToString(in ProbeResult result)
            {
                // Prints the nine L2 coefficients on one line each. SphericalHarmonicsL2[c, i]
                // indexes colour channel c (0 to 2, red, green, blue) and coefficient i.
                var str = $"[Validity : {result.validity}]\n Values : [\n";
                for (int i = 0; i < 9; ++i)
                {
                    str += $"{i} : {result.sh[0, i]}, {result.sh[1, i]}, {result.sh[2, i]}\n";
                }

                str += "]\n";

                return str;
            }
        }

        /// <summary>
        /// One batch of probes. All three arrays have the same length, so index k in the results
        /// belongs to positions[k].
        /// </summary>
        public struct Chunk
        {
            public Vector3[] positions;
            public SphericalHarmonicsL2[] resultSHs;
            public float[] resultsValidity;

            /// <summary>
            /// Copies a slice of positions into a new chunk and allocates result arrays of the same
            /// length. The count is clamped to what remains after offset: with 10 positions, offset
            /// 4 and count 8, the chunk holds 6 probes starting at index 4.
            /// </summary>
            public static unsafe Chunk Create(Vector3[] positions, uint offset, uint count)
            {
                count = math.min((uint)positions.Length - offset, count);

                var chunk = new Chunk
                {
                    positions = new Vector3[count],
                    resultSHs = new SphericalHarmonicsL2[count],
                    resultsValidity = new float[count],
                };

                fixed (Vector3* src = positions)
                fixed (Vector3* dest = chunk.positions)
                {
                    // Raw byte copy of count Vector3 values starting offset elements into the
                    // source. This relies on the source holding at least offset + count entries,
                    // which the clamp above provides.
                    UnsafeUtility.MemCpy(
                        dest,
                        src + (long)offset,
                        UnsafeUtility.SizeOf<Vector3>() * (long)count);
                }

                return chunk;
            }

            /// <summary>
            /// Drops the array references so the garbage collector can free them. Nothing is
            /// pooled.
            /// </summary>
            public static void Dispose(ref Chunk chunk)
            {
                chunk.positions = null;
                chunk.resultSHs = null;
                chunk.resultsValidity = null;
            }

            public static void CopyToReadback(ref Chunk chunk,
                in NativeUnityResource.GraphicsBuffer shBuffer,
                in NativeUnityResource.GraphicsBuffer validityBuffer)
            {
                shBuffer.unity.GetData(chunk.resultSHs);
                validityBuffer.unity.GetData(chunk.resultsValidity);
            }

            /// <summary>
            /// Writes count SH values and count validity floats into the destination arrays at
            /// index offset. The caller must give destinations with at least offset + count
            /// entries, and count no larger than the chunk's result arrays. The validity copy uses
            /// 4 bytes per float.
            /// </summary>
            public static unsafe void CopyToBakeResult(in Chunk chunk,
                SphericalHarmonicsL2[] shDest, float[] validityDest, uint offset, uint count)
            {
                fixed (SphericalHarmonicsL2* src = chunk.resultSHs)
                fixed (SphericalHarmonicsL2* dest = shDest)
                {
                    UnsafeUtility.MemCpy(
                        dest + offset,
                        src,
                        sizeof(SphericalHarmonicsL2) * (long)count);
                }

                fixed (float* src = chunk.resultsValidity)
                fixed (float* dest = validityDest)
                {
                    UnsafeUtility.MemCpy(
                        dest + offset,
                        src,
                        4 * count);
                }
            }
        }

        /// <summary>
        /// Light inputs for the ray generation shader. buffer holds baked lights first and mixed
        /// lights after them, so the shader can split entries by index using bakedCount.
        /// </summary>
        public struct LightParams
        {
            public GraphicsBuffer buffer;
            public uint bakedCount;
            public uint count;

            public float3 wsSunDirection;
            public float4 sunColor;
            public bool hasSunLight;

            public static LightParams Create(CommandBuffer cmdBuffer)
            {
                // Sized for every registered light, but only baked and mixed lights are stored.
                // The array can therefore be longer than count.
                int totalLightCount = GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Count;
                var lightData = new LightGPUData[totalLightCount];

                int sunIndex = -1;

                // gather baked lights
                uint bakedLightCount = 0;
                // Baked lights fill the first slots. With 2 baked, 3 mixed and 1 realtime light,
                // entries 0 to 1 are baked, 2 to 4 are mixed, bakedCount is 2 and count is 5.
                for (int i = 0; i < totalLightCount; ++i)
                {
                    if (i == sunIndex)
                        continue;

                    ref var drasarioLightData = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.GetAt(i);
                    if (drasarioLightData.lightmapBakeType == LightmapBakeType.Baked)
                    {
                        // Packs each light with a zero offset and an intensity scale of 1. The
                        // third argument records whether the light has any shadow type set.
                        lightData[bakedLightCount++] = drasarioLightData.Pack(float3.zero, 1.0f,
                            drasarioLightData.shadowType != ShadowType.None, drasarioLightData.lightmapBakeType);
                    }
                }

                // gather mixed lights
                uint mixedLightCount = 0;
                // Second pass over the same lights, appending mixed lights right after the baked
                // ones.
                for (int i = 0; i < totalLightCount; ++i)
                {
                    if (i == sunIndex)
                        continue;

                    ref var drasarioLightData = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.GetAt(i);
                    if (drasarioLightData.lightmapBakeType == LightmapBakeType.Mixed)
                    {
                        lightData[bakedLightCount + mixedLightCount++] = drasarioLightData.Pack(float3.zero, 1.0f,
                            drasarioLightData.shadowType != ShadowType.None, drasarioLightData.lightmapBakeType);
                    }
                }

                // sun data
                var sunColor = Color.black;
                var wsSunDirection = (float3)Vector3.down;

                if (sunIndex != -1)
                {
                    ref var drasarioLightData = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.GetAt(
                        sunIndex);
                    sunColor = drasarioLightData.ComputeColor(1.0f);
                    wsSunDirection = Vector3.Normalize(-drasarioLightData.localToWorldMatrix.c2.xyz);
                }

                // gpu buffer
                uint lightCount = bakedLightCount + mixedLightCount;
                // Keeps at least one element so a GPU buffer can still be created and bound when
                // no light qualifies. In that case no data is uploaded, and count 0 tells the
                // shader to ignore the buffer.
                var lightDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, math.max(1, (int)lightCount),
                    UnsafeUtility.SizeOf<LightGPUData>());
                lightDataBuffer.name = "IrradianceProbe.LightBuffer";
                if (lightCount > 0)
                {
                    // Recorded into cmdBuffer, so the upload happens when the caller executes the
                    // buffer, before the dispatch that reads it.
                    cmdBuffer.SetBufferData(lightDataBuffer, lightData, 0, 0, (int)lightCount);
                }

                return new LightParams
                {
                    hasSunLight = sunIndex != -1,
                    buffer = lightDataBuffer,
                    count = lightCount,
                    bakedCount = bakedLightCount,
                    sunColor = (Vector4)sunColor,
                    wsSunDirection = wsSunDirection
                };
            }

            /// <summary>
            /// Binds the sun values, both light counts and the light buffer on the ray generation
            /// shader through the command buffer.
            /// </summary>
            public static void Execute(CommandBuffer cmdBuffer, RayTracingShader rayGenShader,
                in LightParams lightParams)
            {
                // Sun
                cmdBuffer.SetRayTracingVectorParam(rayGenShader, Uniforms.WSSunLightDirectionProperty,
                    (Vector3)lightParams.wsSunDirection);
                cmdBuffer.SetRayTracingVectorParam(rayGenShader, Uniforms.SunLightColorProperty, lightParams.sunColor);
                cmdBuffer.SetRayTracingFloatParam(rayGenShader, Uniforms.HasSunLightProperty,
                    lightParams.hasSunLight ? 1.0f : 0.0f);

                // lights
                cmdBuffer.SetRayTracingIntParam(rayGenShader, Uniforms.LightCountProperty, (int)lightParams.count);
                cmdBuffer.SetRayTracingIntParam(rayGenShader, Uniforms.BakedLightCountProperty,
                    (int)lightParams.bakedCount);
                cmdBuffer.SetRayTracingBufferParam(rayGenShader, Uniforms.LightDataProperty, lightParams.buffer);
            }

            /// <summary>
            /// Releases the GPU buffer, and a second call finds buffer null and does nothing.
            /// </summary>
            public static void Dispose(ref LightParams lightParams)
            {
                if (lightParams.buffer != null)
                {
                    lightParams.buffer.Dispose();
                    lightParams.buffer = null;
                }

                lightParams.count = 0;
            }
        }

        /// <summary>
        /// Sky inputs for the ray generation shader. texture points either at the sky's own texture
        /// or at proceduralTexture, which this struct owns and releases in Dispose.
        /// </summary>
        public struct SkyParams
        {
            public RenderTargetIdentifier texture;
            public float rotation;
            public float illuminance;
            public int distributionResolution;
            public GraphicsBuffer distributionBuffer;

            public RenderTexture proceduralTexture;

            /// <summary>
            /// A procedural sky is rendered into a new 2048×2048 float cubemap through a copy of
            /// its material. Any other sky binds its texture directly. The blit is only recorded
            /// into cmdBuffer, so the cubemap's contents exist only once the caller executes it.
            /// </summary>
            public static unsafe SkyParams Create(CommandBuffer cmdBuffer)
            {
                var skyProperties = SkyProperties.Create();

                RenderTargetIdentifier texture;
                RenderTexture proceduralTexture = null;
                GraphicsBuffer distributionBuffer = null;
                uint distributionResolution = 0;

                if (skyProperties.isProcedural)
                {
                    proceduralTexture = new RenderTexture(new RenderTextureDescriptor(2048, 2048, RenderTextureFormat.ARGBFloat)
                    {
                        dimension = TextureDimension.Cube,
                        volumeDepth = 1,
                        autoGenerateMips = false,
                        mipCount = 1,
                        enableRandomWrite = false,
                        depthBufferBits = 0,
                    });
                    proceduralTexture.name = "ProceduralSky";
                    proceduralTexture.Create();

                    var skyMaterial = new Material(skyProperties.material);
                    bool hasSkyGenerator = false;

                    ComputeShader skyGeneratorShader = null;
                    if (hasSkyGenerator)
                    {
                        hasSkyGenerator = skyGeneratorShader != null;
                    }

                    // Starts from every sky flag and removes GenerateProcedural when no generator
                    // shader is available, before the flags set the material's keywords.
                    var flags = SkyProperties.Flags.Everything;
                    if (!hasSkyGenerator)
                    {
                        flags &= ~SkyProperties.Flags.GenerateProcedural;
                    }

                    // set cbuffer and keywords
                    SkyProperties.ApplyProceduralKeywords(cmdBuffer, skyMaterial, flags);

                    // generate texture
                    ImageBasedLightingHelper.BlitCubemap(cmdBuffer, skyMaterial, proceduralTexture, 0, 0);

                    // skipping everything can generation if we already do this in the shader
                    if (hasSkyGenerator)
                    {
                        distributionResolution = 1024;

                        var tableSampler =
                            GPUAliasTableSampling.Create(skyGeneratorShader, distributionResolution);
                        var cmd = new UnityEngine.Rendering.CommandBuffer();
                        GPUAliasTableSampling.TextureRequest.ComputeWeightFromTexture(ref tableSampler.textureRequest,
                            cmdBuffer, proceduralTexture, tableSampler.textureRequest.weightBuffer);
                        UnityEngine.Graphics.ExecuteCommandBuffer(cmd);
                        cmd.Dispose();

                        // we take lots of shortcuts here, assuming there is no V axis warping, cos PDF calculation
                        // these should not change on the entire skybox
                        var weightBuffer = new float[tableSampler.textureRequest.weightBuffer.count];
                        tableSampler.textureRequest.weightBuffer.GetData(weightBuffer);


                        fixed (float* weights = weightBuffer)
                        {
                            GPUAliasTableSampling.UpdateTable(ref tableSampler, cmdBuffer, weights,
                                (uint)weightBuffer.Length);
                        }

                        distributionBuffer = tableSampler.tableBuffer;
                    }

                    texture = proceduralTexture;
                }
                else
                {
                    texture = skyProperties.texture;
                }

                var sky = new SkyParams
                {
                    texture = texture,
                    rotation = skyProperties.rotation,
                    illuminance = skyProperties.illuminance,
                    proceduralTexture = proceduralTexture,
                    distributionBuffer = distributionBuffer,
                    distributionResolution = (int)distributionResolution
                };

                return sky;
            }

            /// <summary>
            /// The distribution resolution is always sent, but the distribution buffer is bound
            /// only when it exists and its resolution is positive. With a resolution of 0, the
            /// shader has no table to sample.
            /// </summary>
            public static void Execute(CommandBuffer cmdBuffer, RayTracingShader rayGenShader,
                in SkyParams skyParams)
            {
                cmdBuffer.SetRayTracingTextureParam(rayGenShader, Uniforms.SkyboxTextureProperty,
                    skyParams.texture);
                cmdBuffer.SetRayTracingFloatParam(rayGenShader, Uniforms.SkyboxRotationProperty,
                    skyParams.rotation);
                cmdBuffer.SetRayTracingFloatParam(rayGenShader, Uniforms.SkyboxIlluminanceProperty,
                    skyParams.illuminance);
                cmdBuffer.SetRayTracingIntParam(rayGenShader, Uniforms.SkyboxDistributionResolutionProperty,
                    skyParams.distributionResolution);

                if (skyParams.distributionBuffer != null && skyParams.distributionResolution > 0)
                {
                    cmdBuffer.SetRayTracingBufferParam(rayGenShader, Uniforms.SkyboxDistributionBufferProperty,
                        skyParams.distributionBuffer);
                }
            }

            /// <summary>
            /// Frees only what Create allocated here. A non-procedural sky texture belongs to the
            /// sky settings and is left alone.
            /// </summary>
            public static void Dispose(ref SkyParams skyParams)
            {
                if (skyParams.proceduralTexture != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref skyParams.proceduralTexture);
                }

                if (skyParams.distributionBuffer != null)
                {
                    skyParams.distributionBuffer.Dispose();
                    skyParams.distributionBuffer = null;
                }
            }
        }

        /// <summary>
        /// Per-bake probe resources, all sized for the largest chunk and reused for every chunk.
        /// tmpRadianceTexture has one array slice per probe, and the SH and validity buffers have
        /// one element per probe.
        /// </summary>
        public struct ProbeParams
        {
            public UnityUploadBuffer inputPositionBuffer;
            public RenderTexture tmpRadianceTexture;
            public NativeUnityResource.GraphicsBuffer outputSHBuffer;
            public NativeUnityResource.GraphicsBuffer outputValidityBuffer;

            // raytrace
            public uint directRayCount;
            public uint indirectRayCount;
            public uint shSampleCount;

            /// <summary>
            /// Allocates the buffers for maxProbeCount probes. The radiance texture array holds
            /// maxProbeCount slices of radianceTexResolution squared ARGBFloat texels, with random
            /// write enabled so the ray generation shader can write it.
            /// </summary>
            public static unsafe ProbeParams Create(uint maxProbeCount, in BakeSettings settings)
            {
                // probes
                var sharedIrradianceBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, (int)maxProbeCount,
                    UnsafeUtility.SizeOf<SphericalHarmonicsL2>());
                sharedIrradianceBuffer.name = "IrradianceProbe.OutputSHBuffer";
                var sharedValidityBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, (int)maxProbeCount,
                    UnsafeUtility.SizeOf<float>());
                sharedValidityBuffer.name = "IrradianceProbe.OutputValidityBuffer";

                var descriptor = new RenderTextureDescriptor((int)settings.radianceTexResolution,
                    (int)settings.radianceTexResolution, RenderTextureFormat.ARGBFloat)
                {
                    dimension = TextureDimension.Tex2DArray,
                    volumeDepth = (int)maxProbeCount,
                    useMipMap = false,
                    enableRandomWrite = true
                };

                var probeParams = new ProbeParams
                {
                    inputPositionBuffer = UnityUploadBuffer.Create(maxProbeCount, (uint)UnsafeUtility.SizeOf<float3>(),
                        GraphicsUploadBuffer.Flags.UseRAM),
                    outputSHBuffer = NativeUnityResource.GraphicsBuffer.Create(sharedIrradianceBuffer),
                    outputValidityBuffer = NativeUnityResource.GraphicsBuffer.Create(sharedValidityBuffer),
                    tmpRadianceTexture = RenderTexture.GetTemporary(descriptor),
                    shSampleCount = settings.shSampleCount,
                    directRayCount = settings.directRaysPerPixel,
                    indirectRayCount = settings.indirectRaysPerPixel,
                };
                // Created now so the texture exists before its first binding.
                probeParams.tmpRadianceTexture.Create();
                return probeParams;
            }

            /// <summary>
            /// Uploads this chunk's positions and binds the inputs and ray counts. The upload size
            /// comes from positions.Length, which must not exceed the maxProbeCount the buffers
            /// were created with.
            /// </summary>
            public static void Execute(CommandBuffer cmdBuffer, RayTracingShader rayGenShader,
                in Vector3[] positions, in ProbeParams probeParams)
            {
                uint probeCount = (uint)positions.Length;
                UnityUploadBuffer.SetData(in probeParams.inputPositionBuffer, 0, positions,
                    (uint)UnsafeUtility.SizeOf<float3>() * probeCount);
                // Records the copy from the CPU staging buffer to the GPU buffer before the buffer
                // is bound, so the dispatch reads the new chunk's positions.
                UnityUploadBuffer.CopyToVideo(in probeParams.inputPositionBuffer, cmdBuffer);
                cmdBuffer.SetRayTracingBufferParam(rayGenShader, Uniforms.PositionBufferProperty,
                    UnityUploadBuffer.GetVideoGraphicsBuffer(in probeParams.inputPositionBuffer));
                cmdBuffer.SetRayTracingTextureParam(rayGenShader, Uniforms.RWTempRadianceTextureProperty,
                    probeParams.tmpRadianceTexture);
                cmdBuffer.SetRayTracingIntParam(rayGenShader, Uniforms.DirectRayCountProperty,
                    (int)probeParams.directRayCount);
                cmdBuffer.SetRayTracingIntParam(rayGenShader, Uniforms.IndirectRayCountProperty,
                    (int)probeParams.indirectRayCount);
            }

            /// <summary>
            /// The radiance texture came from the temporary pool, so it goes back with
            /// ReleaseTemporary rather than being destroyed.
            /// </summary>
            public static void Dispose(ref ProbeParams probeParams)
            {
                UnityUploadBuffer.Dispose(ref probeParams.inputPositionBuffer);
                if (probeParams.tmpRadianceTexture != null)
                {
                    RenderTexture.ReleaseTemporary(probeParams.tmpRadianceTexture);
                    probeParams.tmpRadianceTexture = null;
                }

                NativeUnityResource.GraphicsBuffer.Dispose(ref probeParams.outputSHBuffer);
                NativeUnityResource.GraphicsBuffer.Dispose(ref probeParams.outputValidityBuffer);
            }
        }

        /// <summary>
        /// CPU-side store of all probe chunks. It is created empty and filled chunk by chunk
        /// through SetAdditionalBakedProbes.
        /// </summary>
        public struct IrradianceProbeRaytracingData
        {
            public Chunk[] chunks;

            public static IrradianceProbeRaytracingData Create(int chunkCount)
            {
                var data = new IrradianceProbeRaytracingData
                {
                    chunks = new Chunk[chunkCount],
                };

                return data;
            }

            /// <summary>
            /// Releases every chunk's arrays and then the chunk array. A second call finds chunks
            /// null and does nothing.
            /// </summary>
            public static void Dispose(ref IrradianceProbeRaytracingData data)
            {
                if (data.chunks != null)
                {
                    for (int i = 0; i < data.chunks.Length; ++i)
                    {
                        Chunk.Dispose(ref data.chunks[i]);
                    }

                    data.chunks = null;
                }
            }

            public static void SetAdditionalBakedProbes(ref IrradianceProbeRaytracingData data, int chunkIndex,
                Vector3[] positions, uint offset, uint count)
            {
                if (chunkIndex >= 0 && chunkIndex < data.chunks.Length)
                {
                    // Replaces any earlier chunk at this index, along with its results.
                    data.chunks[chunkIndex] = Chunk.Create(positions, offset, count);
                }
            }
        }

        /// <summary>
        /// All the state for one bake. Create builds it, IsValid checks it, Execute is called once
        /// per batch of positions, and Dispose releases it. The acceleration structure is only
        /// referenced, not owned.
        /// </summary>
        public struct BakeSample
        {
            public RayTracingShader rayGenShader;
            public ComputeShader computeShader;
            public RayTracingAccelerationStructure accelerationStructure;
            public IrradianceProbeResolveFromTexture resolve;
            public ProbeParams probes;
            public LightParams lights;
            public SkyParams sky;

            /// <summary>
            /// Create reads these static shader references. IsValid rejects the sample when either
            /// one is null.
            /// </summary>
            static RayTracingShader _defaultRayGenShader;
            static ComputeShader _defaultComputeShader;

            public static BakeSample Create(CommandBuffer cmdBuffer,
                BakeSettings settings, uint maxProbeCount, RayTracingAccelerationStructure accelerationStructure)
            {
                // When the caller gives no acceleration structure, a scene-wide one is built with
                // the helper's arguments. Light, sky and probe setup all record their GPU work
                // into the same cmdBuffer.
                var bakeSample = new BakeSample
                {
                    accelerationStructure = accelerationStructure != null
                        ? accelerationStructure
                        : RayTracingAccelerationStructureHelper.BuildSceneAccelerationStructure(
                            int.MaxValue, default, 10000.0f),
                    rayGenShader = _defaultRayGenShader,
                    computeShader = _defaultComputeShader,
                    resolve = IrradianceProbeResolveFromTexture.Create(_defaultComputeShader),
                    lights = LightParams.Create(cmdBuffer),
                    sky = SkyParams.Create(cmdBuffer),
                    probes = ProbeParams.Create(maxProbeCount, in settings),
                };

                if (accelerationStructure == null)
                {
                    // Only a structure built here is added to cmdBuffer. One passed in by the
                    // caller is used as it is.
                    cmdBuffer.BuildRayTracingAccelerationStructure(bakeSample.accelerationStructure);
                }

                return bakeSample;
            }

            /// <summary>
            /// All four resources must be present before anything is dispatched. Callers skip
            /// tracing entirely when this returns false, though they still dispose the sample.
            /// </summary>
            public static bool IsValid(in BakeSample sample)
            {
                return sample.accelerationStructure != null
                       && sample.rayGenShader != null
                       && sample.computeShader != null
                       && IrradianceProbeResolveFromTexture.IsValid(in sample.resolve);
            }

            /// <summary>
            /// Selects the SurfaceData pass for hit shaders, binds the scene and all inputs, then
            /// dispatches one ray generation invocation per radiance texel per probe. For example,
            /// a resolution of 64 with 100 probes dispatches 64 × 64 × 100 = 409,600 invocations.
            /// </summary>
            public static void Raytrace(in BakeSample sample, CommandBuffer cmdBuffer, Vector3[] probePositions)
            {
                cmdBuffer.SetRayTracingShaderPass(sample.rayGenShader, RayTracingShaderPass.SurfaceData);
                cmdBuffer.SetRayTracingAccelerationStructure(sample.rayGenShader,
                    Uniforms.AccelerationStructureProperty,
                    sample.accelerationStructure);

                ProbeParams.Execute(cmdBuffer, sample.rayGenShader, in probePositions, in sample.probes);
                LightParams.Execute(cmdBuffer, sample.rayGenShader, in sample.lights);
                SkyParams.Execute(cmdBuffer, sample.rayGenShader, in sample.sky);

                uint probeCount = (uint)probePositions.Length;
                cmdBuffer.DispatchRays(sample.rayGenShader, RayGenerationNames.IrradianceProbeGenRays,
                    (uint)sample.probes.tmpRadianceTexture.width, (uint)sample.probes.tmpRadianceTexture.height,
                    probeCount);
            }

            /// <summary>
            /// Projects the radiance slices into SH and validity with the compute pass, for
            /// probeCount probes. probeIndex is passed through to the resolve pass unchanged. The
            /// resolve is skipped when shSampleCount is zero.
            /// </summary>
            public static void Resolve(in BakeSample sample, CommandBuffer cmdBuffer, uint probeCount, int probeIndex = -1)
            {
                if (sample.probes.shSampleCount > 0)
                {
                    IrradianceProbeResolveFromTexture.Settings settings = new IrradianceProbeResolveFromTexture.Settings
                    {
                        probeCount = probeCount,
                        shSampleCount = sample.probes.shSampleCount,
                        radianceTex = new RenderTextureData(sample.probes.tmpRadianceTexture),
                        shBuffer = sample.probes.outputSHBuffer.unity,
                        validityBuffer = sample.probes.outputValidityBuffer.unity
                    };

                    IrradianceProbeResolveFromTexture.Execute(in sample.resolve, cmdBuffer, in settings, probeIndex);
                }
            }

            /// <summary>
            /// Traces the batch and then resolves it, both recorded into cmdBuffer. Nothing runs
            /// until the caller executes the buffer.
            /// </summary>
            public static void Execute(in BakeSample sample, CommandBuffer cmdBuffer, Vector3[] probePositions, int probeIndex = -1)
            {
                Raytrace(in sample, cmdBuffer, probePositions);
                Resolve(in sample, cmdBuffer, (uint)probePositions.Length, probeIndex);
            }

            /// <summary>
            /// Releases the lights, sky, probe buffers and resolve pass, then clears the shader and
            /// structure references. The acceleration structure itself is not disposed here,
            /// because its owner is the caller or DebugProbe.
            /// </summary>
            public static void Dispose(ref BakeSample sample)
            {
                LightParams.Dispose(ref sample.lights);
                SkyParams.Dispose(ref sample.sky);
                ProbeParams.Dispose(ref sample.probes);
                IrradianceProbeResolveFromTexture.Dispose(ref sample.resolve);

                sample.rayGenShader = null;
                sample.computeShader = null;
                sample.accelerationStructure = null;
            }
        }
        #endregion
    }
}
