/*
 * Prepares the per-camera light data that shaders read each frame. UpdateLightBuffer resets the
 * sun and shadow selection, then takes one of two paths. For preview cameras it uses the first
 * visible light as a fixed-intensity sun. Otherwise it runs UpdateLightJob over Unity's visible
 * lights, which claims one directional light and packs punctual lights into a capped array, then
 * rewrites Unity's light index map, lets LightsManager fill further data, uploads globals and the
 * light buffer, and dispatches a culling kernel. PreCullUnityLights separately switches shadowed
 * Unity Light components on or off. Create must run before both methods.
 */
using Drasario.Graphics.Quality;
using Drasario.Graphics.Shadow;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class LightManagement
    {
        private static class Uniforms
        {
            public static readonly int WSSunLightDirectionProperty = Shader.PropertyToID("_WSSunLightDirection");
            public static readonly int SunLightColorProperty = Shader.PropertyToID("_SunLightColor");
            public static readonly int HasSunLightProperty = Shader.PropertyToID("_HasSunLight");
            public static readonly int SunLightHasShadowsProperty = Shader.PropertyToID("_SunLightHasShadows");

            public static readonly int LightCountProperty = Shader.PropertyToID("_LightCount");
            public static readonly int LightDataProperty = Shader.PropertyToID("_LightData");
            public static readonly int CulledLightIndirectionProperty = Shader.PropertyToID("_CulledLightIDs");
            public static readonly int CulledLightCountProperty = Shader.PropertyToID("_CulledLightCount");
            /// <summary>
            /// The kernel writes the indirection list under this name, and shaders read the same
            /// buffer globally as _CulledLightIDs. The count buffer uses _CulledLightCount for both
            /// the kernel and the global binding.
            /// </summary>
            public static readonly int RWCulledLightIndirectionProperty = Shader.PropertyToID("_LightsIndirection");
            public static readonly int RWCulledLightCountProperty = Shader.PropertyToID("_CulledLightCount");
        }

        /// <summary>
        /// The job's inputs and outputs are static fields, so every batch shares one set of values.
        /// They are filled just before a run and read back afterwards. Because of this, two
        /// overlapping runs would overwrite each other's state, and the shared counters are updated
        /// with Interlocked.
        /// </summary>
        private struct UpdateLightJob : IJobParallelForBatch
        {
            [ReadOnly]
            public static CullingResults cullResults;
            [ReadOnly]
            public static DrasarioSRPCamera srpCamera;
            [ReadOnly]
            public static CameraType cameraType;
            [ReadOnly]
            public static int cameraCullingMask;
            [ReadOnly]
            public static Vector3 wsCameraPosition;
            [ReadOnly]
            public static float cameraExposure;
            [ReadOnly]
            public static int maximumPunctualLightCount;
            [ReadOnly]
            public static bool skipBakedLights;
            /// <summary>
            /// This is a copy of the struct. Its arrays are the same objects that LightManagement
            /// holds, but the int fields written here only reach the manager when UpdateLightBuffer
            /// copies the struct back.
            /// </summary>
            public static ShadowedLights shadowedLights;
            public static int validNonDirectionLightCount;
            [NativeDisableParallelForRestriction]
            public static LightGPUData[] lightData;
            [NativeDisableParallelForRestriction]
            public static NativeArray<int> indexMap;

            /// <summary>
            /// A light is skipped if it has no handle, fails the camera culling mask or the
            /// rendering layer mask, has shadowType None, or is baked while baked lights are
            /// skipped. Skipped lights keep -1 in indexMap.
            /// </summary>
            public unsafe void Execute(int startIndex, int count)
            {
                for (int i = startIndex; i < startIndex + count; i++)
                {
                    VisibleLight visibleLight = cullResults.visibleLights[i];
                    // Reads the instance id straight from the VisibleLight's memory through the
                    // layout declared at the end of the class, so no Light object is touched
                    // inside the job.
                    ScriptingVisibleLight scriptingLight = *(ScriptingVisibleLight*)&visibleLight;
                    if (!LightsManager.TryGetLightHandle(scriptingLight.instanceId, out int lightHandle))
                        continue;
                    ref LightData lightProperty = ref LightsManager.Get(lightHandle);
                    if ((lightProperty.cullingMask & cameraCullingMask) == 0)
                        continue;
                    if ((lightProperty.renderingLayerMask & srpCamera.RenderingLayerMask) == 0)
                        continue;
                    if (lightProperty.shadowType == ShadowType.None)
                        continue;

                    if (skipBakedLights && lightProperty.lightmapBakeType == LightmapBakeType.Baked)
                        continue;

                    if (lightProperty.type == DrasarioLightType.Directional)
                    {
                        // Only the first directional light to swap -1 for its handle becomes the
                        // main light. When running serially that is the lowest visible index. In
                        // parallel batches, scheduling decides which one wins, and the others are
                        // dropped here.
                        if (Interlocked.CompareExchange(ref shadowedLights.MainDirectionalLightHandle, lightHandle, -1) == -1)
                        {
                            shadowedLights.UnityMainDirectionalLightIndex = i;
                            lightProperty.shadowRegistered = true;
                        }
                    }
                    else
                    {
                        // Interlocked.Add returns the new total, so subtracting one gives each
                        // accepted light its own slot: 0, 1, 2 and so on. The counter keeps rising
                        // past the cap. For example, with a cap of 4 and six accepted lights,
                        // slots 0 to 3 are filled, two lights are dropped, and the counter ends at
                        // 6. The caller clamps it back to 4.
                        int validLightIndex = Interlocked.Add(ref validNonDirectionLightCount, 1) - 1;
                        if (validLightIndex < maximumPunctualLightCount)
                        {
                            shadowedLights.LightIndices[validLightIndex] = lightHandle;
                            shadowedLights.UnityLightIndices[validLightIndex] = i;
                            // Packing uses the camera position and exposure, so the packed data is
                            // only valid for this camera and frame.
                            lightData[validLightIndex] = lightProperty.Pack(wsCameraPosition, cameraExposure);
                            // Maps the visible light to this light's own slot.
                            indexMap[i] = validLightIndex;
                            // shadowRegistered is set only for lights that actually got a slot.
                            // Lights past the cap keep their previous value.
                            lightProperty.shadowRegistered = true;
                        }
                    }
                }
            }

            /// <summary>
            /// Below this count the job runs inline on the calling thread. Otherwise it is
            /// scheduled in batches of this size, and the caller waits for it to finish.
            /// </summary>
            public static readonly int BatchLightCount = 64;
        }
        /// <summary>
        /// Produces one enabled flag per shadowed light. Directional lights are always enabled;
        /// every other type depends on PunctualShadowRenderer.IsVisible from the camera's point of
        /// view.
        /// </summary>
        private struct PreCullUnityLightJob : IJobParallelForBatch
        {
            [ReadOnly]
            public static Vector3 cameraPosition;
            [ReadOnly]
            public static float halfScreenViewHeight;
            [ReadOnly]
            public static Vector3 lodRatios;
            [NativeDisableParallelForRestriction]
            public static bool[] enabled;

            public void Execute(int startIndex, int count)
            {
                for (int i = startIndex; i < startIndex + count; i++)
                {
                    ref LightData lightProperty = ref LightsManager.GetShadowedLightData(i);
                    enabled[i] = lightProperty.type == DrasarioLightType.Directional || PunctualShadowRenderer.IsVisible(in lightProperty, cameraPosition, halfScreenViewHeight, lodRatios);
                }
            }

            public static readonly int BatchLightCount = 64;
        }

        /// <summary>
        /// Scales the preview light's linear colour before exposure, since preview cameras skip the
        /// normal light data.
        /// </summary>
        private const float PreviewSunLightIntensity = 80000;
        /// <summary>
        /// A single zero uint, uploaded to reset the culled light count buffer.
        /// </summary>
        private static readonly uint[] _EmptyBuffer = new uint[1];

        private ShadowedLights _shadowedLights;
        public ShadowedLights ShadowedLights => _shadowedLights;
        private MainDirectionalLight _mainDirectionalLight;
        public MainDirectionalLight MainDirectionalLight => _mainDirectionalLight;
        private GraphicsBuffer _lightDataBuffer;
        private LightGPUData[] _lightDatas;
        private uint _maximumPunctualLightCount;
        private DrasarioRenderPipelineQuality _quality;

        private GraphicsBuffer _culledLightsIndirectionBuffer;
        private GraphicsBuffer _culledLightsCountBuffer;

        private DrasarioSRPProfileMarker _marker;
        private DrasarioSRPProfileMarker _markerFrustumCulling;

        private ShadowQuality _shadowQuality;

        //Preculling lights data
        private bool[] _PreCullUnityLightsData = null;
        public void Create()
        {
            _quality = GraphicsQuality.GetQuality<DrasarioRenderPipelineQuality>();
            _shadowQuality = GraphicsQuality.GetQuality<ShadowQuality>();
            DrasarioSRPProfileMarker.Create(ref _marker, LightDebugger.MarkerName);
            DrasarioSRPProfileMarker.Create(ref _markerFrustumCulling, LightDebugger.MarkerFrustumCullingName);
            _maximumPunctualLightCount = _quality.MaximumPunctualLightCount;
            // The buffer is sized to at least one element, so a cap of zero still yields a buffer
            // that can be bound.
            _lightDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)Mathf.Max(_maximumPunctualLightCount, 1), LightGPUData.GetSize())
            {
                name = "Light Data Buffer"
            };
            // With a cap of zero the arrays stay null. The job never writes them then, because no
            // slot index can be below zero.
            _lightDatas = _maximumPunctualLightCount == 0 ? null : new LightGPUData[_maximumPunctualLightCount];
            _shadowedLights = new ShadowedLights() { LightCount = 0, MainDirectionalLightHandle = -1, UnityMainDirectionalLightIndex = -1, LightIndices = _maximumPunctualLightCount == 0 ? null : new int[_maximumPunctualLightCount], UnityLightIndices = _maximumPunctualLightCount == 0 ? null : new int[_maximumPunctualLightCount] };

            _culledLightsIndirectionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)Mathf.Max(_maximumPunctualLightCount, 1), 4)
            {
                name = "Culled Light Indirection Buffer"
            };
            // Holds one uint. It is cleared from _EmptyBuffer before each culling dispatch.
            _culledLightsCountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 4)
            {
                name = "Culled Light Count Buffer"
            };
        }

        /// <summary>
        /// Releases the GPU buffers and clears the cached state. Create can run again afterwards,
        /// as OnQualityChanged does.
        /// </summary>
        public void Destroy()
        {
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            DrasarioSRPProfileMarker.Destroy(ref _markerFrustumCulling);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _lightDataBuffer);
            _lightDatas = null;
            _shadowedLights.MainDirectionalLightHandle = -1;
            _shadowedLights.LightCount = 0;
            _maximumPunctualLightCount = 0;
            GraphicsHelper.ReleaseGraphicsBuffer(ref _culledLightsIndirectionBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _culledLightsCountBuffer);
        }

        public void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<DrasarioRenderPipelineQuality>();
            _shadowQuality = GraphicsQuality.GetQuality<ShadowQuality>();
            // If either quality setting is missing, everything is torn down and left that way;
            // Create is not called here.
            if (_quality == null || _shadowQuality == null)
            {
                Destroy();
                return;
            }

            // Buffers are rebuilt only when the punctual light cap changes. Any other quality
            // change just refreshes the cached settings.
            if (_maximumPunctualLightCount != _quality.MaximumPunctualLightCount)
            {
                Destroy();
                Create();
            }
        }

        public void UpdateLightBuffer(CommandBuffer cmdBuffer, ref CullingResults cullResults, DrasarioSRPCamera srpCamera, bool usePreExposedIntensity, ComputeKernel cullingKernel, bool skipBakedLights)
        {
            // Without a camera the sun is off and the light count is zero. The count buffer is
            // still zeroed and both culled-light buffers are still bound, so shaders find valid
            // resources.
            if (srpCamera == null)
            {
                cmdBuffer.SetGlobalFloat(Uniforms.HasSunLightProperty, 0);
                cmdBuffer.SetGlobalInt(Uniforms.LightCountProperty, 0);
                cmdBuffer.SetBufferData(_culledLightsCountBuffer, _EmptyBuffer, 0, 0, 1);
                cmdBuffer.SetGlobalBuffer(Uniforms.CulledLightIndirectionProperty, _culledLightsIndirectionBuffer);
                cmdBuffer.SetGlobalBuffer(Uniforms.CulledLightCountProperty, _culledLightsCountBuffer);
                return;
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);
            float exposureScale = usePreExposedIntensity ? PhysicalCamera.ComputeExposure(srpCamera.PhysicalCamera) : 1;
            // The sun and shadow selection is cleared every frame. The job relies on
            // MainDirectionalLightHandle being -1 before the CompareExchange can claim it.
            _shadowedLights.MainDirectionalLightHandle = -1;
            _shadowedLights.UnityMainDirectionalLightIndex = -1;
            _mainDirectionalLight.lightHandle = -1;
            _shadowedLights.LightCount = 0;
            AreaLightsDrawer.Reset();

            int visibleLightCount = cullResults.visibleLights.Length;
            bool hasMainDirectionalLight = false;
            int lightCount = 0;


            // Preview cameras take the first visible light, whatever its type, as the sun without
            // shadows. lightCount stays 0, so no punctual lights are uploaded.
            if (srpCamera.Camera.cameraType == CameraType.Preview)
            {
                if (visibleLightCount > 0)
                {
                    var visibleLight = cullResults.visibleLights[0];
                    var light = visibleLight.light;

                    float4x4 localToWorld = light.transform.localToWorldMatrix;
                    // Column 2 of the matrix is the light's forward axis. Negating it gives the
                    // direction pointing back toward the light.
                    Vector3 wsDirection = -localToWorld.c2.xyz;

                    _mainDirectionalLight.wsDirection = wsDirection;
                    _mainDirectionalLight.color = light.color.linear * PreviewSunLightIntensity * exposureScale;
                    _mainDirectionalLight.hasShadows = false;
                    hasMainDirectionalLight = true;
                }
            }
            else
            {

                // Every entry is first set to -1, so visible lights the job does not place are
                // marked as having no slot. The job then writes each placed light's slot, and
                // SetLightIndexMap hands the map back to Unity.
                var lightIndexMap = cullResults.GetLightIndexMap(Allocator.Temp);

                for (int i = 0; i < lightIndexMap.Length; i++)
                {
                    lightIndexMap[i] = -1;
                }

                var job = new UpdateLightJob();
                UpdateLightJob.cullResults = cullResults;
                UpdateLightJob.srpCamera = srpCamera;
                UpdateLightJob.cameraType = srpCamera.Camera.cameraType;
                UpdateLightJob.cameraCullingMask = srpCamera.Camera.cullingMask;
                UpdateLightJob.wsCameraPosition = srpCamera.transform.position;
                UpdateLightJob.cameraExposure = exposureScale;
                // Copies _shadowedLights, with the handle just reset to -1, into the job. It is
                // copied back once the job has finished.
                UpdateLightJob.shadowedLights = _shadowedLights;
                UpdateLightJob.validNonDirectionLightCount = 0;
                UpdateLightJob.maximumPunctualLightCount = (int)_maximumPunctualLightCount;
                UpdateLightJob.skipBakedLights = skipBakedLights;
                UpdateLightJob.lightData = _lightDatas;
                UpdateLightJob.indexMap = lightIndexMap;

                if (visibleLightCount < UpdateLightJob.BatchLightCount)
                {
                    // Runs on this thread with no scheduling cost when there are few lights.
                    job.Execute(0, visibleLightCount);
                }
                else
                {
                    var fence = job.ScheduleParallel(visibleLightCount, UpdateLightJob.BatchLightCount, default);
                    fence.Complete();
                }

                cullResults.SetLightIndexMap(lightIndexMap);
                lightIndexMap.Dispose();
                _shadowedLights = UpdateLightJob.shadowedLights;
                hasMainDirectionalLight = _shadowedLights.MainDirectionalLightHandle != -1;
                // Clamped because the job's counter also counts lights that were dropped once the
                // cap was reached.
                lightCount = Mathf.Min(UpdateLightJob.validNonDirectionLightCount, (int)_maximumPunctualLightCount);
                _shadowedLights.LightCount = lightCount;
                // lightCount is passed by ref, so FillData can change it. If the returned handle
                // is not -1, that light becomes this frame's sun.
                int mainLightHandle = LightsManager.FillData(ref _lightDatas, ref lightCount, in _shadowedLights, srpCamera, exposureScale, skipBakedLights);
                if (mainLightHandle != -1)
                {
                    ref var lightData = ref LightsManager.Get(mainLightHandle);
                    Vector3 wsDirection = ((Vector3)(-lightData.localToWorldMatrix.c2.xyz)).normalized;
                    _mainDirectionalLight.lightHandle = mainLightHandle;
                    _mainDirectionalLight.wsDirection = wsDirection;
                    _mainDirectionalLight.color = lightData.ComputeColor(exposureScale);
                    // Shadows are on only if the job claimed a directional light.
                    _mainDirectionalLight.hasShadows = _shadowedLights.HasMainDirectionalLight;
                    hasMainDirectionalLight = true;
                }
            }

            // Direction and colour are uploaded even when there is no sun, in which case they hold
            // earlier values. The HasSunLight flag tells shaders whether to use them.
            cmdBuffer.SetGlobalVector(Uniforms.WSSunLightDirectionProperty, _mainDirectionalLight.wsDirection);
            cmdBuffer.SetGlobalColor(Uniforms.SunLightColorProperty, _mainDirectionalLight.color);
            cmdBuffer.SetGlobalFloat(Uniforms.HasSunLightProperty, hasMainDirectionalLight ? 1f : 0f);
            cmdBuffer.SetGlobalFloat(Uniforms.SunLightHasShadowsProperty, _mainDirectionalLight.hasShadows ? 1f : 0f);
            cmdBuffer.SetGlobalInt(Uniforms.LightCountProperty, lightCount);
            // Only the first lightCount entries are uploaded. Entries beyond that in the GPU
            // buffer are left unchanged.
            if (lightCount > 0)
                cmdBuffer.SetBufferData(_lightDataBuffer, _lightDatas, 0, 0, lightCount);
            cmdBuffer.SetGlobalBuffer(Uniforms.LightDataProperty, _lightDataBuffer);
            //End of light buffer update
            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            //Frustum culling
            DrasarioSRPProfileMarker.Begin(ref _markerFrustumCulling, cmdBuffer);

            // The count is reset before the kernel runs, so it starts at zero each frame. It stays
            // zero when no dispatch happens.
            cmdBuffer.SetBufferData(_culledLightsCountBuffer, _EmptyBuffer, 0, 0, 1);
            if (lightCount > 0)
            {
                cullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWCulledLightIndirectionProperty, _culledLightsIndirectionBuffer);
                cullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWCulledLightCountProperty, _culledLightsCountBuffer);
                // The dispatch is sized by lightCount, the same number of entries just uploaded.
                cullingKernel.Dispatch(cmdBuffer, lightCount, 1, 1);
            }
            cmdBuffer.SetGlobalBuffer(Uniforms.CulledLightIndirectionProperty, _culledLightsIndirectionBuffer);
            cmdBuffer.SetGlobalBuffer(Uniforms.CulledLightCountProperty, _culledLightsCountBuffer);

            DrasarioSRPProfileMarker.End(ref _markerFrustumCulling, cmdBuffer);
        }

        /// <summary>
        /// The flag array only grows; it is reallocated only when there are more shadowed lights
        /// than it can hold.
        /// </summary>
        public void PreCullUnityLights(Camera camera)
        {
            if (_PreCullUnityLightsData == null || _PreCullUnityLightsData.Length < LightsManager.ShadowedLightCount)
                _PreCullUnityLightsData = new bool[LightsManager.ShadowedLightCount];

            var job = new PreCullUnityLightJob();
            PreCullUnityLightJob.cameraPosition = camera.transform.position;
            // This is tan(fov / 2). For example, a 60° field of view gives tan 30°, about 0.577.
            PreCullUnityLightJob.halfScreenViewHeight = Mathf.Tan(Mathf.Deg2Rad * camera.fieldOfView / 2);
            PreCullUnityLightJob.lodRatios = _shadowQuality.SpotShadowSettings.lodRatios;
            PreCullUnityLightJob.enabled = _PreCullUnityLightsData;

            if (LightsManager.ShadowedLightCount < PreCullUnityLightJob.BatchLightCount)
            {
                job.Execute(0, LightsManager.ShadowedLightCount);
            }
            else
            {
                var fence = job.ScheduleParallel(LightsManager.ShadowedLightCount, PreCullUnityLightJob.BatchLightCount, default);
                fence.Complete();
            }
            // Flags are applied to the Light components on the calling thread after the job
            // completes. Null lights are skipped.
            for (int i = 0; i < LightsManager.ShadowedLightCount; i++)
            {
                Light light = LightsManager.GetShadowedLight(i);
                if (light != null)
                    light.enabled = _PreCullUnityLightsData[i];
            }
        }

        /// <summary>
        /// Sequential layout whose field offsets are listed in the comments. The cast in
        /// UpdateLightJob only reads a correct instanceId if this layout lines up with
        /// VisibleLight's memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScriptingVisibleLight
        {
            public LightType lightType;   // 0
            public Color finalColor;   // 4, 8, 12, 16
            public Rect screenRect;   // 20, 24, 28, 32
            public Matrix4x4 localToWorld;  // 36
            public float range;    // 100
            public float spotAngle;    // 104
            public int instanceId;   // 108
            public uint flags;        // 112
        }
    }
}
