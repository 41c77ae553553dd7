/*
 * Asset holding the addressable camera prefab reference and the world position where the free roam
 * camera starts, which defaults to (2.5, 7.75, -20).
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Camera
{
public class FreeRoamCameraModuleSettings : ScriptableObject
{
    [SerializeField] private AssetReference _cameraPrefabRef;
    public AssetReference CameraPrefabRef => _cameraPrefabRef;
    public Vector3 StartingWorldPosition => _startingWorldPosition;

    [SerializeField] private Vector3 _startingWorldPosition = new Vector3(2.5f, 7.75f, -20f);
}
}
