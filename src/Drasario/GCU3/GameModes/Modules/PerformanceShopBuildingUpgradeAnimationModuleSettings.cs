/*
 * ScriptableObject asset that stores the addressable prefab reference read by the upgrade
 * animation module's constructor.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class PerformanceShopBuildingUpgradeAnimationModuleSettings : ScriptableObject
    {
        [SerializeField] private AssetReference _cinematicGameObjectPrefab = null;

        public AssetReference CinematicGameObjectPrefab => _cinematicGameObjectPrefab;
    }
}
