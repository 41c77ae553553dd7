/*
 * ScriptableObject holding the addressable reference of the camera handler prefab that
 * CameraHandlerModule spawns.
 */
namespace Drasario.GCU3.GameModes
{
  using UnityEngine;
  using UnityEngine.AddressableAssets;

  public class CameraHandlerModuleSettings : ScriptableObject
  {
    #region editor
    [SerializeField] AssetReference _cameraHandlerPrefabRef;
    #endregion

    #region properties
    public AssetReference CameraHandlerPrefabRef { get { return _cameraHandlerPrefabRef; } }
    #endregion
  }
}
