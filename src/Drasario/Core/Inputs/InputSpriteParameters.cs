/*
 * Configuration asset that pairs one Addressables sprite-sheet reference with the device layouts
 * that sheet serves. InputActionSpriteManager scans these layout lists to find a match and then
 * loads the referenced sheet. Both values are exposed read-only.
 */
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public class InputSpriteParameters : ScriptableObject
    {
        [SerializeField]
        private AssetReference _spriteSheetAssetRef;
        public AssetReference SpriteSheetAssetRef => _spriteSheetAssetRef;

        [SerializeField]
        private List<InputDeviceLayout> _inputDeviceLayouts = new List<InputDeviceLayout>();
        public IReadOnlyList<InputDeviceLayout> InputDeviceLayouts => _inputDeviceLayouts;
    }
}
