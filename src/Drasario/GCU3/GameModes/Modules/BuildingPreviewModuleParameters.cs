/*
 * ScriptableObject exposing, read-only, the inspector-set asset reference that
 * BuildingPreviewModule hands its base as the preview prefab.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public class BuildingPreviewModuleParameters : ScriptableObject
    {
        public AssetReference BuildingPreviewReference => _buildingPreviewReference;

        [SerializeField] private AssetReference _buildingPreviewReference;
    }
}
