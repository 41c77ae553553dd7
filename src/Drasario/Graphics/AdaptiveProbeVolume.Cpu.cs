/*
 * Describes a box-shaped probe volume by its size, its density setting and its transform, packing
 * these into ProbeVolumeData on request.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    public class AdaptiveProbeVolume : MonoBehaviour
    {
        [SerializeField]
        private Vector3 _size = Vector3.one;
        [SerializeField]
        private AdaptiveProbeVolumeDensity _density;

        public Vector3 Size { get => _size; set => _size = value; }
        public AdaptiveProbeVolumeDensity Density { get => _density; set => _density = value; }

        /// <summary>
        /// Built fresh on every read from the current transform, with the density stored as its
        /// integer enum value.
        /// </summary>
        public ProbeVolumeData Data { get => new ProbeVolumeData() { matrix = transform.localToWorldMatrix, size = _size, density = (int)_density }; }
    }
}
