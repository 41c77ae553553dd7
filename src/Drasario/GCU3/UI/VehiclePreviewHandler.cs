/*
 * Binds a UI element to the vehicle preview of one player. Initialize picks the game mode's
 * preview module by mode and shows and registers that module's preview instance for the player. It
 * then sets up the render camera's viewport, a camera-manager frame, and matching culling and
 * rendering masks on the camera and the preview's lights. RequestPreview forwards vehicles to the
 * module. A static map of preview to player ids, shared by every handler, lets OnDisable hide a
 * preview only after its last user leaves. Enabling turns the atmosphere off and disabling turns
 * it back on.
 */
using System.Collections.Generic;
using Drasario.Game.Camera;
using Drasario.GCU3.Vehicle;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Atmosphere;
using UnityEngine;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Modules;

namespace Drasario.GCU3.UI
{
    public sealed class VehiclePreviewHandler : MonoBehaviour
    {
        public enum VehiclePreviewMode
        {
            SinglePlayer,
            SplitScreen,
            PerformanceShop
        }

        // Members

        private bool _cameraWasActive;
        /// <summary>
        /// Stays -1 until Initialize sets it. OnDestroy and OnDisable use it as the player whose
        /// layer and registration they release.
        /// </summary>
        private int _playerId = -1;

        private VehiclePreview _vehiclePreview;
        private VehiclePreviewModule _vehiclePreviewModule;
        /// <summary>
        /// Shared by all handlers: each preview instance maps to the set of player ids currently
        /// using it.
        /// </summary>
        private static readonly Dictionary<VehiclePreview, HashSet<int>> s_previewUsers = new Dictionary<VehiclePreview, HashSet<int>>();

        // Monos
        private void OnDestroy()
        {
            _vehiclePreview = null;
            _vehiclePreviewModule = null;

            // Frame might exist without camera, need to call isInitialized
            if (BaseSceneSingleton<CameraManager>.HasInstance)
            {
                // Disposes this player's camera frame by its layer name, except the frame named
                // "Main Frame", which is kept.
                string layerName = VehiclePreviewModule.GetVehicleLayerName(_playerId);
                if (layerName != "Main Frame")
                {
                    BaseSceneSingleton<CameraManager>.Instance.DisposeCameraFrame(layerName);
                }
            }
        }

        /// <summary>
        /// The atmosphere is turned back on even if Initialize never set up a preview.
        /// </summary>
        private void OnDisable()
        {
            DrasarioAtmosphere.EnableAtmosphere(true);
            if (_vehiclePreview != null)
            {

                // The player's use is released, and the shared preview object is hidden once no player uses it.
                _vehiclePreview.UnregisterPlayerUse(_playerId);
                // Example: players 0 and 1 share one preview. Disabling player 0's handler leaves
                // {1} and the preview stays visible. Disabling player 1's handler empties the set,
                // removes the entry and hides the preview. A preview missing from the map is
                // hidden at once.
                s_previewUsers.TryGetValue(_vehiclePreview, out HashSet<int> users);
                users?.Remove(_playerId);
                if (users == null || users.Count == 0)
                {
                    s_previewUsers.Remove(_vehiclePreview);
                    _vehiclePreview.gameObject.SetActive(false);
                }
            }
        }

        private void OnEnable()
        {
            DrasarioAtmosphere.EnableAtmosphere(false);
        }

        // Methods

        public void SetNormalizedRotationSpeed(Vector3 normalizedRotationSpeedFactor, int playerId = 0)
        {
            // Needs a successful Initialize first, because _vehiclePreview stays null otherwise.
            _vehiclePreview.SetNormalizedRotationSpeedOverride(normalizedRotationSpeedFactor, playerId);
        }

        public void RemoveRotationSpeedOverride(int playerId = 0)
        {
            _vehiclePreview.RemoveRotationSpeedOverride(playerId);
        }

        /// <summary>
        /// _playerId is stored before any early return. Missing layer ids or a missing module leave
        /// the preview unset, so later rotation calls cannot be used.
        /// </summary>
        public void Initialize(in int playerId, VehiclePreviewMode vehiclePreviewMode)
        {
            _playerId = playerId;

            if (!VehiclePreviewModule.GetCullingLayerIDs(playerId, out int renderLayer, out int cullingLayer, out uint renderingLayerMask))
            {
                return;
            }

            switch (vehiclePreviewMode)
            {
                case VehiclePreviewMode.SinglePlayer:
                    // Single player takes the first VehiclePreviewModule of the current game mode,
                    // while the other modes look up their own module type and store it in the same
                    // field.
                    if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _vehiclePreviewModule))
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>("No VehiclePreviewModule. Can't set preview.");
                        return;
                    }
                    break;
                case VehiclePreviewMode.SplitScreen:
                    if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out SplitVehiclePreviewModule splitVehiclePreviewModule))
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>("No VehiclePreviewModule. Can't set preview.");
                        return;
                    }
                    _vehiclePreviewModule = splitVehiclePreviewModule;
                    break;
                case VehiclePreviewMode.PerformanceShop:
                    if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopVehiclePreviewModule perfVehiclePreviewModule))
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>("No VehiclePreviewModule. Can't set preview.");
                        return;
                    }
                    _vehiclePreviewModule = perfVehiclePreviewModule;
                    break;
                default:
                    IDrasarioLogger.LogError<GCU3Tags.UI>("Unkown mode. Can't set preview.");
                    return;
            }

            _vehiclePreview = _vehiclePreviewModule.PrefabInstance;
            _vehiclePreview.Initialize();

            _vehiclePreview.gameObject.SetActive(true);
            _vehiclePreview.RegisterPlayerUse(_playerId);
            // The user set is created on the first registration of this preview, then each handler
            // adds its player id.
            if (!s_previewUsers.TryGetValue(_vehiclePreview, out HashSet<int> previewUsers))
            {
                previewUsers = new HashSet<int>();
                s_previewUsers[_vehiclePreview] = previewUsers;
            }
            previewUsers.Add(_playerId);

            UnityEngine.Camera frameCamera = _vehiclePreview.GetRenderCamera(playerId);
            // In split screen, player 0's camera draws on the left half of the screen and every
            // other id on the right half. For example, id 1 gets x 0.5, width 0.5.
            if (vehiclePreviewMode == VehiclePreviewMode.SplitScreen)
            {
                if(_playerId == 0)
                {
                    frameCamera.rect = new Rect(0.0f, 0.0f, 0.5f, 1.0f);
                }
                else
                {
                    frameCamera.rect = new Rect(0.5f, 0.0f, 0.5f, 1.0f);
                }
            }

            // Create frame (this will influence which lights are used when the frame is active)
            string layerName = VehiclePreviewModule.GetVehicleLayerName(playerId);
            // An existing frame for this layer is reused, and a new one is created and registered
            // only the first time.
            CameraManagerFrame frame = CameraManager.Instance.GetFrame(layerName);
            if (frame == null)
            {
                frame = new CameraManagerFrame(layerName, frameCamera, 0, true);
                CameraManager.Instance.TryRegisterFrame(layerName, frame);
            }

            // Configure camera culling and rendering mask
            frameCamera.cullingMask = cullingLayer;
            frameCamera.GetComponent<DrasarioSRPCamera>().RenderingLayerMask = (int)renderingLayerMask;

            // Configure lights
            DrasarioLight[] lights = _vehiclePreview.LightingRoot.GetComponentsInChildren<DrasarioLight>();
            // Each light under the preview's lighting root gets the camera's culling and rendering
            // masks, so the lights work on the same layers that this player's camera draws.
            for (int i = 0, c = lights.Length; i < c; ++i)
            {
                DrasarioLight light = lights[i];
                light.Data.cullingMask = cullingLayer;
                light.Data.renderingLayerMask = (int)renderingLayerMask;
                light.ApplyModifications();
            }
        }

        /// <summary>
        /// Does nothing until Initialize has found a preview module.
        /// </summary>
        public void RequestPreview(in GCU3VehicleSaveData vehicleSaveData)
        {
            if (_vehiclePreviewModule == null)
            {
                return;
            }

            _vehiclePreviewModule.RequestPreview(_playerId, vehicleSaveData);
        }
    }
}
