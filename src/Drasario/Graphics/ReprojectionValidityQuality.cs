/*
 * Holds the serialized settings of a quality asset: an on/off flag, a downsample factor from 1 to
 * 4 and two depth tolerances, exposed through read-only properties.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "ReprojectionValidityQuality", menuName = "Drasario/Graphics/SRP/Quality/Visibility/ReprojectionValidityQuality", order = 0)]
    public class ReprojectionValidityQuality : Common.Quality.Quality
    {
        [SerializeField]
        private bool _enabled = true;

        /// <summary>
        /// Integer divisor for the validity texture size, so a 1920-wide depth texture with a value
        /// of 3 gives a 640-wide texture.
        /// </summary>
        [SerializeField, Range(1, 4)]
        private int _downsample = 1;

        [SerializeField]
        private float _depthTolerance = 0.01f;

        [SerializeField]
        private float _perObjectDepthTolerance = 0.01f;

        public bool Enabled => _enabled;
        public int Downsample => _downsample;
        public float DepthTolerance => _depthTolerance;
        public float PerObjectDepthTolerance => _perObjectDepthTolerance;
    }
}
