/*
 * Shows a building preview in a RawImage by rendering a per-player camera of a shared preview
 * object into a RenderTexture. Initialize finds the BuildingPreviewModule of the current game
 * mode, takes its preview instance and the camera for the given player, then gives that camera and
 * every light under the preview's lighting root the player's culling and rendering-layer masks.
 * RequestPreview registers the player's use and passes the save data to the module, and
 * StopPreview unregisters it. Once a camera is set, each LateUpdate sizes the render texture to
 * the image's on-screen extent and assigns it. OnDestroy detaches the texture from camera and
 * image before releasing it.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.Graphics;
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Game.BuildingPreview
{
    public sealed class BuildingPreviewHandler : MonoBehaviour
    {
        /// <summary>
        /// Marks that no player has been set yet, so Initialize knows whether an earlier id must be
        /// unregistered.
        /// </summary>
        private const int DefaultPlayerId = -1;

        [SerializeField] private RawImage _rawImage;

        private int                  _playerId             = DefaultPlayerId;
        private BuildingPreview      _buildingPreview;
        private BuildingPreviewModule _buildingPreviewModule;
        private RenderTexture        _renderTexture;
        private UnityEngine.Camera               _renderCamera;

        // Cache to avoid allocation
        private Vector3[] _cornersCache = new Vector3[4];

        #region MONOBEHAVIOUR

        private void OnDestroy()
        {
            _buildingPreview       = null;
            _buildingPreviewModule = null;

            // The texture is detached from the camera and the image before it is released below,
            // so neither still refers to it afterwards.
            if (_renderCamera != null)
            {
                _renderCamera.targetTexture = null;
                _renderCamera               = null;
            }

            _rawImage.texture = null;

            if (_renderTexture != null)
            {
                _renderTexture.Release();
                _renderTexture = null;
            }
        }

        private void LateUpdate()
        {
            // we need a LateUpdate to get the raw image final size in case it depends on its parent layout (CanvasScaler)
            Vector2Int rawImageFinalResolution = GetRawImageFinalResolution(_rawImage);

            // Nothing to render until Initialize has found a camera.
            if (_renderCamera == null)
            {
                return;
            }

            // Returns the same texture on most frames; it is only rebuilt when the image's size
            // changes.
            _rawImage.texture = UpdateCameraRenderTexture(rawImageFinalResolution.x, rawImageFinalResolution.y);
        }

        #endregion

        #region PUBLIC API

        /// <summary>
        /// Can be called again with another player id; the previous id's use of the shared preview
        /// is released first. If any lookup fails, the method returns early and leaves the camera
        /// without the remaining setup.
        /// </summary>
        public void Initialize(int playerId)
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _buildingPreviewModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No VehiclePreviewModule. Can't set preview.");

                return;
            }

            _buildingPreview = _buildingPreviewModule.PrefabInstance;

            // Only a real, different earlier id is unregistered; calling again with the same id
            // keeps its registration.
            if (_playerId != DefaultPlayerId &&
                _playerId != playerId)
            {
                _buildingPreview.UnregisterPlayerUse(_playerId);
            }

            _playerId           = playerId;
            _renderCamera       = _buildingPreview.GetRenderCamera(_playerId);

            if (_renderCamera == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No Camera found in BuildingPreview!");

                return;
            }

            DrasarioSRPCamera SrpCamera = _renderCamera.GetComponent<DrasarioSRPCamera>();
            SrpCamera.CustomFramegraph = GCU3GraphicsSharedAssets.Instance.BuildingPreviewFramegraph;

            // Without layer IDs for this player the camera keeps its framegraph but keeps its
            // current masks, and the lights are left untouched.
            if (!BuildingPreviewModule.GetCullingLayerIDs(playerId, out int layerInt, out int culling, out uint renderingLayer))
            {
                return;
            }

            _renderCamera.cullingMask = culling;

            SrpCamera.RenderingLayerMask = (int)renderingLayer;

            // Every light under LightingRoot gets the same masks as the camera, and each light is
            // re-applied after both fields change.
            DrasarioLight[] sceneLights = _buildingPreview.LightingRoot.GetComponentsInChildren<DrasarioLight>();

            for (int i = 0; i < sceneLights.Length; i++)
            {
                sceneLights[i].Data.cullingMask       = culling;
                sceneLights[i].Data.renderingLayerMask = (int)renderingLayer;
                sceneLights[i].ApplyModifications();
            }
        }

        /// <summary>
        /// Does nothing until Initialize has found the module. The player's use is registered
        /// before the module is asked for the preview.
        /// </summary>
        public void RequestPreview(GCU3BuildingSaveData buildingSaveData)
        {
            if (_buildingPreviewModule == null)
            {
                return;
            }

            _buildingPreview.RegisterPlayerUse(_playerId);
            _buildingPreviewModule.RequestPreview(_playerId, buildingSaveData);
        }

        /// <summary>
        /// _buildingPreview is only set by Initialize, which assigns _playerId right after it, so
        /// the id unregistered here is the last one passed to Initialize.
        /// </summary>
        public void StopPreview()
        {
            if (_buildingPreview == null)
            {
                return;
            }

            _buildingPreview.UnregisterPlayerUse(_playerId);
        }

        #endregion

        #region PRIVATE API

        /// <summary>
        /// Creates the texture on the first call and then rebuilds it only when the size differs.
        /// For example, an image of 512x256 creates a 512x256 target; if the layout later becomes
        /// 640x256, the texture is released, resized, recreated and the camera aspect becomes 640 /
        /// 256 = 2.5.
        /// </summary>
        private RenderTexture UpdateCameraRenderTexture(int width, int height)
        {
            // Zero depth bits means the texture has no depth buffer.
            const int RenderTextureDepth = 0;

            if (_renderTexture == null)
            {
                _renderTexture = new RenderTexture(width, height, RenderTextureDepth, RenderTextureFormat.ARGB32)
                {
                        name = "Building Preview Target RenderTexture"
                };
                _renderTexture.Create();

                _renderCamera.targetTexture = _renderTexture;
            }
            else if (_renderTexture.width  != width ||
                     _renderTexture.height != height)
            {
                // A created RenderTexture must be released before its size or format can be
                // changed; Create then allocates it again with the new values.
                _renderTexture.Release();

                _renderTexture.width  = width;
                _renderTexture.height = height;

                _renderTexture.depth  = RenderTextureDepth;
                _renderTexture.format = RenderTextureFormat.ARGB32;

                _renderTexture.Create();

                _renderCamera.targetTexture = _renderTexture;
                _renderCamera.aspect        = (float)width / height;
            }

            return _renderTexture;
        }

        // Get the biggest resolution the UI element will have this frame
        private Vector2Int GetRawImageFinalResolution(RawImage image)
        {
            image.rectTransform.GetWorldCorners(_cornersCache);

            float width  = Mathf.Abs(_cornersCache[0].x - _cornersCache[2].x);
            float height = Mathf.Abs(_cornersCache[0].y - _cornersCache[2].y);

            return new Vector2Int(Mathf.CeilToInt(width), Mathf.CeilToInt(height));
        }
        #endregion
    }
}
