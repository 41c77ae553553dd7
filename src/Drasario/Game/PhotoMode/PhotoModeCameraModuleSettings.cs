/*
 * Holds designer-set photo mode camera data: default camera position and rotation and a default
 * target point position, each zero unless set in the inspector, plus an Addressables reference to
 * the photo mode prefab.
 */
using UnityEngine.AddressableAssets;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeCameraModuleSettings : ScriptableObject
    {
        [SerializeField] Vector3 _defaultCameraPosition = Vector3.zero;
        [SerializeField] Vector3 _defaultCameraRotation = Vector3.zero;
        [SerializeField] Vector3 _defaultTargetPointPosition = Vector3.zero;
        [SerializeField] AssetReferenceGameObject _photoModePrefabAsset;

        public AssetReferenceGameObject PhotoModePrefabAsset => _photoModePrefabAsset;
        public Vector3 DefaultCameraPosition => _defaultCameraPosition;
        public Vector3 DefaultCameraRotation => _defaultCameraRotation;
        public Vector3 DefaultTargetPointPosition => _defaultTargetPointPosition;
    }
}
