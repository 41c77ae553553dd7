/*
 * ScriptableObject exposing, read-only, the inspector-set menu prefab reference that
 * SplitVehicleSelectionMenuModule passes to its base.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class SplitVehicleSelectionMenuModuleParameters : ScriptableObject
    {
        public AssetReference SplitVehicleSelectionMenuPrefabRef => _splitVehicleSelectionMenuPrefabRef;

        [SerializeField] private AssetReference _splitVehicleSelectionMenuPrefabRef;
    }
}
