// Stand-in for the Unity engine (UnityEngine.Camera): not the engine; a camera holds its settings and computes its
// view/projection matrices and screen/viewport/world conversions from them; it renders nothing. Camera.main is the
// first enabled camera whose GameObject is active and tagged "MainCamera".
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A camera's matrices are computed from its fields and transform each time they are read. Once
    /// a value is assigned to worldToCameraMatrix, projectionMatrix or cullingMatrix, that value is
    /// returned instead. Every point conversion, ray and frustum plane is derived from these
    /// matrices.
    /// </summary>
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public enum StereoscopicEye { Left = 0, Right = 1 }
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }

        float m_Fov = 60f, m_Near = 0.3f, m_Far = 1000f, m_OrthoSize = 5f;
        float? m_Aspect;
        Matrix4x4? m_Projection, m_WorldToCamera, m_CullingMatrix;
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        Matrix4x4[] m_StereoView = new Matrix4x4[2], m_StereoProj = new Matrix4x4[2];

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get => m_Fov; set => m_Fov = value; }
        public float nearClipPlane { get => m_Near; set => m_Near = value; }
        public float farClipPlane { get => m_Far; set => m_Far = value; }
        public bool orthographic { get; set; }
        public float orthographicSize { get => m_OrthoSize; set => m_OrthoSize = value; }
        public float depth { get; set; }
        public float aspect { get => m_Aspect ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); set => m_Aspect = value; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public float focalLength { get; set; } = 50f;
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public int iso { get; set; } = 200;
        public float shutterSpeed { get; set; } = 0.005f;
        public Vector2 curvature { get; set; } = new Vector2(2f, 11f);
        public RenderTexture targetTexture { get; set; }
        public bool stereoEnabled => false;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public uint renderingLayerMask { get; set; } = 0xFFFFFFFF;
        public int commandBufferCount => 0;
        public UnityEngine.SceneManagement.Scene scene { get; set; }
        /// <summary>
        /// Always zero, unlike Unity, which reports how fast the camera moved in the last frame.
        /// </summary>
        public float velocity => 0f;
        /// <summary>
        /// Built from this frame's matrices, unlike Unity, which gives the matrix from the previous
        /// frame.
        /// </summary>
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;

        public Rect rect { get => m_Rect; set => m_Rect = value; }
        public Rect pixelRect
        {
            get { float w = TargetWidth(), h = TargetHeight(); return new Rect(m_Rect.x * w, m_Rect.y * h, m_Rect.width * w, m_Rect.height * h); }
            set { float w = TargetWidth(), h = TargetHeight(); m_Rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        float TargetWidth() => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight() => targetTexture != null ? targetTexture.height : Screen.height;

        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic) { float h = m_OrthoSize, w = h * aspect; return Matrix4x4.Ortho(-w, w, -h, h, m_Near, m_Far); }
                return Matrix4x4.Perspective(m_Fov, aspect, m_Near, m_Far);
            }
            set => m_Projection = value;
        }
        public Matrix4x4 cullingMatrix { get => m_CullingMatrix ?? projectionMatrix * worldToCameraMatrix; set => m_CullingMatrix = value; }

        public void SetStereoViewMatrix(StereoscopicEye eye, Matrix4x4 matrix) => m_StereoView[(int)eye] = matrix;
        public void SetStereoProjectionMatrix(StereoscopicEye eye, Matrix4x4 matrix) => m_StereoProj[(int)eye] = matrix;

        // ---- conversions ----
        public Vector3 WorldToViewportPoint(Vector3 position) => WorldToViewportPoint(position, MonoOrStereoscopicEye.Mono);
        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Mathf.Approximately(clip.w, 0f) ? 1e-5f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => WorldToScreenPoint(position);
        public Vector3 ViewportToScreenPoint(Vector3 position) { Rect r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { Rect r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewportToWorldPoint(position, MonoOrStereoscopicEye.Mono);
        public Vector3 ViewportToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            Matrix4x4 invProj = projectionMatrix.inverse;
            Vector3 ndc = new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, 0f);
            Vector3 nearView = invProj.MultiplyPoint(new Vector3(ndc.x, ndc.y, -1f));
            Vector3 farView = invProj.MultiplyPoint(new Vector3(ndc.x, ndc.y, 1f));
            Vector3 dir = farView - nearView;
            Vector3 view;
            if (orthographic) view = new Vector3(nearView.x, nearView.y, -position.z);
            else { float t = Mathf.Approximately(dir.z, 0f) ? 0f : (-position.z - nearView.z) / dir.z; view = nearView + dir * t; if (Mathf.Approximately(nearView.z, 0f)) view = nearView; }
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }
        public Ray ViewportPointToRay(Vector3 pos) => ViewportPointToRay(pos, MonoOrStereoscopicEye.Mono);
        public Ray ViewportPointToRay(Vector3 pos, MonoOrStereoscopicEye eye)
        {
            Vector3 a = ViewportToWorldPoint(new Vector3(pos.x, pos.y, m_Near));
            Vector3 b = ViewportToWorldPoint(new Vector3(pos.x, pos.y, m_Far));
            return new Ray(a, (b - a).normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ScreenPointToRay(Vector3 pos, MonoOrStereoscopicEye eye) => ScreenPointToRay(pos);
        public Ray ScreenPointToRay(Vector2 pos) => ScreenPointToRay((Vector3)pos);

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio) => 2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * Mathf.Deg2Rad * 0.5f) * aspectRatio) * Mathf.Rad2Deg;

        public bool TryGetCullingParameters(out ScriptableCullingParameters cullingParameters) => TryGetCullingParameters(false, out cullingParameters);
        public bool TryGetCullingParameters(bool stereoAware, out ScriptableCullingParameters cullingParameters)
        {
            cullingParameters = new ScriptableCullingParameters { cullingMask = cullingMask, cullingMatrix = cullingMatrix, origin = transform.position, isOrthographic = orthographic, lodBias = QualitySettings.lodBias };
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(this);
            cullingParameters.cullingPlaneCount = planes.Length;
            for (int i = 0; i < planes.Length; i++) cullingParameters.SetCullingPlane(i, planes[i]);
            return true;
        }

        /// <summary>
        /// Render and RenderDontRestore draw nothing, unlike Unity, which renders the camera when
        /// they are called.
        /// </summary>
        public void Render() { }
        public void RenderDontRestore() { }
        /// <summary>
        /// Always returns false without rendering, unlike Unity, which renders the six faces and
        /// returns true on success.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) => false;
        public bool RenderToCubemap(Cubemap cubemap, int faceMask = 63) => false;
        /// <summary>
        /// Copies only the fields listed below plus the position and rotation, unlike Unity, which
        /// copies all of the camera's settings and its layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            m_Fov = other.m_Fov; m_Near = other.m_Near; m_Far = other.m_Far; m_OrthoSize = other.m_OrthoSize; m_Aspect = other.m_Aspect; m_Rect = other.m_Rect;
            orthographic = other.orthographic; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            depth = other.depth; targetTexture = other.targetTexture; cameraType = other.cameraType; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
        /// <summary>
        /// Ignores the buffer, and commandBufferCount stays at zero, unlike Unity, which runs the
        /// buffer at that camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }
        public void SetTargetBuffers(RenderBuffer[] colorBuffer, RenderBuffer depthBuffer) { }
    }

    public static partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    }
}
