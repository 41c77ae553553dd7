/*
 * Game-mode module parameters holding two Addressables references set in the inspector: a
 * countdown prefab of any asset type and a race countdown camera restricted to GameObject, both
 * exposed read-only.
 */
using Drasario.Core.Boot;
using Drasario.Core.Game;

using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3
{
    public class GCU3CountdownParameters : IGameModeModuleParameters
    {
        [SerializeField]
        private AssetReference _countdownPrefabAsset;
        [SerializeField]
        private AssetReferenceGameObject _raceCountdownCameraPrefabAsset;
        
        public AssetReference CountdownPrefabAsset
        {
            get => _countdownPrefabAsset;
        }
        public AssetReferenceGameObject RaceCountdownCameraPrefabAsset => _raceCountdownCameraPrefabAsset;
    }
}
