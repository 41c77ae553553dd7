/*
 * Module parameters exposing the inspector-set game-object asset reference that
 * VehiclePreviewModule spawns as its preview prefab.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class VehiclePreviewModuleParameters : IGameModeModuleParameters
    {
        public AssetReferenceGameObject VehiclePreviewPrefabAsset => _vehiclePreviewPrefabAsset;

        [SerializeField] private AssetReferenceGameObject _vehiclePreviewPrefabAsset;
    }
}
