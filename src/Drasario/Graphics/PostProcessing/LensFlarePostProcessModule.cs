/*
 * Draws lens flares for the scene's main directional light directly onto the incoming color
 * texture, then passes that same texture on as the module's output. CreateInternal must run first:
 * it allocates the material, three compute buffers and render-pass descriptor arrays, and
 * subscribes to quality changes. Each frame, ExecuteInternal works out where the light falls in
 * the viewport and how visible it is. It uploads packed flare data only when the settings change,
 * then runs a light-detection kernel followed by a vertex-generation kernel. Finally it draws the
 * generated quads procedurally in a render pass. Whenever the effect cannot apply, it falls back
 * to ByPassInternal, which forwards the input untouched.
 */
using Drasario.Graphics.Quality;
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class LensFlarePostProcessModule : IGraphicsModule
    {
        public static readonly string Identifier = "PostProcess/LensFlare";

        [SerializeField] private ComputeShader _computeShader = default;
        [SerializeField] private Shader _shader = default;
        private Material _material = default;
        private ComputeBuffer _flaresBuffer = default;
        private ComputeBuffer _verticesBuffer = default;
        private ComputeBuffer _lightDetectionBuffer = default;
        private LensFlareSettings _settings = default;
        private LensFlareQuality _quality = default;
        private DrasarioSRPProfileMarker _marker = default;
        private NativeArray<AttachmentDescriptor> _renderPassAttachments = default;
        private NativeArray<SubPassDescriptor> _subPassAttachments = default;
        private AttachmentIndexArray _subPassIndexArray = default;

        private static class Uniforms
        {
            public static readonly int Flares = Shader.PropertyToID("_Flares");
            public static readonly int Vertices = Shader.PropertyToID("_Vertices");
            public static readonly int LightDetection = Shader.PropertyToID("_LightDetection");
            /// <summary>
            /// Byte stride of one generated vertex: five floats, or 20 bytes. This must match the
            /// vertex struct the shaders use, or the reads will be misaligned.
            /// </summary>
            public static readonly int VertexStructSize = sizeof(float) * 5;
            /// <summary>
            /// Each flare is one quad drawn as two non-indexed triangles, hence six vertices.
            /// </summary>
            public static readonly int QuadVerticesCount = 6;
            public static readonly int LightPosition = Shader.PropertyToID("_LightPosition");
            public static readonly int LightRotation = Shader.PropertyToID("_LightRotation");
            public static readonly int Strength = Shader.PropertyToID("_Strength");
            public static readonly int AspectRatio = Shader.PropertyToID("_AspectRatio");
            public static readonly int Threshold = Shader.PropertyToID("_Threshold");
            public static readonly int FlaresCount = Shader.PropertyToID("_FlaresCount");
            public static readonly int VisibilityAlpha = Shader.PropertyToID("_VisibilityAlpha");
            public static readonly int Texture = Shader.PropertyToID("_Texture");
            public static readonly int SourceTex = Shader.PropertyToID("_SourceTex");
        }

        /// <summary>
        /// Kernel names looked up in the compute shader; nameof yields the literal identifiers
        /// "LightDetection" and "GenerateVertices".
        /// </summary>
        private static class Keywords
        {
            public static readonly string LightDetection = nameof(LightDetection);
            public static readonly string GenerateVertices = nameof(GenerateVertices);
        }

        private LensFlarePostProcessModule() : base(2, 1) { }

        /// <summary>
        /// The shader itself is not checked here; a non-null material implies CreateInternal had
        /// one.
        /// </summary>
        public override bool IsCreated() => _computeShader != null && _material != null && _lightDetectionBuffer != null && _flaresBuffer != null && _verticesBuffer != null && DrasarioSRPProfileMarker.IsValid(_marker);

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Fails before allocating anything, so a failed create leaves nothing to release.
            if(_computeShader == null || _shader == null)
            {
                return false;
            }

            _material = new Material(_shader);
            // A single uint bound to both kernels, so the second dispatch reads the buffer the
            // first dispatch used.
            _lightDetectionBuffer = new ComputeBuffer(1, sizeof(uint), ComputeBufferType.Structured) { name = nameof(_lightDetectionBuffer) };
            // Constant-type buffer sized for the maximum flare count, so it can be bound as a
            // constant buffer range later without reallocation.
            _flaresBuffer = new ComputeBuffer(LensFlareSettings.Flare.MaximumCount, LensFlareSettings.Flare.PackedSize, ComputeBufferType.Constant) { name = nameof(_flaresBuffer) };
            // Six vertices per possible flare; with MaximumCount flares that is MaximumCount × 6
            // vertices of 20 bytes each.
            _verticesBuffer = new ComputeBuffer(LensFlareSettings.Flare.MaximumCount * Uniforms.QuadVerticesCount, Uniforms.VertexStructSize, ComputeBufferType.Structured) { name = nameof(_verticesBuffer) };
            // Persistent one-element arrays are refilled every frame instead of being reallocated;
            // DestroyInternal disposes them.
            _renderPassAttachments = new NativeArray<AttachmentDescriptor>(1, Allocator.Persistent);
            _subPassAttachments = new NativeArray<SubPassDescriptor>(1, Allocator.Persistent);
            _subPassIndexArray = new AttachmentIndexArray(1);

            DrasarioSRPProfileMarker.Create(ref _marker, LensFlarePostProcessDebugger.MarkerName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            // Called once right away so _quality is set before the first event fires.
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribes before clearing _quality so the handler cannot repopulate it
            // afterwards.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

            DrasarioSRPProfileMarker.Destroy(ref _marker);

            GraphicsHelper.DisposeMaterial(ref _material);

            if (_flaresBuffer != null)
            {
                _flaresBuffer.Dispose();
                _flaresBuffer = null;
            }

            if (_verticesBuffer != null)
            {
                _verticesBuffer.Dispose();
                _verticesBuffer = null;
            }
           
            if (_lightDetectionBuffer != null)
            {
                _lightDetectionBuffer.Dispose();
                _lightDetectionBuffer = null;
            }

            GraphicsHelper.DisposeNativeArray(ref _renderPassAttachments);
            GraphicsHelper.DisposeNativeArray(ref _subPassAttachments);
            _subPassIndexArray = default;
            // Clearing the cached settings forces the flare data to be uploaded again after
            // re-creation, since a new buffer starts without it.
            _settings = null;
        }

        private void OnQualityChanged() => _quality = GraphicsQuality.GetQuality<LensFlareQuality>(null, true);

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Index 0 is the color render texture, following the order declared in
            // GetInputTypesInternal.
            var inputColorGraphicsData = GetData<RenderTextureData>(moduleParams, inputs[0]);

            // These cases return false (failure) rather than bypassing.
            if(!inputColorGraphicsData.IsValid || inputColorGraphicsData.Descriptor.useDynamicScale)
            {
                return false;
            }

            // Any of these conditions skips the effect but still forwards the image: no main
            // directional light, quality missing or disabled, no camera, single-pass XR, or no
            // lens flare settings from the volumes.
            if(!cullingParams.mainDirectionalLight.IsValid ||
               _quality == null || 
               !_quality.Enabled ||
               moduleParams.srpCamera == null ||
               moduleParams.xrPass.enabled && moduleParams.xrPass.singlePassEnabled ||
               !PostProcessVolumesManager.TryGetSettings(LensFlareSettings.Type, moduleParams.srpCamera, (LensFlareSettings)_quality.DefaultSettings, out LensFlareSettings settings, out LensFlareSettings.Parameters parameters))
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Index 1 is the command buffer input. Returning at the next check happens before the
            // profile marker begins, so no End is needed there.
            var commandBufferGraphicsData = GetCommandBuffer(moduleParams, inputs[1]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferGraphicsData);

            if (commandBuffer == null)
            {
                return false;
            }

            GraphicsModuleDebugger<LensFlarePostProcessDebugger>.IsEnabled();

            // Every return after this point must end the marker, as the early bypass below does.
            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);
                
            ref var directionalLightData = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(cullingParams.mainDirectionalLight.lightHandle);
            float visibilityAlpha = ComputeLightPosition(moduleParams.camera, in directionalLightData, parameters.outOfScreenBorders, out Vector2 lightPosition, out float lightRotation);

            // Zero means the light is behind the camera or fully past the allowed off-screen
            // borders.
            if (visibilityAlpha <= 0.0f)
            {
                DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Eases the fade without changing its range; 0.5 stays 0.5, while 0.25 becomes 0.25² ×
            // (3 − 0.5) = 0.15625.
            visibilityAlpha = Mathf.SmoothStep(0.0f, 1.0f, visibilityAlpha);

            // The upload is recorded on the command buffer, so it reaches the GPU before the
            // dispatches below. Resetting the static Modified flag means a later edit triggers
            // exactly one more upload.
            if (_settings != settings || LensFlareSettings.Modified)
            {
                var flaresPacked = settings.PackFlares();
                commandBuffer.SetBufferData(_flaresBuffer, flaresPacked);
                _settings = settings;
                LensFlareSettings.Modified = false;
            }

            int kernelId = _computeShader.FindKernel(Keywords.LightDetection);

            // These are set as globals so that both compute kernels and the flare material can see
            // them.
            commandBuffer.SetGlobalTexture(Uniforms.SourceTex, inputColorGraphicsData.RenderTargetID);
            commandBuffer.SetGlobalFloat(Uniforms.Threshold, parameters.lumaThreshold);
            commandBuffer.SetGlobalVector(Uniforms.LightPosition, lightPosition);
            commandBuffer.SetGlobalFloat(Uniforms.VisibilityAlpha, visibilityAlpha);
            commandBuffer.SetComputeBufferParam(_computeShader, kernelId, Uniforms.LightDetection, _lightDetectionBuffer);
            // A single thread group, since the kernel works on one light.
            commandBuffer.DispatchCompute(_computeShader, kernelId, 1, 1, 1);

            int width = inputColorGraphicsData.Descriptor.width;
            int height = inputColorGraphicsData.Descriptor.height;

            kernelId = _computeShader.FindKernel(Keywords.GenerateVertices);

            commandBuffer.SetGlobalInt(Uniforms.FlaresCount, settings.FlareCount);
            commandBuffer.SetGlobalFloat(Uniforms.LightRotation, lightRotation);
            commandBuffer.SetGlobalFloat(Uniforms.Strength, parameters.strength);
            // Floats prevent integer division. For 1920×1080 this yields (0.5625, 1), so only the
            // shorter axis is scaled and flares keep their shape.
            commandBuffer.SetGlobalVector(Uniforms.AspectRatio, new Vector2(Mathf.Min((float)height / width, 1.0f), Mathf.Min((float)width / height, 1.0f)));
            // Only the first FlareCount packed entries are bound. FlareCount never exceeds
            // MaximumCount, which is the buffer's size.
            commandBuffer.SetGlobalConstantBuffer(_flaresBuffer, Uniforms.Flares, 0, settings.FlareCount * _flaresBuffer.stride);
            commandBuffer.SetComputeBufferParam(_computeShader, kernelId, Uniforms.Vertices, _verticesBuffer);
            commandBuffer.SetComputeBufferParam(_computeShader, kernelId, Uniforms.LightDetection, _lightDetectionBuffer);
            commandBuffer.DispatchCompute(_computeShader, kernelId, 1, 1, 1);
            // The vertices are also bound globally so the material can fetch them by vertex index;
            // DrawProcedural supplies no mesh.
            commandBuffer.SetGlobalBuffer(Uniforms.Vertices, _verticesBuffer);
            commandBuffer.SetGlobalTexture(Uniforms.Texture, settings.Texture);

            var renderPassAttachment = new AttachmentDescriptor(inputColorGraphicsData.Descriptor.colorFormat);
            // Loading and storing the existing contents makes the flares draw on top of the scene
            // image and keeps the result.
            renderPassAttachment.ConfigureTarget(inputColorGraphicsData.RenderTargetID, true, true);
            _renderPassAttachments[0] = renderPassAttachment;

            var subPass = new SubPassDescriptor();
            subPass.colorOutputs = _subPassIndexArray;
            // Maps the sub-pass's only color output to attachment 0, reusing the index array
            // allocated in CreateInternal.
            subPass.colorOutputs[0] = 0;
            _subPassAttachments[0] = subPass;

            // One sample and a depth index of -1, so no depth attachment is used.
            commandBuffer.BeginRenderPass(inputColorGraphicsData.Descriptor.width, inputColorGraphicsData.Descriptor.height, 1, _renderPassAttachments, -1, _subPassAttachments);
            commandBuffer.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, settings.FlareCount * Uniforms.QuadVerticesCount, 1);
            commandBuffer.EndRenderPass();

            // The flares were drawn in place, so the output is the input texture itself.
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);

            return true;
        }

        private float ComputeLightPosition(Camera camera, in LightData light, Vector2 outOfScreenBorders, out Vector2 screenPosition, out float rotation)
        {
            // Column 2 of the light's matrix is its local Z axis in world space. Stepping 1000
            // units against it from the camera places a point in the direction the light comes
            // from.
            Vector3 lightDirection = light.localToWorldMatrix.c2.xyz;
            // Viewport x and y span 0 to 1 across the screen, and z is depth in front of the
            // camera, so a negative z means the point is behind it.
            Vector3 lightViewportPosition = camera.WorldToViewportPoint(camera.transform.position - lightDirection * 1000f);
            // Assigning to a Vector2 drops the depth component.
            screenPosition = lightViewportPosition;

            // Angle in radians of the light around the screen center. It is set before the early
            // return, so callers always receive it.
            rotation = Mathf.Atan2(lightViewportPosition.y - 0.5f,
                                   lightViewportPosition.x - 0.5f);

            if (lightViewportPosition.z < 0.0f)
            {
                return 0.0f;
            }

            float visibility = 1.0f;

            // Linear fade past each edge; the two axes multiply, so a corner fades on both. With
            // border 0.2 and x = −0.1: 1 − (−0.1 / −0.2) = 0.5, and at x = −0.3 the result clamps
            // to 0.
            if (lightViewportPosition.x < 0.0f)
            {
                visibility *= Mathf.Clamp01(1.0f - (lightViewportPosition.x / -outOfScreenBorders.x));
            }
            else if (lightViewportPosition.x > 1.0f)
            {
                visibility *= Mathf.Clamp01(1.0f - ((lightViewportPosition.x - 1.0f) / outOfScreenBorders.x));
            }

            if (lightViewportPosition.y < 0.0f)
            {
                visibility *= Mathf.Clamp01(1.0f - (lightViewportPosition.y / -outOfScreenBorders.y));
            }
            else if (lightViewportPosition.y > 1.0f)
            {
                visibility *= Mathf.Clamp01(1.0f - ((lightViewportPosition.y - 1.0f) / outOfScreenBorders.y));
            }

            return visibility;
        }

        /// <summary>
        /// Records no commands and just hands the input texture through, returning success.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order here defines the indices ExecuteInternal uses: color texture first,
            // command buffer second.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// One output, filled with the preserved input texture on both the draw path and the bypass
        /// path.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) => graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
    }
}
