using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Used to indicate if vehicle parts that are animable should be animated or not
    /// </summary>
    public class VehiclePartsAnimationQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// Should eligible parts be animated ?
        /// </summary>
        [SerializeField, Tooltip("Should eligible parts be animated ?")]
        private bool _enableAnimations = false;

        /// <summary>
        /// Off by default, so a profile that never sets it leaves animable parts still.
        /// </summary>
        public bool EnableAnimations => _enableAnimations;
    }
}
