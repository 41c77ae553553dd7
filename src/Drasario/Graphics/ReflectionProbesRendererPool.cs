/*
 * Pools render targets for reflection probe capture: each pooled entry pairs a cubemap
 * RenderTexture with one hidden camera per cubemap face. Create makes a hidden root object for the
 * cameras and allocates the list, so it must run before any other call. Acquire returns an index
 * into the pool, reusing a free entry whose cubemap matches the request or building a new one.
 * GetCubemap and GetCameras refresh an entry's last-used frame, and Release frees an entry and
 * disables its cameras. ReleaseUnusedRenderers destroys free entries that have sat idle past a
 * frame threshold and trims empty entries from the tail, and Destroy tears everything down.
 */
namespace Drasario.Graphics
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.RenderGraphModule;
    using UnityEngine.Profiling;

    public class ReflectionProbesRendererPool
    {
        private static readonly string _CamerasRootGameObjectName = "ProbesCameras";
        private static readonly string _CameraGameObjectName = "ProbeCamera";
        /// <summary>
        /// Both components are added to each probe camera object; CreateCamera relies on finding
        /// them with GetComponent.
        /// </summary>
        private static readonly System.Type[] _CameraComponents = { typeof(Camera), typeof(DrasarioSRPCamera) };

        private Transform _rootNode;
        private List<Renderer> _renderers;

        public int RendererCount { get { return _renderers.Count; } }
        /// <summary>
        /// Sums the runtime size reported by the profiler for each live cubemap; entries without a
        /// cubemap add nothing, and cameras are not counted.
        /// </summary>
        public ulong TotalMemory
        {
            get
            {
                ulong totalMemory = 0;
                for (int rendererIndex = 0, rendererCount = _renderers.Count; rendererIndex < rendererCount; rendererIndex++)
                {
                    if (_renderers[rendererIndex].cubemap != null)
                    {
                        totalMemory += (ulong)Profiler.GetRuntimeMemorySizeLong(_renderers[rendererIndex].cubemap);
                    }
                }
                return totalMemory;
            }
        }

        public void Create(Transform rootNode)
        {
            {
                GameObject camerasRoot = new GameObject(_CamerasRootGameObjectName);
                // HideAndDontSave hides the root from the hierarchy and keeps it out of saved
                // scenes, so Destroy must remove it explicitly.
                camerasRoot.hideFlags = HideFlags.HideAndDontSave;

                _rootNode = camerasRoot.transform;
                _rootNode.parent = rootNode;
            }

            _renderers = new List<Renderer>();
        }

        public void Destroy()
        {
            if (_renderers != null)
            {
                for (int rendererIndex = 0, rendererCount = _renderers.Count; rendererIndex < rendererCount; ++rendererIndex)
                {
                    DestroyRenderer(_renderers[rendererIndex]);
                }
                _renderers = null;
            }

            if (_rootNode != null)
            {
                // Destroying the root also destroys every camera object still parented under it.
                UnityEngine.Object.DestroyImmediate(_rootNode.gameObject);
                _rootNode = null;
            }
        }

        // ==================================================================================================
        // Acquire / Release methods
        // ==================================================================================================

        public int Acquire(RenderTextureDescriptor descriptor)
        {
            int availableRendererCount = _renderers.Count;
            // Set one past the end, which means no reusable entry has been found yet.
            int availableRendererId = availableRendererCount;
            for (int rendererId = 0; rendererId < availableRendererCount; rendererId++)
            {
                // Entries in use are skipped. A free entry with a matching cubemap is taken at
                // once, a free entry with a mismatched one is skipped, and a free entry whose
                // cubemap is gone is remembered as a fallback.
                if (!_renderers[rendererId].used)
                {
                    if (_renderers[rendererId].cubemap != null)
                    {
                        RenderTextureDescriptor cubemapDescriptor = _renderers[rendererId].cubemap.descriptor;
                        // Only width, color format, depth bits and mip usage are compared; no
                        // other descriptor field, height included, is checked before reuse.
                        if (cubemapDescriptor.width != descriptor.width
                        || cubemapDescriptor.colorFormat != descriptor.colorFormat
                        || cubemapDescriptor.depthBufferBits != descriptor.depthBufferBits
                        || cubemapDescriptor.useMipMap != descriptor.useMipMap)
                        {
                            continue;
                        }
                        availableRendererId = rendererId;
                        break;
                    }

                    // The scan goes on after an empty entry, so a later matching cubemap is
                    // preferred, and among several empty entries the last wins. For example, with
                    // [free empty, used, free matching], index 2 is chosen.
                    availableRendererId = rendererId;
                }
            }

            // With no candidate found, a blank entry is appended; its null cubemap makes the next
            // step build one.
            if (availableRendererId >= availableRendererCount)
            {
                _renderers.Add(new Renderer());
                availableRendererId = availableRendererCount;
            }

            Renderer availableRenderer = _renderers[availableRendererId];
            // Empty entries, whether just appended or emptied by ReleaseUnusedRenderers, get a
            // fresh cubemap and face cameras from the descriptor.
            if (availableRenderer.cubemap == null)
            {
                availableRenderer = CreateRenderer(descriptor);
            }
            availableRenderer.used = true;
            // The stamp gives the entry a full idle window once it is later released.
            availableRenderer.frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
            _renderers[availableRendererId] = availableRenderer;
            return availableRendererId;
        }

        /// <summary>
        /// Release leaves frameIndex alone, so the idle countdown runs from the last Acquire,
        /// GetCubemap or GetCameras call, not from the release.
        /// </summary>
        public void Release(int rendererId)
        {
            Renderer rendererBuffer = _renderers[rendererId];
            rendererBuffer.used = false;

            for (int cameraIndex = 0; cameraIndex < ReflectionProbesAtlas.CubemapFaceCount; ++cameraIndex)
            {
                // Cameras are kept for reuse and only disabled; the Camera check covers a
                // component that has already been destroyed.
                if (rendererBuffer.cameras[cameraIndex] != null && rendererBuffer.cameras[cameraIndex].Camera != null)
                {
                    rendererBuffer.cameras[cameraIndex].Camera.enabled = false;
                }
            }
            _renderers[rendererId] = rendererBuffer;
        }

        /// <summary>
        /// Reading the cubemap counts as use and refreshes the entry's frame stamp.
        /// </summary>
        public RenderTexture GetCubemap(int rendererId)
        {
            PingRenderer(rendererId);
            return _renderers[rendererId].cubemap;
        }

        public DrasarioSRPCamera[] GetCameras(int rendererId)
        {
            PingRenderer(rendererId);
            return _renderers[rendererId].cameras;
        }

        /// <summary>
        /// Release unused reflection renderers
        /// </summary>
        /// <param name="frameCountThreshold">Allow how many frames to wait before actually releasing ressources</param>
        public void ReleaseUnusedRenderers(int frameCountThreshold)
        {
            int rendererIndex = 0;
            int rendererCount = _renderers.Count;
            for(; rendererIndex < rendererCount; ++rendererIndex)
            {
                // With frameCountThreshold 3 at frame 100, a free entry last stamped at frame 96
                // is destroyed, while one stamped at 97 survives because 97 < 97 is false.
                if (!_renderers[rendererIndex].used && _renderers[rendererIndex].frameIndex < DrasarioRenderPipeline.RenderedFrameIndex - frameCountThreshold)
                {
                    DestroyRenderer(_renderers[rendererIndex]);
                }
            }

            // Need to pop all the unused and empty renderers to avoid going through all of them when acquiring renderers
            rendererIndex = rendererCount - 1;
            // Only the tail is trimmed, so free entries before the last used or filled one remain
            // as holes for Acquire to refill, and indices still held by callers stay valid.
            for (; rendererIndex >= 0; --rendererIndex)
            {
                // found a used or not empty renderer, stop here!
                if (_renderers[rendererIndex].used || _renderers[rendererIndex].cubemap != null)
                {
                    break;
                }
                       
                _renderers.RemoveAt(rendererIndex);
            }
        }

        /// <summary>
        /// Stamps the current rendered frame on the entry, which resets its idle time for
        /// ReleaseUnusedRenderers.
        /// </summary>
        private void PingRenderer(int rendererId)
        {
            Renderer rendererBuffer = _renderers[rendererId];
            rendererBuffer.frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
            _renderers[rendererId] = rendererBuffer;
        }

        // ==================================================================================================
        // Create / Destroy methods
        // ==================================================================================================

        /// <summary>
        /// Create a new renderer and populate its data
        /// </summary>
        private Renderer CreateRenderer(RenderTextureDescriptor descriptor)
        {
            Renderer renderer = new Renderer();
            {
                renderer.used = false;
                RenderTexture cubemap = new RenderTexture(descriptor);
                // Trilinear filtering blends between mip levels when they exist; without mips,
                // bilinear is used.
                cubemap.filterMode = descriptor.useMipMap ? FilterMode.Trilinear : FilterMode.Bilinear;
                cubemap.hideFlags = HideFlags.HideAndDontSave;
                // Allocates the GPU resource now instead of on first use.
                cubemap.Create();
                renderer.cubemap = cubemap;

                renderer.cameras = new DrasarioSRPCamera[ReflectionProbesAtlas.CubemapFaceCount];
                for (int cameraIndex = 0; cameraIndex < ReflectionProbesAtlas.CubemapFaceCount; ++cameraIndex)
                {
                    renderer.cameras[cameraIndex] = CreateCamera();
                    // Face i gets PositiveX + i, so cameras follow CubemapFace order: index 0 is
                    // PositiveX, index 1 NegativeX, and so on.
                    renderer.cameras[cameraIndex].CubemapFace = (CubemapFace)(CubemapFace.PositiveX + cameraIndex);
                }
            }
            return renderer;
        }

        /// <summary>
        /// The struct arrives by value, so resetting used and cameras changes only this copy; the
        /// cameras and the cubemap are destroyed through their shared references.
        /// </summary>
        private void DestroyRenderer(Renderer renderer)
        {
            renderer.used = false;
            if (renderer.cameras != null)
            {
                for (int cameraIndex = 0; cameraIndex < ReflectionProbesAtlas.CubemapFaceCount; ++cameraIndex)
                {
                    if (renderer.cameras[cameraIndex] != null)
                    {
                        DestroyCamera(renderer.cameras[cameraIndex]);
                    }
                }
                renderer.cameras = null;
            }

            GraphicsHelper.DisposeRenderTexture(ref renderer.cubemap);
        }

        /// <summary>
        /// Create a camera for probe rendering
        /// </summary>
        public DrasarioSRPCamera CreateCamera()
        {
            // The object is hidden, unsaved and parented under the pool root, so destroying the
            // root also removes it.
            GameObject cameraGO = new GameObject(_CameraGameObjectName, _CameraComponents)
            {
                hideFlags = HideFlags.HideAndDontSave,
                transform = { parent = _rootNode },
            };

            Camera camera = cameraGO.GetComponent<Camera>();
            // Disabled so that it does not render as an ordinary scene camera; Release disables it
            // again after use.
            camera.enabled = false;
            camera.cameraType = CameraType.Reflection;
            camera.allowDynamicResolution = false;
            // A 90 degree field of view with a square target covers exactly one cube face.
            camera.fieldOfView = 90.0f;
            camera.depthTextureMode = DepthTextureMode.None;

            DrasarioSRPCamera drasarioCamera = cameraGO.GetComponent<DrasarioSRPCamera>();
            // -1 is CubemapFace.Unknown; CreateRenderer assigns the real face right after
            // creation.
            drasarioCamera.CubemapFace = (CubemapFace)(-1);

            return drasarioCamera;
        }

        /// <summary>
        /// Destory a camera and its data
        /// </summary>
        /// <param name="srpCamera"></param>
        public void DestroyCamera(DrasarioSRPCamera srpCamera)
        {
            Camera camera = srpCamera.GetComponent<Camera>();
            GameObject cameraGO = camera.gameObject;

            // Make sure Drasario stuff gets destroyed before Unity camera
            UnityEngine.Object.DestroyImmediate(srpCamera);
            // Detaches the cubemap before the camera goes, since the cubemap is disposed
            // separately in DestroyRenderer.
            camera.targetTexture = null;
            UnityEngine.Object.DestroyImmediate(camera);

            UnityEngine.Object.DestroyImmediate(cameraGO);
        }

        /// <summary>
        /// A value type: every read from the list is a copy, so each change must be written back by
        /// index, as Acquire, Release and PingRenderer do.
        /// </summary>
        private struct Renderer
        {
            /// <summary>
            /// True between Acquire and Release; a free entry may still keep its cubemap and
            /// cameras for reuse.
            /// </summary>
            public bool used;

            public RenderTexture cubemap;
            public DrasarioSRPCamera[] cameras;

            // For cleaning of untouched renderers
            public int frameIndex;
        }
    }
}
