/*
 * Prepares per-camera culling state and records the GPU populate pass for one cluster component.
 * Create allocates the output data, two plane arrays and a profile marker. Execute then sets the
 * shader keywords, converts the camera planes to float4 form and keeps the camera and flags in the
 * struct. It packs a constant buffer and records ClusterPopulateCompute.Execute inside the marker.
 * The draw passes later read output, camera and useVisibility from the same struct, and Dispose
 * releases the marker and the output.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterCullingResults
    {
        /// <summary>
        /// Both plane arrays get this many entries in Create, so camera.culling.planeCount must not
        /// exceed it when Execute fills them.
        /// </summary>
        static readonly int MaxCullingPlanes = ShadowSplitData.maximumCullingPlaneCount;

        // The heap allocated data passed out to the renderer.
        public ClusterComponentOutputData output;

        /// <summary>
        /// Camera values that culling needs, read once by Create so Execute never touches the Unity
        /// camera; the draw pass builds its view-projection matrix from the copy stored in the
        /// results.
        /// </summary>
        public struct CameraParameters
        {
            public Matrix4x4 viewMatrix;
            public Matrix4x4 prevViewMatrix;
            public Matrix4x4 projectionMatrix;
            public Matrix4x4 prevProjectionMatrix;
            public Vector3 wsPosition;
            public float fieldOfView;
            public float nearClipPlane;
            public float farClipPlane;
            public bool isOrthographic;
            public float orthographicsSize;
            public float lodCameraAbsOrthoSize;
            public CameraCullingParameters culling;
            public CameraOcclusionParameters occlusion;

            public static CameraParameters Create(
                DrasarioSRPCamera camera,
                CameraCullingParameters culling,
                CameraOcclusionParameters occlusion)
            {
                // For an orthographic camera with orthographicSize -5, lodCameraAbsOrthoSize
                // becomes 5; for a perspective camera it is 0 whatever size is stored.
                return new CameraParameters
                {
                    viewMatrix = camera.ViewMatrix,
                    prevViewMatrix = camera.PreviousViewMatrix,
                    projectionMatrix = camera.ProjectionMatrix,
                    prevProjectionMatrix = camera.PreviousProjectionMatrix,
                    wsPosition = camera.transform.position,
                    fieldOfView = camera.Camera.fieldOfView,
                    nearClipPlane = camera.Camera.nearClipPlane,
                    farClipPlane = camera.Camera.farClipPlane,
                    isOrthographic = camera.Camera.orthographic,
                    orthographicsSize = camera.Camera.orthographicSize,
                    lodCameraAbsOrthoSize = camera.Camera.orthographic ? Mathf.Abs(camera.Camera.orthographicSize) : 0.0f,
                    culling = culling,
                    occlusion = occlusion
                };
            }
        }

        /// <summary>
        /// Execute converts only the first planeCount entries of planes, so the array may be longer
        /// but never shorter; maxDistanceSqr and renderingLayerMask go unchanged into the constant
        /// buffer.
        /// </summary>
        public struct CameraCullingParameters
        {
            public float maxDistanceSqr;
            public int planeCount;
            public uint renderingLayerMask;
            public Plane[] planes;
        }

        public enum CameraOcclusionType
        {
            None,
            Depth,
            Shadow
        }

        /// <summary>
        /// Execute forwards occlusionType, texture and texelSize to the populate pass.
        /// </summary>
        public struct CameraOcclusionParameters
        {
            public CameraOcclusionType occlusionType;
            public RenderTextureDescriptor textureDesc;
            public RenderTargetIdentifier texture;
            public Vector4 texelSize;
        }

        // Contains data to use during rendering
        public bool useVisibility;
        /// <summary>
        /// Each plane as (normal.x, normal.y, normal.z, distance); only the first planeCount
        /// entries are rewritten per call.
        /// </summary>
        public Vector4[] frustumPlanes;
        /// <summary>
        /// Absolute normal with w = 0, filled alongside frustumPlanes: a normal (0.6, -0.8, 0)
        /// becomes (0.6, 0.8, 0, 0).
        /// </summary>
        public Vector4[] absFrustumPlanes;
        public CameraParameters camera;
        public ClusterRenderingFlags flags; // Rendering flags used on the cpu side (Shadow, etc)

        // Profiling marker
        DrasarioSRPProfileMarker _marker;

        static class Uniforms
        {
            public static readonly int DrasarioGlobalCullingPlaneCountProperty = Shader.PropertyToID("_DrasarioGlobalCullingPlaneCount");
        }

        static class Keywords
        {
            public static readonly GlobalKeyword DrasarioUseCustomCullingPlaneCount = GlobalKeyword.Create("DRASARIO_USE_CUSTOM_CULLING_PLANE_COUNT");
            public static readonly GlobalKeyword DrasarioUseClusterVisibility = GlobalKeyword.Create("DRASARIO_USE_CLUSTER_VISIBILITY");
        }

        /// <summary>
        /// Must run before Execute and be paired with Dispose: it sizes the output from the
        /// indirect arguments and component.maxVisibleClusterCount, allocates both plane arrays and
        /// creates the marker.
        /// </summary>
        public static ClusterCullingResults Create(in ClusterComponent component, in IndirectDrawArguments[] indirectDrawArguments)
        {
            var cr = new ClusterCullingResults
            {
                output = ClusterComponentOutputData.Create(indirectDrawArguments, component.maxVisibleClusterCount),
                frustumPlanes = new Vector4[MaxCullingPlanes],
                absFrustumPlanes = new Vector4[MaxCullingPlanes]
            };
            // The marker is created in place inside the value being returned; IsValid fails
            // without it.
            DrasarioSRPProfileMarker.Create(ref cr._marker, ClusterInstancingDebugger.MarkerPopulateName);

            return cr;
        }

        /// <summary>
        /// Takes the results by ref because it writes planes, camera, flags and useVisibility into
        /// them; an invalid component returns before any of that, leaving the previous values.
        /// </summary>
        public static void Execute(
            ref ClusterCullingResults cullResults,
            in ClusterPopulateCompute populate,
            in ClusterPopulateCompute.InstanceParams instanceParams,
            in ClusterComponent component,
            in ClusterMeshStreamer meshStreamer,
            in CameraParameters camera,
            ClusterRenderingFlags renderingFlags,
            bool useVisibilityShaders,
            CommandBuffer cmdBuffer)
        {
            // If no cluster are present, don't execute dispatches
            if (!ClusterComponent.IsValid(component))
                return;

            var output = cullResults.output;

            // A count of six only disables the keyword; a count such as 4 sets the global count to
            // 4 and enables the keyword.
            if (camera.culling.planeCount != 6)
            {
                cmdBuffer.SetGlobalInt(Uniforms.DrasarioGlobalCullingPlaneCountProperty, camera.culling.planeCount);
                cmdBuffer.EnableKeyword(Keywords.DrasarioUseCustomCullingPlaneCount);
            }
            else
            {
                cmdBuffer.DisableKeyword(Keywords.DrasarioUseCustomCullingPlaneCount);
            }

            // Both keywords are set in each branch because global keywords stay as last set, so
            // skipping the disable would leave a previous call's state active.
            if (useVisibilityShaders)
            {
                cmdBuffer.EnableKeyword(Keywords.DrasarioUseClusterVisibility);
            }
            else
            {
                cmdBuffer.DisableKeyword(Keywords.DrasarioUseClusterVisibility);
            }

            // Reads planes[0] to planes[planeCount - 1]; with planeCount 0 the arrays are left as
            // they were.
            for (var i = 0; i < camera.culling.planeCount; ++i)
            {
                cullResults.frustumPlanes[i] = new Vector4(camera.culling.planes[i].normal.x, camera.culling.planes[i].normal.y, camera.culling.planes[i].normal.z, camera.culling.planes[i].distance);
                cullResults.absFrustumPlanes[i] = new Vector4(Mathf.Abs(camera.culling.planes[i].normal.x),
                    Mathf.Abs(camera.culling.planes[i].normal.y), Mathf.Abs(camera.culling.planes[i].normal.z), 0.0f);
            }

            cullResults.useVisibility = useVisibilityShaders;
            cullResults.camera = camera;
            cullResults.flags = renderingFlags;

            GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref cullResults._marker, cmdBuffer);

            // Uses the vertical field of view: 60 degrees gives 1 / tan(30 degrees), about 1.732.
            // It is computed for orthographic cameras too, which pass their size separately in
            // cameraAbsOrthoSize.
            var oneOverTanFOV = 1.0f / Mathf.Tan(Mathf.Deg2Rad * camera.fieldOfView * 0.5f);

            var cameraOcclusion = new ClusterPopulateCompute.OcclusionParams()
            {
                occlusionType = camera.occlusion.occlusionType,
                texture = camera.occlusion.texture,
                texelSize = camera.occlusion.texelSize
            };

            var constData = new ClusterPopulateCompute.ConstantBuffer();

            constData.prevCameraProjMatrix = GL.GetGPUProjectionMatrix(camera.prevProjectionMatrix, false);
            // Reverse completely the projection matrix, just keep the near and far planes information.
            // There no other way, since all projection matrices that unity is exposing
            // are subject to 2 transformation if reversedZBuffer is enabled.
            if (SystemInfo.usesReversedZBuffer)
            {
                // Only the depth row entries m22 and m23 are negated; the x and y rows stay as
                // GL.GetGPUProjectionMatrix returned them.
                constData.prevCameraProjMatrix.m22 = -constData.prevCameraProjMatrix.m22;
                constData.prevCameraProjMatrix.m23 = -constData.prevCameraProjMatrix.m23;
            }

            constData.prevCameraViewMatrix = camera.prevViewMatrix;
            constData.cameraWorldSpacePosition_cullingRatio = new Vector4(camera.wsPosition.x, camera.wsPosition.y, camera.wsPosition.z, component.clusterCullingRatio);

            // Shadow views take near and far as the z of clip depths -1 and 1 unprojected through
            // the adjusted matrix; near 1 and far 101 give x = 1 and y = 50, half the range, with
            // reciprocal x and y scales in z and w. Other views pass the clip planes and raw m00
            // and m11.
            if(cameraOcclusion.occlusionType == CameraOcclusionType.Shadow)
            {
                var inverseProj = constData.prevCameraProjMatrix.inverse;
                var nearClip = (inverseProj * new Vector4(0.0f, 0.0f, -1.0f, 1.0f)).z;
                var farClip = (inverseProj * new Vector4(0.0f, 0.0f, 1.0f, 1.0f)).z;

                constData.cameraCullingParameters = new Vector4(nearClip, (farClip - nearClip) / 2, 1.0f / camera.prevProjectionMatrix.m00, 1.0f / camera.prevProjectionMatrix.m11);
            }
            else
            {
                constData.cameraCullingParameters = new Vector4(camera.nearClipPlane, camera.farClipPlane, camera.prevProjectionMatrix.m00, camera.prevProjectionMatrix.m11);
            }
            constData.cameraOneOverScreenViewHeight = oneOverTanFOV;
            constData.cameraAbsOrthoSize = camera.isOrthographic ? Mathf.Abs(camera.orthographicsSize) : 0.0f;
            constData.lodCameraAbsOrthoSize = camera.lodCameraAbsOrthoSize;

            // Shadow rendering reads the shadow LOD bias and maximum LOD level from the quality
            // settings; every other flag set uses the regular pair.
            var isShadow = (renderingFlags & ClusterRenderingFlags.Shadow) != 0;
            constData.lodBias = isShadow ? DrasarioGraphicsQualitySettings.shadowLODBias : DrasarioGraphicsQualitySettings.lodBias;
            constData.maximumLODLevel = isShadow ? DrasarioGraphicsQualitySettings.shadowMaximumLODLevel : DrasarioGraphicsQualitySettings.maximumLODLevel;
            constData.maxDistanceSqr = camera.culling.maxDistanceSqr;
            // rendererCount is the length of component.shaders, the array whose index also selects
            // the indirect-argument slot in the draw passes.
            constData.rendererCount = component.shaders.Length;
            // Both maxima come from the component's current transient counts, not from the
            // capacity given to Create.
            constData.maxVisibileClusterCount = component.transient.clusterInstanceDescriptions.count;
            constData.maxTransientClusterCount = component.transient.clustersFromSelectedLOD.count;
            constData.renderingFlags = (uint)renderingFlags;
            constData.renderingLayerMask = camera.culling.renderingLayerMask;
            constData.pad1 = 0;

            ClusterPopulateCompute.Execute(
                populate,
                constData,
                component,
                meshStreamer,
                instanceParams,
                output,
                cullResults.frustumPlanes,
                cullResults.absFrustumPlanes,
                cameraOcclusion,
                cmdBuffer);

            DrasarioSRPProfileMarker.End(ref cullResults._marker, cmdBuffer);
        }

        public static bool IsValid(in ClusterCullingResults cullResults)
        {
            return cullResults.frustumPlanes != null &&
                cullResults.absFrustumPlanes != null &&
                DrasarioSRPProfileMarker.IsValid(cullResults._marker);
        }

        public static void Dispose(ref ClusterCullingResults cullResults)
        {
            DrasarioSRPProfileMarker.Destroy(ref cullResults._marker);
            ClusterComponentOutputData.Dispose(ref cullResults.output);
       }
    }
}
