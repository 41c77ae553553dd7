/*
 * ScriptableObject holding the addressable reference of the car dealer menu container prefab.
 */
namespace Drasario.GCU3.GameModes
{
  using Drasario.Core;
  using UnityEngine;
  using UnityEngine.AddressableAssets;

  public sealed class CarDealerMenuContainerModuleSettings : ScriptableObject
  {
    #region editor
    [SerializeField] AssetReference _containerPrefabRef;
    #endregion

    #region properties
    public AssetReference ContainerPrefabRef { get { return _containerPrefabRef; } }
    #endregion
  }
}
