/*
 * A game-mode module that shows vehicles in the VehiclePreview prefab. RequestPreview turns on the
 * player's render camera and starts SpawnVehicle. SpawnVehicle cancels any earlier spawn for that
 * player, awaits the player's spawner and parents the vehicle under that player's root. It then
 * moves the vehicle onto the player's culling and preview rendering layers before raising
 * VehicleSpawned. Cancellation sources are kept per player id, and Delete cancels them all. A
 * static helper also picks a layer name from the current game mode's race selection module.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using GCU3Tags = Drasario.GCU3.GCU3Tags;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Modules
{
    public class VehiclePreviewModule : IGameModePrefabSpawnerModule<VehiclePreview>
    {
        /// <summary>
        /// Indexed by player id, so only 0 and 1 are valid in GetCullingLayerIDs.
        /// </summary>
        private static readonly string[] VEHICLE_LAYER_NAMES = { "Split#0", "Split#1" };
        private static readonly string RENDERING_LAYER_NAME = "VehiclePreview";

        public event Action<GCU3VehicleSaveData, VehicleActor> VehicleSpawned
        {
            // Removing before adding means a handler subscribed twice is still invoked only once.
            add
            {
                _vehicleSpawnedEvent -= value;
                _vehicleSpawnedEvent += value;
            }

            remove
            {
                _vehicleSpawnedEvent -= value;
            }
        }

        private Action<GCU3VehicleSaveData, VehicleActor> _vehicleSpawnedEvent;
        /// <summary>
        /// Holds the latest source for each player; an entry is replaced on each spawn, not
        /// removed.
        /// </summary>
        private Dictionary<int, CancellationTokenSource> _ctsByPlayerId = new ();

        public VehiclePreviewModule(IGameMode gameMode, VehiclePreviewModuleParameters parameters, bool preload)
            : base(gameMode, parameters.VehiclePreviewPrefabAsset, preload)
        {
        }

        public void RequestPreview(in int playerId, in GCU3VehicleSaveData vehicleSaveData)
        {
            PrefabInstance.GetRenderCamera(playerId).gameObject.SetActive(true);
            // The task is discarded, so neither its result nor any exception is observed here.
            _ = SpawnVehicle(playerId, vehicleSaveData);
        }

        public async Task<VehicleActor> SpawnVehicle(int playerId, GCU3VehicleSaveData vehicleSaveData)
        {
            VehiclePreview vehiclePreview = PrefabInstance;
            vehiclePreview.gameObject.SetActive(true);
            // Runs before the await so that an older spawn for the same player is cancelled first.
            CancellationToken cancellationToken = TryCancelCurrentSpawn(playerId);
            VehicleSpawner vehicleSpawner = vehiclePreview.GetVehicleSpawner(playerId);

            VehicleActor vehicleActor;

            try
            {
                 vehicleActor = await vehicleSpawner.SpawnVehicle(vehicleSaveData, cancellationToken, false);
            }
            catch (OperationCanceledException)
            {
                // A superseded or deleted spawn returns null and raises no event.
                return null;
            }

            Transform vehicleTransform = vehicleActor.transform;
            vehicleActor.gameObject.SetActive(true);

            // Only ids 0 and 1 get a root; the local position and rotation reset below applies to
            // whatever parent the actor has.
            if (playerId == 0)
            {
                vehicleTransform.SetParent(vehiclePreview.Player1VehicleRoot, false);
            }

            if (playerId == 1)
            {
                vehicleTransform.SetParent(vehiclePreview.Player2VehicleRoot, false);
            }

            vehicleTransform.localPosition = Vector3.zero;
            vehicleTransform.localRotation = Quaternion.identity;

            // If a layer name is unknown, the vehicle keeps its layers, but the event still fires
            // and the actor is still returned.
            if (GetCullingLayerIDs(playerId, out int layer, out _, out uint renderingLayer))
            {
                ApplyLayerToAllChildrens(layer, vehicleTransform);
                var renderers = vehicleActor.GetComponentsInChildren<Renderer>();
                for (int rendererIndex = 0, rendererCount = renderers.Length; rendererIndex < rendererCount; rendererIndex++)
                {
                    renderers[rendererIndex].renderingLayerMask = renderingLayer;
                }
            }

            _vehicleSpawnedEvent?.Invoke(vehicleSaveData, vehicleActor);

            return vehicleActor;
        }

        /// <summary>
        /// Cancels every pending spawn so their awaits end with null, then drops all VehicleSpawned
        /// subscribers before the base cleanup.
        /// </summary>
        public override void Delete()
        {
            foreach (KeyValuePair<int, CancellationTokenSource> ctsByPlayerId in _ctsByPlayerId)
            {
                ctsByPlayerId.Value.Cancel();
            }
            _ctsByPlayerId.Clear();

            _vehicleSpawnedEvent = null;
            base.Delete();
        }

        protected override void OnPrefabLoaded(
            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.GameObject> loadingOperationHandle, bool autoInstantiate)
        {
            base.OnPrefabLoaded(loadingOperationHandle, autoInstantiate);
            VehiclePreview vehiclePreview = PrefabInstance;
            if (vehiclePreview != null)
            {
                vehiclePreview.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Example: a second request for player 0 cancels the first source, stores a fresh one
        /// under key 0 and returns its token.
        /// </summary>
        private CancellationToken TryCancelCurrentSpawn(int playerId)
        {
            if (_ctsByPlayerId.TryGetValue(playerId, out CancellationTokenSource cts))
            {
                cts.Cancel();
            }

            CancellationTokenSource nextCts = new CancellationTokenSource();
            _ctsByPlayerId[playerId] = nextCts;

            return nextCts.Token;
        }

        private static void ApplyLayerToAllChildrens(int layer, Transform transform)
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
        /// Unlike the building version, bit 0 is also set, so the mask includes layer 0 as well.
        /// With the player's layer at 8, the mask is 256 | 1 = 257.
        /// </summary>
        public static bool GetCullingLayerIDs(int playerId, out int cullingLayer, out int cullingMask, out uint renderingLayerMask)
        {
            cullingLayer = LayerMask.NameToLayer(VEHICLE_LAYER_NAMES[playerId]);
            cullingMask = 1 << cullingLayer;
            cullingMask |= 1;

            int renderingLayer = RenderingLayerMask.NameToRenderingLayer(RENDERING_LAYER_NAME);
            renderingLayerMask = (uint)(1 << renderingLayer);

            if (cullingLayer == -1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(VehiclePreviewModule), "Unknown layer name.");
                return false;
            }

            if (renderingLayer == -1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(VehiclePreviewModule), "Unknown rendering layer name.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the split layer for playerId only when the race selection module reports
        /// splitscreen. With no current game mode or no such module, it returns the main frame
        /// name. With no GameModeManager, it logs and returns an empty string.
        /// </summary>
        public static string GetVehicleLayerName(int playerId)
        {
            bool instanceAvailable = GameModeManager.HasInstance;
            if (instanceAvailable == false)
            {
                Drasario.Common.IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.Camera>(nameof(VehiclePreviewModule), "No GameModeManager in here, start panicking");
                return string.Empty;
            }

            if (GameModeManager.Instance.CurrentGameMode == null)
            {
                return "Main Frame";
            }

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule raceSelectionDataModule))
            {
                return "Main Frame";
            }

            if (raceSelectionDataModule.IsSplitscreen)
            {
                return RacerView.LAYERS_BY_SPLIT[playerId];
            }

            return "Main Frame";
        }
    }
}
