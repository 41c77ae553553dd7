/*
 * ScriptableObject asset holding the inspector-set addressable reference to the photo-mode UI
 * prefab, exposed read-only.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeUIModuleSettings : ScriptableObject
    {
        [SerializeField]
        private AssetReferenceGameObject _photoModeUIPrefabAsset;

        public AssetReferenceGameObject PhotoModeUIPrefabAsset => _photoModeUIPrefabAsset;
    }
}
