/*
 * A quality asset that turns acceleration structure culling on or off and caps the culling sphere
 * radius; the mesh decal module uses the smaller of this cap and the camera's far plane.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "RayTracingCullAccelerationStructureQuality",
        menuName = "Drasario/Graphics/SRP/Quality/RayTracingCullAccelerationStructureQuality", order = 0)]
    public class RayTracingCullAccelerationStructureQuality : Common.Quality.Quality
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private float _maxRTASDistance = 1000f;

        public bool Enabled => _enabled;
        public float MaxRTASDistance => _maxRTASDistance;
    }
}
