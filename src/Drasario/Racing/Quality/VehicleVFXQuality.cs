using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Is responsible for displaying the settings relative to the rendering of VisualEffects (VFX) 
    /// VisualEffects either refer to skidmarks or particles
    /// </summary>
    public class VehicleVFXQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// Should VisualEffects be enabled ?
        /// </summary>
        [SerializeField, Tooltip("Should VisualEffects be enabled ?")]
        private bool _enableVFX;

        /// <summary>
        /// Usage of skidmarks
        /// </summary>
        [SerializeField, Tooltip("Usage of skidmarks")]
        private bool _skidmarksFx;

        /// <summary>
        /// Usage of particles
        /// </summary>
        [SerializeField, Tooltip("Usage of particles")]
        private bool _particlesFx;

        /// <summary>
        /// Global switch; the skidmark and particle flags only matter while this one is true.
        /// </summary>
        public bool EnableVFX => _enableVFX;
        /// <summary>
        /// All three flags default to false, so a profile shows no visual effects until they are
        /// set.
        /// </summary>
        public bool SkidmarksFx => _skidmarksFx;
        /// <summary>
        /// Particles and skidmarks switch independently of each other.
        /// </summary>
        public bool ParticlesFx => _particlesFx;
    }
}
