/*
 * Loads the graphics prefab for a building's current rank through an addressable key and hands the
 * loaded asset to the GraphicsUpdated subscribers. It follows the same steps as the building
 * instantiation but takes the reference from the rank entry and instantiates nothing itself. A
 * missing blueprint or a refused load is logged and ends the operation without the event.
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
    public class LoadBuildingGraphicsOperation : IAsyncOperation, System.IDisposable
    {
        public delegate void GraphicsUpdatedEvent(GameObject asset);

        private IBuilding _loadedBuilding;
        private GCU3BuildingSaveData _buildingProfile;
        private AddressableLoader<GameObject> _loader;

        private GraphicsUpdatedEvent _graphicsUpdatedEvent;
        public event GraphicsUpdatedEvent GraphicsUpdated
        {
            add { _graphicsUpdatedEvent += value; }
            remove { _graphicsUpdatedEvent -= value; }
        }

        public LoadBuildingGraphicsOperation(IBuilding loadedBuilding)
        {
            _loadedBuilding = loadedBuilding;
            // The save data is read once here, so a later swap of the building's save data object
            // is not seen by this operation.
            _buildingProfile = _loadedBuilding.BuildingSaveData;
        }
        public void Dispose()
        {
            _loadedBuilding = null;
            _buildingProfile = null;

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
            if (!databaseManager.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_buildingProfile.BlueprintUID, out currentBlueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve blueprint of id : {_buildingProfile.BlueprintUID}");
                yield break;
            }

            // Rank indexes RanksArray directly, so it must lie within the array.
            var rank = currentBlueprint.RanksArray[_buildingProfile.Rank];
            if (_loader == null)
            {
                string key = rank.BuildingReference.RuntimeKey.ToString();
                _loader = new AddressableLoader<GameObject>(key);
            }
            if (!_loader.TryLoadAsset())
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Failed to load asset : {rank.BuildingReference.ToString()}");
                yield break;
            }
            while (_loader.LoadingHandle.IsDone == false)
            {
                yield return null;
            }

            // The result goes to subscribers as it stands; the extra yield makes the operation
            // finish one frame after the event.
            _graphicsUpdatedEvent?.Invoke(_loader.LoadingHandle.Result);
            yield return null;
        }
    }

}
