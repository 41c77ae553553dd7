/*
 * Computes per-camera rendering constants into a flat struct and refreshes them once per call.
 * DrasarioInternalCamera.Update first calls DrasarioCameraProperties.Update for the screen,
 * clip-plane, depth-buffer, frustum and jitter values. It then advances its own clock and passes
 * the time and delta to UpdateTime. In play mode the clock comes from Unity's Time. In edit mode
 * it is built from realtimeSinceStartup differences kept in the struct between calls, so the same
 * struct has to be passed by ref every frame.
 */
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct DrasarioCameraProperties
    {
        /// <summary>
        /// Size of the struct in bytes as laid out in memory: 13 matrices of 64 bytes and 16
        /// Vector4 of 16 bytes, then two 16-byte groups completed by the pad fields, for 1120 bytes
        /// in total.
        /// </summary>
        public static readonly int Stride = UnsafeUtility.SizeOf<DrasarioCameraProperties>();

        public Matrix4x4 projectionMatrix;
        public Matrix4x4 inverseProjectionMatrix;
        public Matrix4x4 viewProjectionMatrix;
        public Matrix4x4 previousViewProjectionMatrix;
        public Matrix4x4 unjitteredProjectionMatrix;
        public Matrix4x4 unjitteredInverseProjectionMatrix;
        public Matrix4x4 unjitteredViewProjectionMatrix;
        public Matrix4x4 previousUnjitteredViewProjectionMatrix;
        public Matrix4x4 viewMatrix;
        public Matrix4x4 inverseViewMatrix;
        public Matrix4x4 worldToCameraMatrix;
        public Matrix4x4 cameraToWorldMatrix;
        public Matrix4x4 reprojectionMatrix;

        public Vector4 projectionParams;
        public Vector4 orthoParams;
        public Vector4 screenParams;
        public Vector4 zbufferParams;
        public Vector4 time;
        public Vector4 sinTime;
        public Vector4 cosTime;
        public Vector4 deltaTime;
        public Vector4 frustumLeft;
        public Vector4 frustumRight;
        public Vector4 frustumBottom;
        public Vector4 frustumTop;
        public Vector4 frustumNear;
        public Vector4 frustumFar;
        public Vector4 cameraJitter;
        public Vector4 previousCameraJitter;

        /// <summary>
        /// frameIndex, cameraMipBias, pad0 and pad1 fill one 16-byte group, and wsPosition with
        /// pad2 fills the next, so the size stays a multiple of 16.
        /// </summary>
        public int frameIndex;

        public float cameraMipBias;
        public float pad0;
        public float pad1;

        public Vector3 wsPosition;
        public float pad2;

        public static void Update(
            ref DrasarioCameraProperties cameraProperties,
            Camera camera,
            DrasarioSRPCamera srpCamera)
        {
            cameraProperties.wsPosition = camera.transform.position;
            // z and w are 1 plus the reciprocal pixel size; a 1920-pixel width gives z of about
            // 1.00052.
            cameraProperties.screenParams = new Vector4(
                camera.pixelWidth,
                camera.pixelHeight,
                1.0f + 1.0f / camera.pixelWidth,
                1.0f + 1.0f / camera.pixelHeight);

            float near = camera.nearClipPlane;
            float far = camera.farClipPlane;
            // Only the sign of element [2,3] of the GPU projection decides the result, because far
            // * near and far - near are both positive for a valid clip range.
            var invertProjectionMatrix = GL.GetGPUProjectionMatrix(srpCamera.UnjitteredProjectionMatrix, false)[2, 3] / (far * near) * (far - near) > 0;
            var invertCameraClipValue = 0.0f;

            // x is always 0 here; y, z and w hold near, far and 1/far.
            cameraProperties.projectionParams =
                new Vector4(invertCameraClipValue, near, far, 1.0f / far);

            // x and y are the orthographic half-width and half-height, and w is 1 for orthographic
            // cameras and 0 otherwise.
            cameraProperties.orthoParams = new Vector4(
                camera.orthographicSize * camera.aspect,
                camera.orthographicSize,
                0.0f,
                camera.orthographic ? 1.0f : 0.0f);

            // In both branches z equals x / far and w equals y / far. With near 0.1 and far 100,
            // the inverted branch gives (999, 1, 9.99, 0.01) and the other branch gives (-999,
            // 1000, -9.99, 10).
            if (invertProjectionMatrix)
            {
                cameraProperties.zbufferParams = new Vector4(
                    -1.0f + far / near,
                    1.0f,
                    -1.0f / far + 1.0f / near,
                    1.0f / far);
            }
            else
            {
                cameraProperties.zbufferParams = new Vector4(
                    1.0f - far / near,
                    far / near,
                    1.0f / far - 1.0f / near,
                    1.0f / near);
            }

            // Frustum
            cameraProperties.frustumLeft = ToVector4(srpCamera.Frustum[0]);
            cameraProperties.frustumRight = ToVector4(srpCamera.Frustum[1]);
            cameraProperties.frustumBottom = ToVector4(srpCamera.Frustum[2]);
            cameraProperties.frustumTop = ToVector4(srpCamera.Frustum[3]);
            cameraProperties.frustumNear = ToVector4(srpCamera.Frustum[4]);
            cameraProperties.frustumFar = ToVector4(srpCamera.Frustum[5]);

            // Temporal data
            cameraProperties.cameraJitter = srpCamera.ProjectionMatrixJitter;
            cameraProperties.previousCameraJitter = srpCamera.PreviousProjectionMatrixJitter;
        }

        /// <summary>
        /// Puts the normal in xyz and the distance in w, so dot(result, (p, 1)) is the signed
        /// distance of point p from the plane.
        /// </summary>
        static Vector4 ToVector4(Plane plane)
        {
            var normal = plane.normal;
            return new Vector4(normal.x, normal.y, normal.z, plane.distance);
        }

        public static void UpdateTime(ref DrasarioCameraProperties cameraProperties, float time, float deltaTime)
        {
            float deltaTimeFactor = deltaTime;

            // time is (t/20, t, 2t, 3t), and sinTime and cosTime use t/8, t/4, t/2 and t.
            cameraProperties.time = new Vector4(time / 20.0f, time, time * 2.0f, time * 3.0f);
            cameraProperties.sinTime = new Vector4(
                Mathf.Sin(time / 8.0f),
                Mathf.Sin(time / 4.0f),
                Mathf.Sin(time / 2.0f),
                Mathf.Sin(time));
            cameraProperties.cosTime = new Vector4(
                Mathf.Cos(time / 8.0f),
                Mathf.Cos(time / 4.0f),
                Mathf.Cos(time / 2.0f),
                Mathf.Cos(time));
            // deltaTimeFactor equals deltaTime, so the vector is (dt, 1/dt, dt, 1/dt); a dt of
            // 0.02 gives (0.02, 50, 0.02, 50).
            cameraProperties.deltaTime = new Vector4(deltaTime, 1.0f / deltaTime, deltaTimeFactor, 1.0f / deltaTimeFactor);
        }
    }

    public struct DrasarioInternalCamera
    {
        public DrasarioCameraProperties properties;

        public CameraType cameraType;
        public Color backgroundColor;
        public CameraClearFlags clearFlags;
        public Rect rect;
        public Rect pixelRect;
        public float aspect;
        public float fieldOfView;
        public int cullingMask;

        public Texture targetTexture;

        public int frameIndex;
        public float realTime;
        public float time;
        public float unscaledDeltaTime;
        public float deltaTime;

        /// <summary>
        /// Only the clocks are set. realTime and time start 0.033 s before now, so an edit-mode
        /// Update soon after creation measures about one 30 Hz frame instead of the whole time
        /// since startup.
        /// </summary>
        public static DrasarioInternalCamera Create(Camera camera)
        {
            return new DrasarioInternalCamera
            {
                frameIndex = 0,

                realTime = Time.realtimeSinceStartup - 0.033f,
                time = Time.realtimeSinceStartup - 0.033f
            };
        }

        public static void Update(
            ref DrasarioInternalCamera internalCamera,
            Camera camera,
            DrasarioSRPCamera srpCamera)
        {
            DrasarioCameraProperties.Update(ref internalCamera.properties, camera, srpCamera);

            float realTime, unscaledDeltaTime, deltaTime, time;

            if (Application.isPlaying)
            {
                // Use Unity's values when in play mode
                realTime = Time.realtimeSinceStartup;
                unscaledDeltaTime = Time.unscaledDeltaTime;
                deltaTime = Time.deltaTime;
                time = Time.time;
            }
            else
            {
                // In edit mode the delta is the wall-clock difference since the previous call,
                // scaled by Time.timeScale. With 9.967 stored and 10.0 now, unscaledDeltaTime is
                // 0.033, and a timeScale of 0.5 gives a deltaTime of 0.0165.
                realTime = Time.realtimeSinceStartup;
                unscaledDeltaTime = realTime - internalCamera.realTime;
                deltaTime = unscaledDeltaTime * Time.timeScale;
                time = internalCamera.time + deltaTime;
            }

            // Stored so that the next edit-mode call measures its delta from this one.
            internalCamera.realTime = realTime;
            internalCamera.time = time;
            internalCamera.unscaledDeltaTime = unscaledDeltaTime;
            internalCamera.deltaTime = deltaTime;

            // Runs after the clock update, so the properties receive this frame's time and delta.
            DrasarioCameraProperties.UpdateTime(
                ref internalCamera.properties,
                time,
                deltaTime);
        }
    }
}
