/*
 * A per-camera component that the scriptable render pipeline drives once per frame through
 * BeginCameraRendering. OnEnable subscribes to quality changes and creates the exposure,
 * physical-camera, history and constant-buffer resources; OnDisable flushes GPU work if the camera
 * rendered recently and then releases them. Each frame it refreshes volume-driven physical camera
 * settings, the TAA frame counter, exposure and frustum planes, then rebuilds current and previous
 * view/projection matrices (jittered and unjittered, per XR view index 0 or 1) and uploads them as
 * a global constant buffer. Features have two masks: a serialized allowed mask, and a per-frame
 * enabled mask that callers raise with EnableFeature and that each frame clears for TAA and auto
 * exposure after using them.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.PostProcessing;
using Drasario.Graphics.Quality;

namespace Drasario.Graphics
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public class DrasarioSRPCamera : MonoBehaviour
    {
        /// <summary>
        /// Signature of onCameraDisabledEventHandlers, which OnDisable invokes with the camera
        /// being disabled.
        /// </summary>
        public delegate void CameraActivationChangedEventHandler(DrasarioSRPCamera camera);

        /// <summary>
        /// Bit flags combined with | and tested with &amp;; Everything (-1) has every bit set, so
        /// any single-flag test against it succeeds.
        /// </summary>
        public enum FeatureFlags
        {
            None = 0,
            TemporalAntiAliasing = 1 << 0,
            AutoExposure = 1 << 1,
            PostProcessing = 1 << 2,
            Everything = -1
        }

        public enum AutoExposureMode
        {
            Automatic,
            AperturePriority,
            ShutterSpeedPriority,
        }

        /// <summary>
        /// Settings bundle that ChangeDescription copies into the serialized fields in one call.
        /// </summary>
        [Serializable]
        public struct CameraDescription
        {
            public FeatureFlags featureFlags;
            public int lodBias;
            public PhysicalCamera physicalCamera;
            public bool useFixedExposure;
            public float fixedExposure;
            public AutoExposureMode autoExposureMode;
            public int renderingLayerMask;
            public CubemapFace cubemapFace;
        }

        /// <summary>
        /// Shader property ID under which SetupCameraProperties binds the camera constant buffer
        /// globally.
        /// </summary>
        public static class Uniforms
        {
            public static int CameraProperties = Shader.PropertyToID("_DrasarioCameraProperties");
        }

        /// <summary>
        /// Keys for this camera's history textures in CameraHistoryResources; UpdateAntiAliasing
        /// releases both whenever TAA is not allowed.
        /// </summary>
        public static class HistoryTexture
        {
            public static readonly int AntiAliasing = "AntiAliasing".GetHashCode();
            public static readonly int AntiAliasingDepth = "AntiAliasingDepth".GetHashCode();
        }

        #region Constants

        // Clamp values for automatic exposure
        public static Vector2 MinMaxAutoAperture = new Vector2(3.4f, 64f);
        public static Vector2 MinMaxAutoISO = new Vector2(100f, 21400f);
        /// <summary>
        /// Shutter speed bounds in seconds, from 1/8000 s to 1/30 s.
        /// </summary>
        public static Vector2 MinMaxAutoShutterSpeed = new Vector2(1f / 8000f, 1f / 30f);

        // Full-frame sensor size (35mm camera equivalent)
        public static Vector2 FullFrameSensorSize = new Vector2(36f, 24f);

        #endregion

        #region Serialized fields

        /// <summary>
        /// Persistent permission mask; a feature runs only if allowed here and also requested in
        /// _enabledFeatures for the frame.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private FeatureFlags _allowedFeatures = FeatureFlags.Everything;

        [SerializeField]
        [HideInInspector]
        private int _lodBias;

        /// <summary>
        /// Authored physical camera, passed to the exposure and physical-camera handlers when they
        /// are created. A matching post-process volume overrides it for a frame, and it is the
        /// start point when volume values are blended.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private PhysicalCamera _physicalCamera = GetDefaultPhysicalCamera();

        [SerializeField]
        [HideInInspector]
        private Framegraph _customFramegraph;

        [SerializeField]
        [HideInInspector]
        private bool _useFixedExposure;

        /// <summary>
        /// Exposure value forwarded to ExposureHandler and applied only when _useFixedExposure is
        /// set.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float _fixedExposure = 1.0f;

        [SerializeField]
        [HideInInspector]
        private AutoExposureMode _autoExposureMode;

        /// <summary>
        /// int.MaxValue sets every bit except the sign bit; the mask is passed to the post-process
        /// volume lookup.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int _renderingLayerMask = int.MaxValue;

        /// <summary>
        /// Unknown means the camera does not target a single cubemap face; any other face enables
        /// cube-face binding when the target texture is a cubemap.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private CubemapFace _cubemapFace = CubemapFace.Unknown;

        #endregion

        #region Fields

        /// <summary>
        /// Static multicast delegate shared by every camera instance, fired from OnDisable.
        /// </summary>
        public static CameraActivationChangedEventHandler onCameraDisabledEventHandlers = null;

        /// <summary>
        /// Static caches shared by all camera instances and indexed by XR view (0 or 1), so each
        /// slot holds the values of whichever camera last rendered that view.
        /// </summary>
        private static Matrix4x4[] _inverseProjectionMatrixCache = new Matrix4x4[2];

        private static Matrix4x4[] _inverseViewMatrixCache = new Matrix4x4[2];

        private static Matrix4x4[] _inverseViewProjectionMatrixCache = new Matrix4x4[2];

        private static Vector4[] _worldSpaceCameraPosCache = new Vector4[2];

        private Camera _camera;

        /// <summary>
        /// Per-frame feature requests. BeginCameraRendering clears the TAA and AutoExposure bits
        /// after use; PostProcessing is never cleared here.
        /// </summary>
        private FeatureFlags _enabledFeatures;

        /// <summary>
        /// Cycles through 0..1023; advanced only while TAA is allowed.
        /// </summary>
        private int _taaFrameIndex;

        /// <summary>
        /// xy holds the offset returned by the anti-aliasing quality; zw holds that offset divided
        /// by the pre-AA width and height.
        /// </summary>
        private Vector4 _TAAJitter = Vector4.zero;

        private Vector4 _previousTAAJitter = Vector4.zero;

        /// <summary>
        /// Per-view matrix pairs. Each update copies the current value into the "previous" array
        /// before overwriting it, so previous always lags by one update of the same view index.
        /// </summary>
        private readonly Matrix4x4[] _viewMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _previousViewMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _projectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _previousProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _unjitteredProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _previousUnjitteredProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _viewProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _previousViewProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _unjitteredViewProjectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _previousUnjitteredViewProjectionMatrix = new Matrix4x4[2];

        /// <summary>
        /// Maps current clip space to the previous frame's clip space, computed as
        /// previousViewProjection * inverse(currentViewProjection).
        /// </summary>
        private readonly Matrix4x4[] _reprojectionMatrix = new Matrix4x4[2];

        private readonly Matrix4x4[] _unjitteredReprojectionMatrix = new Matrix4x4[2];

        /// <summary>
        /// Six planes refilled in place every frame by GraphicsHelper.ExtractFrustumPlanes.
        /// </summary>
        private readonly Plane[] _frustum = new Plane[6];

        /// <summary>
        /// True only when UpdatePostProcess found matching volume settings this frame; selects
        /// which value PhysicalCamera returns.
        /// </summary>
        private bool _hasPhysicalCameraVolumeSettings;

        private PhysicalCamera _physicalCameraVolumeSettings = GetDefaultPhysicalCamera();

        private CameraHistoryResources _historyResources;
        private PhysicalCameraHandler _physicalCameraHandler;
        private ExposureHandler _exposureHandler;

        /// <summary>
        /// Incremented only on XR pass 0, so both eyes of one frame share an index. OnDisable
        /// resets it to 0.
        /// </summary>
        private uint _cameraFrameIndex;

        /// <summary>
        /// int.MinValue keeps the OnDisable flush test false for a camera that never rendered,
        /// because adding maxQueuedFrames still yields a huge negative number.
        /// </summary>
        private int _lastRenderedFrameIndex = int.MinValue;

        /// <summary>
        /// Constant buffer holding exactly one DrasarioCameraProperties, bound globally each frame.
        /// </summary>
        private GraphicsBuffer _cameraPropertiesBuffer;

        private DrasarioInternalCamera _internalCamera;

        /// <summary>
        /// One-element staging array used only to feed SetBufferData.
        /// </summary>
        private DrasarioCameraProperties[] _cameraProperties;

        /// <summary>
        /// Resolutions recorded by the last UpdateCameraProperties call and exposed through the
        /// read-only properties.
        /// </summary>
        private Vector2Int _preAAResolution = Vector2Int.zero;
        private Vector2Int _postAAResolution = Vector2Int.zero;
        private Vector2Int _displayResolution = Vector2Int.zero;

        private AntiAliasingQuality _antialiasingQuality;

        /// <summary>
        /// While true, the accumulation frame index counts up each frame until a reset.
        /// </summary>
        public bool _accumulationEnabled;

        private int _accumulationFrameIndex;

        /// <summary>
        /// Starts true so the first rendered frame begins accumulation at index 0.
        /// </summary>
        public bool _resetAccumulation = true;

        #endregion

        #region Executing

        /// <summary>
        /// Subscribes first, then calls the handler once so the anti-aliasing quality is set before
        /// the first frame. The radiance scale of 1.0 is used only if the exposure handler is
        /// created here; the asset's per-frame scale later reaches it through UpdateExposure.
        /// </summary>
        public void OnEnable()
        {
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            Initialize(GetComponent<Camera>(), 1.0f);
        }

        /// <summary>
        /// Records the pipeline frame index for OnDisable's flush test.
        /// </summary>
        internal void MarkRendered(int renderedFrameIndex)
        {
            _lastRenderedFrameIndex = renderedFrameIndex;
        }

        public void OnDisable()
        {
            // Flushes when the camera rendered within the last maxQueuedFrames frames, since
            // queued GPU work may still use the buffers released below. Example: last rendered
            // 100, maxQueuedFrames 2, current 102 flushes; at 103 it does not.
            if (_lastRenderedFrameIndex + QualitySettings.maxQueuedFrames >= DrasarioRenderPipeline.RenderedFrameIndex)
            {
                DrasarioRenderPipeline.Flush();
            }

            // Listeners run before any resource is released, so they can still read this camera's
            // state.
            onCameraDisabledEventHandlers?.Invoke(this);

            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            // Cleared here; GetJitteredProjectionMatrix reloads it through OnQualityChanged if it
            // is still null when jitter is needed.
            _antialiasingQuality = null;
            // Nulling the camera lets the next Initialize assign it again.
            _camera = null;

             // Release history buffers.
            CameraHistoryResources.Dispose(ref _historyResources);

            // Release exposure data.
            ExposureHandler.Dispose(ref _exposureHandler);
            PhysicalCameraHandler.Dispose(ref _physicalCameraHandler);

            // Reset frame index
            _cameraFrameIndex = 0;

            // With the buffer null, the next Initialize recreates the buffer, the staging array
            // and the internal camera together.
            if (_cameraPropertiesBuffer != null)
            {
                _cameraPropertiesBuffer.Dispose();
                _cameraPropertiesBuffer = null;
            }

            _cameraProperties = null;
        }

        private void OnQualityChanged()
        {
            _antialiasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
        }

        /// <summary>
        /// Safe to call repeatedly: each resource is created only when missing or invalid. The
        /// camera argument is adopted only while _camera is null, so after the first call it is
        /// ignored until OnDisable clears it.
        /// </summary>
        private void Initialize(Camera camera, float indirectRadianceScale)
        {
            if (_camera == null)
            {
                _camera = camera;
            }

            if (!ExposureHandler.IsValid(in _exposureHandler))
            {
                _exposureHandler = ExposureHandler.Create(in _physicalCamera, indirectRadianceScale);
            }

            if (!PhysicalCameraHandler.IsValid(in _physicalCameraHandler))
            {
                _physicalCameraHandler = PhysicalCameraHandler.Create(in _physicalCamera);
            }

            if (!CameraHistoryResources.IsValid(in _historyResources))
            {
                _historyResources = CameraHistoryResources.Create(8, 8);
            }

            if (_cameraPropertiesBuffer == null)
            {
                // Constant-target buffer with one element of DrasarioCameraProperties.Stride
                // bytes; the internal camera is created only alongside it.
                _cameraPropertiesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, DrasarioCameraProperties.Stride) { name = "_cameraPropertiesBuffer" };
                _cameraProperties = new DrasarioCameraProperties[1];

                _internalCamera = DrasarioInternalCamera.Create(_camera);
            }
        }

        /// <summary>
        /// The order is fixed. Jitter is saved before it is recomputed. UpdatePostProcess runs
        /// before exposure and the physical camera update, because both read PhysicalCamera.
        /// UpdateCameraProperties checks the TAA enabled bit before DisableFeature clears it.
        /// </summary>
        public void BeginCameraRendering(
            ref ScriptableRenderContext context
            , CommandBuffer cmdBuffer
            , Camera camera
            , XRPass xrPass
            , AntiAliasingQuality antialiasingQuality
            , ResolutionScalingQuality resolutionScaling)
        {
            // Counts up while accumulation is enabled and no reset is pending. Example: enabled,
            // no reset, previous index 5 gives 6; a reset or disabled accumulation gives 0.
            _accumulationFrameIndex = _accumulationEnabled && !_resetAccumulation ? _accumulationFrameIndex += 1 : 0;
            _resetAccumulation = false;

            // Keeps last frame's jitter for PreviousProjectionMatrixJitter before
            // UpdateCameraProperties may write a new value.
            _previousTAAJitter = _TAAJitter;

            // Read from the current pipeline asset every frame.
            float indirectRadianceScale = GraphicsQuality.renderPipelineAsset.indirectRadianceScale;

            Initialize(camera, indirectRadianceScale);

            // Despite its name, this holds the 24 mm full-frame sensor height. Focal length comes
            // from the camera's vertical field of view: 60° gives 0.5 * 24 / tan(30°) ≈ 20.8 mm.
            float verticalFOV = FullFrameSensorSize.y;

            _camera.focalLength = ComputeFocalLength(_camera.fieldOfView, verticalFOV);

            UpdatePostProcess();
            UpdateAntiAliasing();
            UpdateExposure(cmdBuffer, indirectRadianceScale);

            // Update camera physical properties
            PhysicalCameraHandler.UpdatePhysicalCamera(ref _physicalCameraHandler, cmdBuffer, PhysicalCamera, _allowedFeatures, _enabledFeatures);

            // Extract frustum planes.
            GraphicsHelper.ExtractFrustumPlanes(_camera, _frustum);

            // Update camera properties for this frame.
            UpdateCameraProperties(ref _internalCamera.properties, cmdBuffer, xrPass, antialiasingQuality, resolutionScaling);
            
            // Runs after the frame's properties are written into _internalCamera and before they
            // are uploaded.
            DrasarioInternalCamera.Update(ref _internalCamera, camera, this);

            // Per-frame requests are consumed here, so callers must enable TAA and auto exposure
            // again before every frame that needs them.
            DisableFeature(FeatureFlags.TemporalAntiAliasing);
            DisableFeature(FeatureFlags.AutoExposure);

            // Uploads the finished properties as the global camera constant buffer.
            SetupCameraProperties(ref context, cmdBuffer, ref _internalCamera);

            CameraHistoryResources.Update(ref _historyResources);
        }

        /// <summary>
        /// Pending commands are executed and the buffer cleared first, so the context's camera
        /// setup comes after earlier recorded work. When rendering to a cubemap face, that face is
        /// then bound.
        /// </summary>
        public void SetupCameraProperties(ref ScriptableRenderContext context, CommandBuffer cmdBuffer)
        {
            // Flush commands
            context.ExecuteCommandBuffer(cmdBuffer);
            cmdBuffer.Clear();
            
            context.SetupCameraProperties(_camera, false);

            BindCubemapTargetIfRequired(cmdBuffer);
        }

        /// <summary>
        /// Copies the internal camera properties into the staging array, records the upload and
        /// global binding, and submits them immediately so later commands see the new values.
        /// </summary>
        private void SetupCameraProperties(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, ref DrasarioInternalCamera internalCamera)
        {
            SetupCameraProperties(ref context, cmdBuffer);
            
            _cameraProperties[0] = internalCamera.properties;
            cmdBuffer.SetBufferData(_cameraPropertiesBuffer, _cameraProperties);
            cmdBuffer.SetGlobalConstantBuffer(_cameraPropertiesBuffer, Uniforms.CameraProperties, 0, DrasarioCameraProperties.Stride);
            context.ExecuteCommandBuffer(cmdBuffer);
            cmdBuffer.Clear();
        }

        /// <summary>
        /// Requires all three: a face other than Unknown, a target texture, and a target texture
        /// that is a cubemap.
        /// </summary>
        private bool IsCubemapTarget()
        {
            return _cubemapFace != CubemapFace.Unknown && _camera.targetTexture != null && _camera.targetTexture.dimension == TextureDimension.Cube;
        }

        private void BindCubemapTargetIfRequired(CommandBuffer commandBuffer)
        {
            if (IsCubemapTarget())
            {
                commandBuffer.SetRenderTarget(_camera.targetTexture, 0, _cubemapFace);
                return;
            }
        }

        /// <summary>
        /// Binds the camera's target texture and returns true, using face 0 mip of the chosen cube
        /// face when IsCubemapTarget holds. Returns false without binding when the camera has no
        /// target texture.
        /// </summary>
        public bool BindRenderTextures(CommandBuffer commandBuffer)
        {
            if (IsCubemapTarget())
            {
                commandBuffer.SetRenderTarget(_camera.targetTexture, 0, _cubemapFace);
                return true;
            }

            if (_camera.targetTexture != null)
            {
                commandBuffer.SetRenderTarget(_camera.targetTexture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only replaces the serialized value. It is used from the next frame as the fallback and
        /// blend start; handlers already created are not recreated here.
        /// </summary>
        public void ChangePhysicalCamera(PhysicalCamera physicalCamera)
        {
            _physicalCamera = physicalCamera;
        }

        /// <summary>
        /// Overwrites the serialized settings with the values in desc; the new allowed mask applies
        /// from the next frame.
        /// </summary>
        public void ChangeDescription(CameraDescription desc)
        {
            _allowedFeatures = desc.featureFlags;
            _lodBias = desc.lodBias;
            _physicalCamera = desc.physicalCamera;
            _useFixedExposure = desc.useFixedExposure;
            _fixedExposure = desc.fixedExposure;
            _autoExposureMode = desc.autoExposureMode;
            _renderingLayerMask = desc.renderingLayerMask;
        }

        /// <summary>
        /// True if any bit of feature is in the allowed mask. Example: allowed TAA|PostProcessing
        /// queried with AutoExposure gives 0, so false.
        /// </summary>
        public bool IsFeatureAllowed(FeatureFlags feature)
        {
            return (_allowedFeatures & feature) > 0;
        }

        private bool IsFeatureEnabled(FeatureFlags feature)
        {
            return (_enabledFeatures & feature) > 0;
        }

        public void EnableFeature(FeatureFlags feature)
        {
            _enabledFeatures |= feature;
        }

        public void DisableFeature(FeatureFlags feature)
        {
            _enabledFeatures &= ~feature;
        }

        /// <summary>
        /// Takes effect at the next BeginCameraRendering, which restarts the index at 0 and clears
        /// the request.
        /// </summary>
        public void ResetCameraAccumulation()
        {
            _resetAccumulation = true;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Resolution chain: window or XR viewport size, then clamped by resolution scaling (at
        /// least 1 pixel per axis), then the pre-AA resolution from the anti-aliasing quality, then
        /// dynamic resolution scaling. The matrices built from it are written into cameraProperties
        /// for the view given by passIndex.
        /// </summary>
        private void UpdateCameraProperties(ref DrasarioCameraProperties cameraProperties, CommandBuffer cmdBuffer, XRPass xrPass, AntiAliasingQuality antialiasingQuality, ResolutionScalingQuality resolutionScaling)
        {
            int passIndex = xrPass.enabled ? xrPass.multipassId : 0;

            // Only pass 0 advances the frame counter, so a two-pass XR frame counts once.
            _cameraFrameIndex += passIndex == 0 ? 1u : 0;

            bool useXRPass = xrPass != null && xrPass.enabled;

            Matrix4x4 viewMatrix = xrPass.enabled ? xrPass.GetViewMatrix(0) : _camera.worldToCameraMatrix;
            Matrix4x4 projectionMatrix = xrPass.enabled ? xrPass.GetProjMatrix(0) : _camera.projectionMatrix;

            Vector2 windowSize = useXRPass ? xrPass.GetViewport(0).size : new Vector2(_camera.pixelWidth, _camera.pixelHeight);

            Vector2Int windowResolution = new Vector2Int(Mathf.FloorToInt(windowSize.x), Mathf.FloorToInt(windowSize.y));
            Vector2Int outputResolution = Vector2Int.zero;
            Vector2Int preAAResolution = Vector2Int.zero;

            Vector2 screenSize = resolutionScaling.GetClampedResolution(windowSize, _camera.rect.height);
            // Max(1, …) stops a size from flooring to zero; for example 0.4 floors to 0 and
            // becomes 1.
            outputResolution = new Vector2Int(Mathf.Max(1, Mathf.FloorToInt(screenSize.x)), Mathf.Max(1, Mathf.FloorToInt(screenSize.y)));

            antialiasingQuality.GetPreAAResolutions(outputResolution.x, outputResolution.y, out Vector2Int dynamicResOutputResolution, out preAAResolution, out bool prePostAADiffers);
            preAAResolution = DynamicResolutionScaler.GetDRSSize(preAAResolution.x, preAAResolution.y, true);

            Matrix4x4 jitteredProjectionMatrix;

            // Jitter applies only when TAA was requested for this frame.
            if (IsFeatureEnabled(FeatureFlags.TemporalAntiAliasing))
            {
                jitteredProjectionMatrix = GetJitteredProjectionMatrix(projectionMatrix, preAAResolution.x, preAAResolution.y, outputResolution.x, outputResolution.y);
            }
            else
            {
                // Zero jitter makes ProjectionMatrixJitter report no offset for frames without
                // TAA.
                _TAAJitter = Vector4.zero;
                jitteredProjectionMatrix = projectionMatrix;
            }

            if (xrPass.enabled)
            {
                // Only XR passes push their view and projection matrices into the command buffer
                // here.
                cmdBuffer.SetViewProjectionMatrices(viewMatrix, projectionMatrix);
            }

            UpdateCameraTransformPropertiesCacheForViewIndex(passIndex, viewMatrix, projectionMatrix, jitteredProjectionMatrix);

            // GPU-convention projection for rendering into a texture; the inverse on the next line
            // is taken from the non-GPU jittered matrix.
            cameraProperties.projectionMatrix = GL.GetGPUProjectionMatrix(_projectionMatrix[passIndex], true);
            cameraProperties.inverseProjectionMatrix = _inverseProjectionMatrixCache[passIndex];
            cameraProperties.viewProjectionMatrix = _viewProjectionMatrix[passIndex];
            cameraProperties.previousViewProjectionMatrix = _previousViewProjectionMatrix[passIndex];
            cameraProperties.unjitteredProjectionMatrix = GL.GetGPUProjectionMatrix(_unjitteredProjectionMatrix[passIndex], true);
            cameraProperties.unjitteredInverseProjectionMatrix = _unjitteredProjectionMatrix[passIndex].inverse;
            cameraProperties.unjitteredViewProjectionMatrix = _unjitteredViewProjectionMatrix[passIndex];
            cameraProperties.previousUnjitteredViewProjectionMatrix = _previousUnjitteredViewProjectionMatrix[passIndex];
            cameraProperties.viewMatrix = _viewMatrix[passIndex];
            cameraProperties.inverseViewMatrix = _inverseViewMatrixCache[passIndex];
            // Built from the transform with unit scale, independent of viewMatrix, so XR per-eye
            // view matrices do not affect it.
            cameraProperties.cameraToWorldMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            cameraProperties.worldToCameraMatrix = cameraProperties.cameraToWorldMatrix.inverse;
            cameraProperties.reprojectionMatrix = _reprojectionMatrix[passIndex];
            cameraProperties.frameIndex = (int)_cameraFrameIndex;
            // Mip bias derived from the pre-AA and post-AA vertical resolutions.
            cameraProperties.cameraMipBias = antialiasingQuality.ComputeCameraMipBias(preAAResolution.y, outputResolution.y);

            _preAAResolution = preAAResolution;
            _postAAResolution = outputResolution;
            _displayResolution = windowResolution;
        }

        /// <summary>
        /// Shifts the current values into the "previous" arrays, then stores the new ones. On a
        /// view's first update the previous slots still hold all-zero default matrices.
        /// </summary>
        private void UpdateCameraTransformPropertiesCacheForViewIndex(int viewIndex, Matrix4x4 viewMatrix, Matrix4x4 baseProjectionMatrix, Matrix4x4 jitteredProjectionMatrix)
        {
            _previousViewMatrix[viewIndex] = _viewMatrix[viewIndex];
            _previousProjectionMatrix[viewIndex] = _projectionMatrix[viewIndex];
            _previousUnjitteredProjectionMatrix[viewIndex] = _unjitteredProjectionMatrix[viewIndex];
            _previousViewProjectionMatrix[viewIndex] = _viewProjectionMatrix[viewIndex];
            _previousUnjitteredViewProjectionMatrix[viewIndex] = _unjitteredViewProjectionMatrix[viewIndex];
            _viewMatrix[viewIndex] = viewMatrix;
            _projectionMatrix[viewIndex] = jitteredProjectionMatrix;
            // The view-projection uses the GPU projection convention, matching what shaders
            // receive.
            _viewProjectionMatrix[viewIndex] = GL.GetGPUProjectionMatrix(_projectionMatrix[viewIndex], true) * _viewMatrix[viewIndex];
            _unjitteredProjectionMatrix[viewIndex] = baseProjectionMatrix;
            _unjitteredViewProjectionMatrix[viewIndex] = GL.GetGPUProjectionMatrix(_unjitteredProjectionMatrix[viewIndex], true) * _viewMatrix[viewIndex];
            _inverseViewMatrixCache[viewIndex] = _viewMatrix[viewIndex].inverse;
            _inverseProjectionMatrixCache[viewIndex] = jitteredProjectionMatrix.inverse;
            _inverseViewProjectionMatrixCache[viewIndex] = _viewProjectionMatrix[viewIndex].inverse;
            // Column 3 of the inverse view matrix is the camera's world position, with w equal to
            // 1.
            _worldSpaceCameraPosCache[viewIndex] = _inverseViewMatrixCache[viewIndex].GetColumn(3);

            // The product is formed in double precision and then stored as float.
            double4x4 lhs = new double4x4(_previousViewProjectionMatrix[viewIndex]);
            double4x4 vpInv = new double4x4(_viewProjectionMatrix[viewIndex].inverse);
            double4x4 product = math.mul(lhs, vpInv);
            _reprojectionMatrix[viewIndex] = new float4x4(product);

            // Same reprojection, built from the unjittered matrices so it carries no TAA offset.
            double4x4 unjitteredPrevVPMatrixDouble = new double4x4(_previousUnjitteredViewProjectionMatrix[viewIndex]);
            double4x4 unjitteredVpMatrixInverseDouble = new double4x4(_unjitteredViewProjectionMatrix[viewIndex].inverse);
            product = math.mul(unjitteredPrevVPMatrixDouble, unjitteredVpMatrixInverseDouble);
            _unjitteredReprojectionMatrix[viewIndex] = new float4x4(product);
        }

        /// <summary>
        /// Default used to initialize both the serialized physical camera and the volume-settings
        /// copy.
        /// </summary>
        public static PhysicalCamera GetDefaultPhysicalCamera()
        {
            return new PhysicalCamera(11f, 1f / 60f, 100f, 0f, true, 4f);
        }

        /// <summary>
        /// Releases both TAA history textures whenever TAA is not allowed, so no history memory is
        /// held for such cameras.
        /// </summary>
        private void UpdateAntiAliasing()
        {
            if (!IsTemporalAntiAliasingAllowed())
            {
                CameraHistoryResources.ReleaseHistoryTexture(ref _historyResources, HistoryTexture.AntiAliasing);
                CameraHistoryResources.ReleaseHistoryTexture(ref _historyResources, HistoryTexture.AntiAliasingDepth);
                return;
            }

            // Wraps at 1024: 1023 becomes 1024 & 1023 = 0.
            _taaFrameIndex = ++_taaFrameIndex & 1023;
        }

        /// <summary>
        /// Thin wrappers that forward to CameraHistoryResources using this camera's history state.
        /// </summary>
        public HistoryRenderTexture GetHistoryRenderTexture(int hashCode)
        {
            return CameraHistoryResources.GetHistoryRenderTexture(in _historyResources, hashCode);
        }

        public HistoryRenderTexture UpdateHistoryTexture(int hashCode, RenderTextureDescriptor descriptor)
        {
            return CameraHistoryResources.UpdateHistoryTexture(ref _historyResources, hashCode, descriptor).resource;
        }

        /// <summary>
        /// Also returns, through frameIndex, the frame index recorded with the history resource.
        /// </summary>
        public HistoryRenderTexture UpdateHistoryTexture(int hashCode, RenderTextureDescriptor descriptor, out int frameIndex)
        {
            HistoryResource<HistoryRenderTexture> resource = CameraHistoryResources.UpdateHistoryTexture(ref _historyResources, hashCode, descriptor);
            frameIndex = resource.frameIndex;
            return resource.resource;
        }

        public void CopyHistoryTexture(CommandBuffer cmdBuffer, RenderTargetIdentifier source, HistoryRenderTexture historyTexture)
        {
            CameraHistoryResources.CopyHistoryTexture(cmdBuffer, source, historyTexture);
        }

        public GraphicsBuffer GetHistoryBuffer(int hashCode)
        {
            return CameraHistoryResources.GetHistoryBuffer(in _historyResources, hashCode);
        }

        public GraphicsBuffer UpdateHistoryBuffer(int hashCode, GraphicsBuffer.Target target, int count, int stride, out int frameIndex)
        {
            HistoryResource<GraphicsBuffer> resource = CameraHistoryResources.UpdateHistoryBuffer(ref _historyResources, hashCode, target, count, stride);
            frameIndex = resource.frameIndex;
            return resource.resource;
        }

        /// <summary>
        /// Lazily reloads the quality if OnDisable cleared it. Orthographic cameras get a new
        /// orthographic matrix built from the camera's size, aspect and clip planes; perspective
        /// cameras shift the near-plane bounds of origProj.
        /// </summary>
        private Matrix4x4 GetJitteredProjectionMatrix(Matrix4x4 origProj, int renderWidth, int renderHeight, int outputWidth, int outputHeight)
        {
            if (_antialiasingQuality == null)
            {
                OnQualityChanged();
            }

            Vector2 jitter = _antialiasingQuality.GetJitterOffset(this, renderWidth, renderHeight, outputWidth, outputHeight);

            _TAAJitter = new Vector4(jitter.x, jitter.y, jitter.x / renderWidth, jitter.y / renderHeight);

            Matrix4x4 jitteredProjectionMatrix;

            if (_camera.orthographic)
            {
                float vertical = _camera.orthographicSize;
                float horizontal = vertical * _camera.aspect;

                Vector4 offset = _TAAJitter;
                // Converts jitter to view units: horizontal / (0.5 * width) is view width per
                // pixel. For example, orthographicSize 5 with height 1000 gives 5 / 500 = 0.01 per
                // unit of jitter.
                offset.x *= horizontal / (0.5f * renderWidth);
                offset.y *= vertical / (0.5f * renderHeight);

                float left = offset.x - horizontal;
                float right = offset.x + horizontal;
                float top = offset.y + vertical;
                float bottom = offset.y - vertical;

                jitteredProjectionMatrix = Matrix4x4.Ortho(left, right, bottom, top, _camera.nearClipPlane, _camera.farClipPlane);
            }
            else
            {
                FrustumPlanes planes = origProj.decomposeProjection;

                // These hold near-plane extents from decomposeProjection, not angles.
                float vertFov = Mathf.Abs(planes.top) + Mathf.Abs(planes.bottom);
                float horizFov = Mathf.Abs(planes.left) + Mathf.Abs(planes.right);

                // Scales jitter by extent per pixel. For example, an extent of 0.2 over 1000
                // pixels with jitter 0.5 shifts the planes by 0.0001.
                Vector2 planeJitter = new Vector2(_TAAJitter.x * horizFov / renderWidth, _TAAJitter.y * vertFov / renderHeight);

                planes.left += planeJitter.x;
                planes.right += planeJitter.x;
                planes.top += planeJitter.y;
                planes.bottom += planeJitter.y;

                jitteredProjectionMatrix = Matrix4x4.Frustum(planes);
            }

            return jitteredProjectionMatrix;
        }

        /// <summary>
        /// Reflection cameras never allow TAA. Otherwise only the allowed mask decides; the
        /// per-frame enabled mask is not consulted.
        /// </summary>
        public bool IsTemporalAntiAliasingAllowed()
        {
            bool allow = true;

            if (_camera.cameraType == CameraType.Reflection)
            {
                return false;
            }

            allow &= IsFeatureAllowed(FeatureFlags.TemporalAntiAliasing);

            return allow;
        }

        /// <summary>
        /// The flag is cleared first, so a camera that leaves every volume falls back to the
        /// authored physical camera this frame.
        /// </summary>
        private void UpdatePostProcess()
        {
            _hasPhysicalCameraVolumeSettings = false;

            if (!IsPostProcessingAllowed())
            {
                return;
            }

            ref readonly PostProcessSettings.PostProcessSettingsType type = ref PhysicalCameraSettings.Type;

            if (!PostProcessVolumesManager.TryGetSettings(
                in type,
                transform.position,
                Camera.cullingMask,
                _renderingLayerMask,
                null,
                out PhysicalCameraSettings _
                , out _physicalCameraVolumeSettings
                , out float blendFactor))
            {
                return;
            }

            // Partial blends interpolate four fields from authored to volume values; for example,
            // fStop 4 to 8 at blend 0.25 gives 5. Other fields keep the volume's values.
            if (blendFactor < 1.0f)
            {
                _physicalCameraVolumeSettings.fStop = Mathf.Lerp(_physicalCamera.fStop, _physicalCameraVolumeSettings.fStop, blendFactor);
                _physicalCameraVolumeSettings.shutterSpeed = Mathf.Lerp(_physicalCamera.shutterSpeed, _physicalCameraVolumeSettings.shutterSpeed, blendFactor);
                _physicalCameraVolumeSettings.exposureCompensation = Mathf.Lerp(_physicalCamera.exposureCompensation, _physicalCameraVolumeSettings.exposureCompensation, blendFactor);
                _physicalCameraVolumeSettings.focus = Mathf.Lerp(_physicalCamera.focus, _physicalCameraVolumeSettings.focus, blendFactor);
            }

            // Applied to both blended and unblended results.
            _physicalCameraVolumeSettings.fStop = _physicalCameraVolumeSettings.ClampedFStop;

            _hasPhysicalCameraVolumeSettings = true;
        }

        /// <summary>
        /// Needs both the pipeline helper's approval for this camera and the PostProcessing bit in
        /// the allowed mask.
        /// </summary>
        public bool IsPostProcessingAllowed()
        {
            if (!GraphicsHelper.IsCameraPostProcessAllowed(_camera))
            {
                return false;
            }

            return IsFeatureAllowed(FeatureFlags.PostProcessing);
        }

        /// <summary>
        /// The effective physical camera: this frame's volume result if one was found, otherwise
        /// the authored one.
        /// </summary>
        [HideInInspector]
        public PhysicalCamera PhysicalCamera
        {
            get
            {
                return _hasPhysicalCameraVolumeSettings ? _physicalCameraVolumeSettings : _physicalCamera;
            }
        }

        /// <summary>
        /// Passes _enabledFeatures as it stands before BeginCameraRendering clears the TAA and auto
        /// exposure bits.
        /// </summary>
        private void UpdateExposure(CommandBuffer cmdBuffer, float indirectRadianceScale)
        {
            var parameters = new ExposureHandler.ExposureUpdateParameters()
            {
                allowedFeatures = _allowedFeatures,
                enabledFeatures = _enabledFeatures,
                cameraType = _camera.cameraType,
                fixedExposure = _fixedExposure,
                indirectRadianceScale = indirectRadianceScale,
                useFixedExposure = _useFixedExposure,
            };

            ExposureHandler.UpdateExposure(ref _exposureHandler, cmdBuffer, PhysicalCamera, parameters);
        }

        /// <summary>
        /// Inverse of ComputeFocalLength: focal length 20.8 with sensor 24 gives 2 * atan(12 /
        /// 20.8) ≈ 60°.
        /// </summary>
        public static float ComputeFOV(float focalLength, float sensorSize)
        {
            return 2f * Mathf.Atan2(sensorSize * 0.5f, focalLength) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Field of view in degrees; a field of view of 0 divides by tan(0) and yields infinity.
        /// </summary>
        public static float ComputeFocalLength(float fov, float sensorSize)
        {
            return 0.5f * sensorSize / Mathf.Tan(0.5f * fov * Mathf.Deg2Rad);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returned by reference, so callers modify the stored internal camera directly.
        /// </summary>
        public ref DrasarioInternalCamera InternalCamera
        {
            get
            {
                return ref _internalCamera;
            }
        }

        /// <summary>
        /// This and the matrix properties below report view index 0 only.
        /// </summary>
        [HideInInspector]
        public Matrix4x4 ReprojectionMatrix
        {
            get
            {
                return _reprojectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 UnjitteredReprojectionMatrix
        {
            get
            {
                return _unjitteredReprojectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 ViewMatrix
        {
            get
            {
                return _viewMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 PreviousViewMatrix
        {
            get
            {
                return _previousViewMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 ProjectionMatrix
        {
            get
            {
                return _projectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 PreviousProjectionMatrix
        {
            get
            {
                return _previousProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 UnjitteredProjectionMatrix
        {
            get
            {
                return _unjitteredProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 PreviousUnjitteredProjectionMatrix
        {
            get
            {
                return _previousUnjitteredProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 ViewProjectionMatrix
        {
            get
            {
                return _viewProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 PreviousViewProjectionMatrix
        {
            get
            {
                return _previousViewProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 UnjitteredViewProjectionMatrix
        {
            get
            {
                return _unjitteredViewProjectionMatrix[0];
            }
        }

        [HideInInspector]
        public Matrix4x4 PreviousUnjitteredViewProjectionMatrix
        {
            get
            {
                return _previousUnjitteredViewProjectionMatrix[0];
            }
        }

        /// <summary>
        /// Same layout as _TAAJitter: xy is the offset, zw is the offset divided by the pre-AA
        /// resolution.
        /// </summary>
        [HideInInspector]
        public Vector4 ProjectionMatrixJitter
        {
            get { return _TAAJitter; }
        }

        [HideInInspector]
        public Vector4 PreviousProjectionMatrixJitter
        {
            get { return _previousTAAJitter; }
        }

        [HideInInspector]
        public Camera Camera { get => _camera; }

        [HideInInspector]
        public int LODBias { get => _lodBias; }

        [HideInInspector]
        public AutoExposureMode ExposureMode { get => _autoExposureMode; }

        [HideInInspector]
        public uint CameraFrameIndex { get => _cameraFrameIndex; }

        [HideInInspector]
        public int TAAFrameIndex { get => _taaFrameIndex; }
        
        [HideInInspector]
        public GraphicsBuffer PhysicalCameraBuffer { get => _physicalCameraHandler.buffer; }

        [HideInInspector]
        public GraphicsBuffer ExposureBuffer { get => _exposureHandler.buffer; }

        [HideInInspector]
        public Framegraph CustomFramegraph { get => _customFramegraph; set => _customFramegraph = value; }

        [HideInInspector]
        public int RenderingLayerMask { get => _renderingLayerMask; set => _renderingLayerMask = value; }

        [HideInInspector]
        public CubemapFace CubemapFace { get => _cubemapFace; set => _cubemapFace = value; }

        /// <summary>
        /// The same array instance is refilled every frame, so held references see the new planes.
        /// </summary>
        [HideInInspector]
        public Plane[] Frustum => _frustum;

        [HideInInspector]
        public Vector2Int PreAAResolution => _preAAResolution;

        [HideInInspector]
        public Vector2Int PostAAResolution => _postAAResolution;

        [HideInInspector]
        public Vector2Int DisplayResolution => _displayResolution;

        /// <summary>
        /// Wraps the public field _accumulationEnabled; both change the same value.
        /// </summary>
        [HideInInspector]
        public bool AccumulationEnabled { get => _accumulationEnabled; set => _accumulationEnabled = value; }

        [HideInInspector]
        public int AccumulationFrameIndex { get => _accumulationFrameIndex; }


        #endregion
	}
}
