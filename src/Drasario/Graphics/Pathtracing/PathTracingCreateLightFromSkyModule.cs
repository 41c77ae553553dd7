/*
 * Builds the image-based infinite light that the path tracer uses for the sky, once per execution.
 * A procedural sky is rendered into a float cubemap that this module owns. That happens whenever
 * the sky changed, or when the cubemap or its material copy had to be created. A texture sky is
 * used directly, and a change is detected by comparing its instance ID with the one seen last.
 * When distribution generation is enabled and the sky changed, an alias table is requested from
 * the sky texture on the GPU. The light is then packed into a GPUImageInfineLight and written as
 * the single custom output.
 */
using System;
using Drasario.Graphics.Denoisers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Pathtracing
{
    public class PathTracingCreateLightFromSkyModule : IGraphicsModule
    {
        public const string Identifier = "Atmosphere/Pathtracing/CreateLightFromSky";

        private enum State
        {
            Idle = 0,
            Processing = 1,
            Finished = 2,
        }

        /// <summary>
        /// When false, no alias table is ever requested, the light gets an empty table handle and a
        /// zero table resolution, and the procedural sky is rendered without the IncludeHDRI flag.
        /// </summary>
        [SerializeField] private bool _generateSamplingDistribution = false;
        /// <summary>
        /// Edge length in texels of each face of the procedural sky cubemap; zero or less makes
        /// IsCreated report false.
        /// </summary>
        [SerializeField] private int _cubeMapResolution = 1024;
        /// <summary>
        /// Side length passed to the alias table sampler. The sampler is rebuilt when its table
        /// holds fewer than this value squared entries, e.g. 2048 requires 4,194,304.
        /// </summary>
        [SerializeField] private int _skyDistributionResolution = 2048;

        [SerializeField] private ComputeShader _aliasTableShader;
        private GPUAliasTableSampling _sampler;

        private RenderTexture _proceduralSky;
        private Material _proceduralMaterial;
        /// <summary>
        /// Instance ID of the last texture sky seen. The value -1 means none, so the next texture
        /// sky is treated as changed.
        /// </summary>
        private int _sourceTextureInstanceID = -1;

        /// <summary>
        /// The two and one match the counts of input and output types declared at the end of this
        /// class.
        /// </summary>
        public PathTracingCreateLightFromSkyModule() : base(2, 1)
        {
        }

        /// <summary>
        /// Judges creation only from the configured resolutions, not from whether the sampler or
        /// textures exist.
        /// </summary>
        public override bool IsCreated()
        {
            return (_skyDistributionResolution > 0 && _cubeMapResolution > 0);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Resetting makes the first texture sky seen after creation count as changed, so its
            // distribution is built.
            _sourceTextureInstanceID = -1;

            if (_skyDistributionResolution > 0)
            {
                // With a resolution of zero or less no sampler is created, and every later use of
                // _sampler is guarded by the same resolution check.
                _sampler = GPUAliasTableSampling.Create(_aliasTableShader, (uint)_skyDistributionResolution);
            }

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _sourceTextureInstanceID = -1;

            // The cubemap and material copy released here are rebuilt on the next execution that
            // finds a procedural sky.
            GPUAliasTableSampling.Dispose(ref _sampler);
            GraphicsHelper.DisposeRenderTexture(ref _proceduralSky);
            GraphicsHelper.DisposeMaterial(ref _proceduralMaterial);

            _proceduralMaterial = null;
        }

        protected override bool ExecuteInternal(
            ref  ScriptableRenderContext context,
            ref  GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // inputs[1] carries the command buffer. Without one, the method returns false and
            // writes no output.
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[1]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if(commandBuffer == null)
                return false;

            // Change flag from upstream; both branches below may override it.
            bool skyboxChanged = GetData<bool>(moduleParams, inputs[0]);

            SkyProperties skyProperties = SkyProperties.Create();

            if(skyProperties.isProcedural)
            {
                // Both objects are recreated together if either one is missing.
                if ((_proceduralSky == null || _proceduralMaterial == null))
                {
                    // A float format keeps the sky's HDR range for the light and its sampling
                    // distribution.
                    RenderTextureDescriptor desc = new RenderTextureDescriptor(_cubeMapResolution, _cubeMapResolution, RenderTextureFormat.ARGBFloat);
                    desc.depthBufferBits = 0;
                    desc.enableRandomWrite = false;
                    desc.dimension = TextureDimension.Cube;
                    desc.volumeDepth = 1;
                    desc.mipCount = 1;
                    desc.autoGenerateMips = false;
                    _proceduralSky = new RenderTexture(desc);
                    _proceduralSky.name = "_proceduralSky";
                    _proceduralSky.hideFlags = HideFlags.HideAndDontSave;

                    // A copy of the sky material, so the keywords applied below change only this
                    // module's instance.
                    _proceduralMaterial = new Material(skyProperties.material);
                    _proceduralMaterial.hideFlags = HideFlags.HideAndDontSave;

                    // A new cubemap holds no sky yet, so rendering is forced.
                    skyboxChanged = true;
                }

                if (skyboxChanged)
                {
                    SkyProperties.Flags modes = SkyProperties.Flags.Everything;
                    // The HDRI flag is kept only when a sampling distribution will be built from
                    // the result.
                    if (!_generateSamplingDistribution)
                    {
                        modes &= ~SkyProperties.Flags.IncludeHDRI;
                    }

                    SkyProperties.ApplyProceduralKeywords(commandBuffer, _proceduralMaterial, modes);
                    ImageBasedLightingHelper.BlitCubemap(commandBuffer, _proceduralMaterial, _proceduralSky, 0);

                    // Forgets the texture ID, so a later switch back to a texture sky is detected
                    // as a change.
                    _sourceTextureInstanceID = -1;
                }
            }
            else
            {
                // With neither a procedural sky nor a texture, the module bypasses and emits an
                // empty light.
                if(skyProperties.texture == null)
                    return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
                
                // For texture skies only the texture's identity decides, and the incoming flag is
                // ignored. Starting from -1, the first texture gives true, and the same texture
                // next frame gives false.
                skyboxChanged = (_sourceTextureInstanceID != skyProperties.texture.GetInstanceID());
                _sourceTextureInstanceID = (skyProperties.texture.GetInstanceID());
            }

            // Regrows the alias table when the resolution has been raised above what the current
            // table can hold.
            if (_skyDistributionResolution > 0 && _sampler.tableBuffer.count < (_skyDistributionResolution * _skyDistributionResolution))
            {
                GPUAliasTableSampling.Dispose(ref _sampler);
                _sampler = GPUAliasTableSampling.Create(_aliasTableShader, (uint)_skyDistributionResolution);
            }

            float rotation = skyProperties.rotation;
            float intensity = skyProperties.illuminance;
 
            RenderTargetIdentifier skyboxTexture = (skyProperties.isProcedural) ? _proceduralSky : skyProperties.texture;

            // The distribution is recomputed only on a change, because building the alias table is
            // expensive.
            if ((_skyDistributionResolution > 0 && _generateSamplingDistribution) && skyboxChanged)
            {
                commandBuffer.BeginSample("Compute Skybox Distribution");
                GPUAliasTableSampling.RegisterTextureRequest(ref _sampler, commandBuffer, skyboxTexture);
                commandBuffer.EndSample("Compute Skybox Distribution");
            }

            // Runs on every execution that reaches this point, not just when a request was
            // registered.
            GPUAliasTableSampling.RefreshTextureRequest(ref _sampler, commandBuffer);
            
            // The table handle and resolution are filled only when distribution generation is on
            // and a table buffer exists; otherwise they are an empty handle and 0.
            GPUImageInfineLight imageBasedLight = new GPUImageInfineLight
            {
                rotationY = rotation,
                scale = intensity,
                texture = skyboxTexture,
                tableBuffer =  (_skyDistributionResolution > 0 && _generateSamplingDistribution && _sampler.tableBuffer != null) ? _sampler.tableBuffer.bufferHandle : new GraphicsBufferHandle(),
                tableResolution = (_skyDistributionResolution > 0 && _generateSamplingDistribution && (_sampler.tableBuffer != null)) ? _sampler.resolution : 0
            };

            outputs[0] = CreateData(moduleParams, imageBasedLight);

            return true;
        }

        /// <summary>
        /// Outputs custom data carrying only the stride of GPUImageInfineLight and no light values,
        /// so consumers still get an output of the expected element size.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // write dummy output data
            outputs[0] = new GraphicsData(GraphicsDataType.Custom)
            {
                stride = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<GPUImageInfineLight>()
            };

            return base.ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order sets the indices read in ExecuteInternal: 0 is the change flag and 1 is
            // the command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Boolean, true); // skyboxChanged
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // The single output holds the GPUImageInfineLight built in ExecuteInternal.
            graphicsDataTypes[count++] = GraphicsDataType.Custom;
        }
    }

}
