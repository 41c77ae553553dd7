/*
 * Loads a building's prefab through an addressable key taken from its blueprint, instantiates it
 * under an optional parent, and raises Instantiated with its IBuilding component once the
 * building's own load has finished. A missing blueprint, a refused load or a null result is logged
 * and ends the operation without raising the event. Dispose releases the loader and drops the
 * subscribers.
 */
using System.Collections;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;


namespace Drasario.GCU3.Game.PerformanceShop
{

    /// <summary>
    /// Instantiates a building prefab
    /// </summary>
    public class InstantiateBuildingOperation : IAsyncOperation, System.IDisposable
    {
        public delegate void InstantiatedEvent(IBuilding building);

        private Transform _parentTransform;
        private GCU3BuildingSaveData _buildingProfile;
        private InstantiatedEvent _instantiatedEvent;
        /// <summary>
        /// Created on the first run and kept, so running the operation again reuses it; Dispose
        /// releases it.
        /// </summary>
        private AddressableLoader<GameObject> _loader;

        public event InstantiatedEvent Instantiated
        {
            add { _instantiatedEvent += value; }
            remove { _instantiatedEvent -= value; }
        }

        public InstantiateBuildingOperation(GCU3BuildingSaveData buildingProfile, Transform parentTransform = null)
        {
            _buildingProfile = buildingProfile;
            _parentTransform = parentTransform;
        }
        public void Dispose()
        {
            _buildingProfile = null;
            _instantiatedEvent = null;
            if (_loader != null)
            {
                _loader.Dispose();
                _loader = null;
            }
        }

        public override IEnumerator OnExecute()
        {
            var databaseManager = DatabaseManager.Instance;

            BuildingBlueprint currentBlueprint;
            // The blueprint is looked up in BuildingCatalog by the save data's BlueprintUID.
            if (!databaseManager.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_buildingProfile.BlueprintUID, out currentBlueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve blueprint of id : {_buildingProfile.BlueprintUID}");
                yield break;
            }

            if (_loader == null)
            {
                _loader = new AddressableLoader<GameObject>(currentBlueprint.BuildingReference.RuntimeKey.ToString());
            }           
            if (!_loader.TryLoadAsset())
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Failed to load asset : {currentBlueprint.BuildingReference.ToString()}");
                // A failed load is logged, and nothing is instantiated.
                yield break;
            }
            while (_loader.LoadingHandle.IsDone == false)
            {
                yield return null;
            }
            if (_loader.LoadingHandle.Result == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Failed to load asset : {currentBlueprint.BuildingReference.ToString()}");
                yield break;
            }
            // With a null parent Unity places the instance at the scene root. GetComponent
            // searches only the root object of the instance, so the IBuilding component must sit
            // there.
            IBuilding building = GameObject.Instantiate<GameObject>(_loader.LoadingHandle.Result, _parentTransform).GetComponent<IBuilding>();
            building._OnInstanciation(_buildingProfile);
            // Waits for any load the building started in _OnInstanciation; a null operation means
            // there is nothing to wait for.
            while (building.CurrentLoadOperation != null && !building.CurrentLoadOperation.IsDone)
            {
                yield return null;
            }

            // Subscribers receive the building only after that load, and the operation then ends.
            _instantiatedEvent?.Invoke(building);
        }
    }
}
