/*
 * Holds the addressable reference to the grid graphics prefab that
 * PerformanceShopGridGraphicsModule loads through its base spawner.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    public sealed class PerformanceShopGridGraphicsModuleParameters : ScriptableObject
    {
        public AssetReference GridGraphicsAssetRef => _gridGraphicsAssetRef;

        [SerializeField]
        private AssetReference _gridGraphicsAssetRef;
    }
}
