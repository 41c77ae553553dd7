/*
 * Module parameters exposing the inspector-set game-object asset reference that MapPreviewModule
 * spawns as its map prefab.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class MapPreviewModuleParameters : IGameModeModuleParameters
    {
        public AssetReferenceGameObject MapPreviewPrefabAsset => _mapPreviewPrefabAsset;

        [SerializeField] private AssetReferenceGameObject _mapPreviewPrefabAsset;
    }
}
