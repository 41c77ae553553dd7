/*
 * Renders a particle prefab into a RawImage by giving each enabled component its own hidden
 * camera, a temporary render texture sized to the image, and a rendering layer of its own.
 * OnEnable and every LateUpdate call CreateInstanceIfRequired, which keeps the current setup while
 * the size matches and otherwise tears it down through DestroyInstance and builds a new one. A
 * static pool of IDs shared by all components caps how many can show at once. Each ID picks the
 * rendering layer used by one camera and its particle renderer, so cameras don't draw each other's
 * particles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering;
using Drasario.Graphics;
using Drasario.Common;

namespace Drasario.GCU3
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(RawImage))]
    public class GCU3UIParticles : MonoBehaviour
    {
        public GameObject particlesPrefab;

        /// <summary>
        /// -1 means no instance is set up; any other value is an ID taken from _freeIDs that
        /// DestroyInstance gives back.
        /// </summary>
        private int _id = -1;
        private Vector3[] _cornersCache = new Vector3[4];

        private RenderTexture _renderTexture;
        private GameObject _cameraNode;
        private GameObject _particlesNode;

        private static readonly string _CameraGameObjectName = "UIParticlesCamera";
        private static readonly Type[] _CameraComponents =
        {
            typeof(UnityEngine.Camera),
            typeof(DrasarioSRPCamera)
        };

        private static readonly int _MaximumIDs = 4; // maximum instances we can display at the same time. It would be better if all instances used that same camera.
        /// <summary>
        /// Static, so the pool is shared by every GCU3UIParticles; it is filled on first creation
        /// with 0 to _MaximumIDs - 1.
        /// </summary>
        private static List<int> _freeIDs = null; // list of free IDs available to allocate.

        private void OnEnable()
        {
            CreateInstanceIfRequired();
        }
        private void OnDisable ()
        {
            DestroyInstance();
        }
        private void LateUpdate()
        {
            CreateInstanceIfRequired();
        }
        private void CreateInstanceIfRequired()
        {
            var resolution = GetRawImageFinalResolution();
            var width = resolution.x;
            var height = resolution.y;

            if (_id != -1)
            {
                // A size change, such as a resized layout, rebuilds everything with a texture of
                // the new size.
                if (width != _renderTexture.width || height != _renderTexture.height)
                {
                    DestroyInstance();
                }
                else // texture is up to date
                {
                    return;
                }
            }

            // A zero-size image gets no instance and takes no ID.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            if (particlesPrefab == null)
            {
                // Without a prefab the image is cleared and no ID is taken.
                GetComponent<RawImage>().texture = null;
                return;
            }

            if (_freeIDs == null)
            {
                _freeIDs = new List<int>(_MaximumIDs);
                for (int i = 0; i < _MaximumIDs; i++)
                {
                    _freeIDs.Add(i);
                }
            }

            if (_freeIDs.Count <= 0)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Can not create more UI particles", null);
                return;
            }

            // Get next ID :
            int index = _freeIDs.Count - 1;
            // IDs are taken from the end of the list, so a fresh pool [0,1,2,3] hands out 3 first;
            // returned IDs are appended and reused next.
            _id = _freeIDs[index];
            _freeIDs.RemoveAt(index);

            // Setup render texture :
            var descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 0);
            // Temporary textures come from Unity's pool and are given back with ReleaseTemporary
            // in DestroyInstance.
            _renderTexture = RenderTexture.GetTemporary(descriptor);

            // Create camera :
            var layer = LayerMask.NameToLayer("UI");
            // Each ID maps to its own rendering layer named UIParticles plus the ID, such as
            // UIParticles3, as a one-bit mask shared by the camera and the particle renderer.
            var renderingLayer = (uint)1 << RenderingLayerMask.NameToRenderingLayer("UIParticles" + _id);

            _cameraNode = new GameObject(_CameraGameObjectName, _CameraComponents);
            // DontSave keeps the generated objects out of saved scenes.
            _cameraNode.hideFlags = HideFlags.DontSave;
            _cameraNode.layer = layer;

            var cam = _cameraNode.GetComponent<UnityEngine.Camera>();
            cam.targetTexture = _renderTexture;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Clears to fully transparent so only the particles show over whatever lies behind the
            // RawImage.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << layer;
            cam.useOcclusionCulling = false;
            cam.cameraType = CameraType.Game;

            _cameraNode.GetComponent<DrasarioSRPCamera>().RenderingLayerMask = (int)renderingLayer;

            // Force RawImage :
            GetComponent<RawImage>().texture = _renderTexture;

            // Create particles :
            _particlesNode = Instantiate(particlesPrefab, _cameraNode.transform);
            _particlesNode.hideFlags = HideFlags.DontSave;
            _particlesNode.layer = layer;

            // Switch rendering layer :
            _particlesNode.GetComponent<ParticleSystemRenderer>().renderingLayerMask = renderingLayer;
        }
        private void DestroyInstance()
        {
            // Guarded on -1 so a call with no instance, as OnDisable may make, never returns an ID
            // to the pool twice.
            if (_id != -1)
            {
                _freeIDs.Add(_id);
                _id = -1;
            }

            GetComponent<RawImage>().texture = null;

            if (_particlesNode != null)
            {
                // DestroyImmediate removes the objects before a replacement is built within the
                // same CreateInstanceIfRequired call.
                DestroyImmediate(_particlesNode);
                _particlesNode = null;
            }

            if (_cameraNode != null)
            {
                DestroyImmediate(_cameraNode);
                _cameraNode = null;
            }

            if (_renderTexture != null)
            {
                RenderTexture.ReleaseTemporary(_renderTexture);
                _renderTexture = null;
            }
        }

        /// <summary>
        /// World corners come bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        /// are opposite; sizes round up, so a width of 100.2 becomes 101.
        /// </summary>
        private Vector2Int GetRawImageFinalResolution()
        {
            (transform as RectTransform).GetWorldCorners(_cornersCache);
            return new Vector2Int(
                Mathf.CeilToInt(Mathf.Abs(_cornersCache[0].x - _cornersCache[2].x)),
                Mathf.CeilToInt(Mathf.Abs(_cornersCache[0].y - _cornersCache[2].y))
            );
        }
    }
}
