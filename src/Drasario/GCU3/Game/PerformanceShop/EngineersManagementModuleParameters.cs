using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Parameters for EngineersManagementModule
    /// </summary>
    public sealed class EngineersManagementModuleParameters : ScriptableObject
    {
        /// <summary>
        /// An assetReference to the prefab of the UI for engineers assignement
        /// </summary>
        [SerializeField] private AssetReference _engineersAssignementMenuPrefabAsset;
        /// <inheritdoc cref="_engineersAssignementMenuPrefabAsset"/>
        public AssetReference EngineersAssignementMenuPrefabAsset => _engineersAssignementMenuPrefabAsset;
    }
}
