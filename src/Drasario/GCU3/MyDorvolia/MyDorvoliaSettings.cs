/*
 * Configuration asset that holds the Addressables reference to the MyDorvolia menus container
 * prefab and the PlayStation link settings that the flow handler passes to its state machine.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class MyDorvoliaSettings : ScriptableObject
    {
        #region Editor Properties
        [SerializeField] AssetReference _myDorvoliaMenusContainer;
        [SerializeField] PlaystationLinkPlatformSettings _playstationLinkPlatformSettings;

        public AssetReference MyDorvoliaMenusContainer => _myDorvoliaMenusContainer;
        public PlaystationLinkPlatformSettings PlaystationLinkPlatformSettings => _playstationLinkPlatformSettings;
        #endregion Editor Properties
    }
}
