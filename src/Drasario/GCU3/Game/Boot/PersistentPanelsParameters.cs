/*
 * Asset holding the Addressables reference to the persistent panels prefab, read by the boot step
 * that instantiates it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.Boot
{
    public sealed class PersistentPanelsParameters : ScriptableObject
    {
        [SerializeField] 
        private AssetReference _persistentPanelsAssetRef;
        public AssetReference PersistentPanelsAssetRef => _persistentPanelsAssetRef;
    }
}
