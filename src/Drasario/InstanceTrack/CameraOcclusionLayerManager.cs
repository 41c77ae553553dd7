/*
 * Copies per-layer cull distances from a settings asset onto one camera at Start, with culling
 * distance measured spherically around the camera.
 */
using UnityEngine;

namespace Drasario.InstanceTrack
{
    public class CameraOcclusionLayerManager : MonoBehaviour
    {
        public Camera Target;
        public LayerCullDistanceSettings cullDistanceSettings;

        private void Start()
        {
            Target.layerCullSpherical = true;
            Target.layerCullDistances = cullDistanceSettings.LayerCullDistances;
        }
    }
}
