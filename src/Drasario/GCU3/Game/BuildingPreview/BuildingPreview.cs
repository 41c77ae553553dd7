/*
 * Hosts a building preview object: a camera, a root for spawned buildings, a root for lighting,
 * and a cache holding one spawned building per blueprint id. GetBuilding looks up the save data's
 * blueprint in the BuildingCatalog and returns the cached instance if there is one. Otherwise it
 * spawns a building through a BuildingSpawner, created on first use, and caches the result.
 * RegisterPlayerUse and UnregisterPlayerUse only switch the whole object on or off, and
 * GetRenderCamera returns the same camera for every player id. OnDestroy destroys every cached
 * building, then deletes the spawner.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Building;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.Game.BuildingPreview
{
    public sealed class BuildingPreview : MonoBehaviour
    {
        [SerializeField] private float _rotationSpeed = 10;
        public float RotationSpeed => _rotationSpeed;

        [SerializeField]
        private UnityEngine.Camera _camera;
        [SerializeField]
        private Transform _buildingRoot;
        public Transform BuildingRoot => _buildingRoot;
        [SerializeField]
        private Transform _lightingRoot;
        public Transform LightingRoot => _lightingRoot;

        /// <summary>
        /// Keyed by blueprint UniqueId, so at most one preview instance exists per blueprint.
        /// </summary>
        private Dictionary<UniqueId, IBuilding> _buildingsPerBlueprintID = new ();
        private BuildingSpawner _buildingSpawner;

        private void OnDestroy()
        {
            if (_buildingsPerBlueprintID != null)
            {
                foreach (var building in _buildingsPerBlueprintID)
                    Destroy((UnityEngine.Object)building.Value);
                _buildingsPerBlueprintID.Clear();
                _buildingsPerBlueprintID = null;
            }

            if (_buildingSpawner != null)
            {
                _buildingSpawner.Delete();
                _buildingSpawner = null;
            }
        }

        public async Task<IBuilding> GetBuilding(GCU3BuildingSaveData buildingSaveData)
        {
            if (_buildingSpawner == null)
                _buildingSpawner = new BuildingSpawner();

            // An unknown blueprint id is logged and yields null, so callers have to handle a null
            // building.
            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(buildingSaveData.BlueprintUID, out var blueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve blueprint of id : {buildingSaveData.BlueprintUID}");
                return null;
            }

            // The check runs before the await. Two overlapping calls for the same blueprint can
            // both spawn, and then the later instance is destroyed in favour of the first.
            if (_buildingsPerBlueprintID.ContainsKey(blueprint.UniqueId))
                return _buildingsPerBlueprintID[blueprint.UniqueId];

            var building = await _buildingSpawner.SpawnBuilding(buildingSaveData);
            if (_buildingsPerBlueprintID.TryGetValue(blueprint.UniqueId, out var existingBuilding))
            {
                Destroy(building.gameObject);
                return existingBuilding;
            }
            // The key comes from the blueprint, not from the save data, so two save entries that
            // use the same blueprint share one preview instance.
            _buildingsPerBlueprintID.Add(blueprint.UniqueId, building);

            return building;
        }

        public UnityEngine.Camera GetRenderCamera(in int playerId)
        {
            return _camera;
        }

        public void RegisterPlayerUse(in int playerId)
        {
            // The player id is not read here, so a single register turns the preview on and a
            // single unregister turns it off, whatever other players do.
            gameObject.SetActive(true);
        }

        public void UnregisterPlayerUse(in int playerId)
        {
            gameObject.SetActive(false);
        }
    }
}
