/*
 * Shows one building at a time in a spinning preview. RequestPreview turns on the preview prefab
 * and the player's render camera. SpawnBuilding then awaits the building from the save data,
 * centres it under BuildingRoot and moves it onto the player's culling layer and the preview
 * rendering layer. Requests that arrive while a spawn is pending are held in a single slot, so
 * only the newest is spawned once the current spawn ends. Update turns the building about the
 * vertical axis each frame, and OnPrefabLoaded keeps the prefab hidden until the first request.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.BuildingPreview;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Vehicle;
using UnityEngine;
using GCU3Tags = Drasario.GCU3.GCU3Tags;

namespace Drasario.GCU3.GameModes.Modules
{
    public class BuildingPreviewModule : IGameModePrefabSpawnerModule<BuildingPreview>
    {
        public override bool HasUpdate => true;

        /// <summary>
        /// Indexed by player id in GetCullingLayerIDs, so only ids 0 and 1 are valid there; any
        /// other id throws.
        /// </summary>
        private static readonly string[] BUILDING_LAYER_NAMES = { "Split#0", "Split#1" };
        private static readonly string RENDERING_LAYER_NAME = "BuildingPreview";

        /// <summary>
        /// The building currently shown. Update returns early while it is null, and SpawnBuilding
        /// deactivates it before replacing it.
        /// </summary>
        private IBuilding _building;

        /// <summary>
        /// Non-null while a spawn is in progress; RequestPreview uses it to decide between spawning
        /// now and queueing.
        /// </summary>
        private GCU3BuildingSaveData _pendingBuildingSaveData;
        /// <summary>
        /// A single queued request. A later request during the same spawn overwrites it, so
        /// requests in between are dropped.
        /// </summary>
        private GCU3BuildingSaveData _nextBuildingSaveData;

        public BuildingPreviewModule(IGameMode gameMode, BuildingPreviewModuleParameters parameters, bool preload)
            : base(gameMode, parameters.BuildingPreviewReference, preload)
        {
        }

        public void RequestPreview(in int playerId, in GCU3BuildingSaveData buildingSaveData)
        {
            BuildingPreview buildingPreview = PrefabInstance;
            buildingPreview.gameObject.SetActive(true);

            buildingPreview.GetRenderCamera(playerId).gameObject.SetActive(true);

            if (_pendingBuildingSaveData == null)
            {
                _pendingBuildingSaveData = buildingSaveData;
                SpawnBuilding(playerId, _pendingBuildingSaveData);
            }
            else
            {
                _nextBuildingSaveData = buildingSaveData;
            }
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            if (_building == null)
            {
                return;
            }

            // Rotates about the world origin rather than the building's pivot, which is why
            // SpawnBuilding moved the building by minus its Center. RotateAround takes degrees, so
            // with RotationSpeed 30 and a 0.5 s frame the building turns 15 degrees.
            _building.transform.RotateAround(Vector3.zero, Vector3.up, PrefabInstance.RotationSpeed * deltaTime);
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Completion shows only through the queue
        /// fields: the next queued spawn starts, or the pending field goes back to null.
        /// </summary>
        public async void SpawnBuilding(int playerId, GCU3BuildingSaveData buildingSaveData)
        {
            BuildingPreview buildingPreview = PrefabInstance;
            buildingPreview.gameObject.SetActive(true);

            if (_building != null)
            {
                _building.gameObject.SetActive(false);
            }

            // The previous building was only deactivated above, not destroyed; the reference now
            // points at whatever GetBuilding returns.
            _building = await buildingPreview.GetBuilding(buildingSaveData);

            _building.gameObject.SetActive(true);
            buildingPreview.BuildingRoot.gameObject.SetActive(true);
            // Passing false keeps the building's local transform values instead of preserving its
            // world placement under the new parent.
            _building.transform.SetParent(buildingPreview.BuildingRoot, false);
            _building.transform.eulerAngles = new Vector3(0.0f, 180.0f, 0.0f);
            // Bounds are refreshed after the 180-degree turn so that Center matches the
            // orientation actually shown.
            _building.RefreshBounds(_building.ProfileOrientation);

            _building.transform.position -= _building.Center;

            // On failure the error is already logged by GetCullingLayerIDs, and the building keeps
            // the layers it came with.
            if (!GetCullingLayerIDs(playerId, out int layer, out _, out uint renderingLayer))
            {
                return;
            }

            // The layer decides which player's camera culls the building in. The rendering layer
            // mask on every Renderer selects the rendering-layer-filtered passes that draw it.
            // Both are applied to all descendants.
            ApplyLayerToAllChildrens(layer, _building.transform);
            Renderer[] renderers = _building.GetComponentsInChildren<Renderer>();
            for (int rendererIndex = 0, rendererCount = renderers.Length; rendererIndex < rendererCount; rendererIndex++)
            {
                renderers[rendererIndex].renderingLayerMask = renderingLayer;
            }

            // Chains the newest queued request by calling SpawnBuilding again. The pending field
            // is cleared only after the last queued spawn ends.
            if (_nextBuildingSaveData != null)
            {
                _pendingBuildingSaveData = _nextBuildingSaveData;
                _nextBuildingSaveData = null;
                SpawnBuilding(playerId, _pendingBuildingSaveData);
            }
            else
            {
                _pendingBuildingSaveData = null;
            }
        }

        protected override void OnPrefabLoaded(
            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.GameObject> loadingOperationHandle, bool autoInstantiate)
        {
            base.OnPrefabLoaded(loadingOperationHandle, autoInstantiate);
            // The null check covers a load that produced no instance. Otherwise the instance is
            // hidden until RequestPreview or SpawnBuilding reactivates it.
            BuildingPreview buildingPreview = PrefabInstance;
            if (buildingPreview != null)
            {
                buildingPreview.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the layer on this transform's GameObject, then recurses depth-first into every
        /// child.
        /// </summary>
        private void ApplyLayerToAllChildrens(int layer, Transform transform)
        {
            if (transform == null)
            {
                return;
            }

            transform.gameObject.layer = layer;
            foreach (Transform child in transform)
            {
                if (child != null)
                {
                    ApplyLayerToAllChildrens(layer, child);
                }
            }
        }

        /// <summary>
        /// Example: if player 1's layer resolves to 9, cullingMask is 1 &lt;&lt; 9 = 512, and a
        /// rendering layer index of 4 gives a mask of 16. The masks are computed before the -1
        /// checks, so the out values are meaningful only when true is returned.
        /// </summary>
        public static bool GetCullingLayerIDs(int playerId, out int cullingLayer, out int cullingMask, out uint renderingLayerMask)
        {
            cullingLayer = LayerMask.NameToLayer(BUILDING_LAYER_NAMES[playerId]);
            cullingMask = 1 << cullingLayer;

            int renderingLayer = RenderingLayerMask.NameToRenderingLayer(RENDERING_LAYER_NAME);
            renderingLayerMask = (uint)(1 << renderingLayer);

            if (cullingLayer == -1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(BuildingPreviewModule), "Unknown layer name.");
                return false;
            }

            if (renderingLayer == -1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(BuildingPreviewModule), "Unknown rendering layer name.");
                return false;
            }

            return true;
        }
    }
}
