/*
 * Serialized asset holding a transform name for camera confinement, which new assets set to
 * "CameraConfinment".
 */
using UnityEngine;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    public sealed class FreeRoamCameraConfinmentModuleParameters : ScriptableObject
    {
        public string CameraConfinmentTransformName => _cameraConfinmentTransformName;

        [SerializeField]
        private string _cameraConfinmentTransformName = "CameraConfinment";
    }
}
