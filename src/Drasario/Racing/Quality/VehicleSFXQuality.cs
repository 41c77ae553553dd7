using Drasario.Racing.Audio;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Is responsible for displaying the settings relative to the rendering of SoundEffects (SFX)
    ///    -- Engine audio
    ///    -- Rolling (wheels) audio
    ///    -- Aero (vehicle) audio
    ///    -- Gearbox audio
    ///    -- Transmission (from engine to gearbox) audio
    ///    -- Skids audio
    ///    -- Collisions Hits audio
    ///    -- Collision frictions audio
    /// </summary>
    public class VehicleSFXQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// Should SoundEffects be enabled ?
        /// </summary>
        [Header("Global vehicle sound switch")]
        [SerializeField, Tooltip("Should SoundEffects be enabled ?")]
        private bool _enableSFX;

        /// <summary>
        /// Engine Audio ?
        /// </summary>
        [Header("Specific sound switches")]
        [SerializeField, Tooltip("Engine Audio ?")]
        private bool _engineSFX;

        /// <summary>
        /// Rolling Audio ?
        /// </summary>
        [SerializeField, Tooltip("Rolling Audio ?")]
        private bool _rollingSFX;

        /// <summary>
        /// Aero Audio ?
        /// </summary>
        [SerializeField, Tooltip("Aero Audio ?")]
        private bool _aeroSFX;

        /// <summary>
        /// Gearbox Audio ?
        /// </summary>
        [SerializeField, Tooltip("Gearbox Audio ?")]
        private bool _gearboxSFX;

        /// <summary>
        /// Transmission Audio ?
        /// </summary>
        [SerializeField, Tooltip("Transmission Audio ?")]
        private bool _transmissionSFX;

        /// <summary>
        /// Skids Audio ?
        /// </summary>
        [SerializeField, Tooltip("Skids Audio ?")]
        private bool _skidsSFX;

        /// <summary>
        /// Hit Collisions Audio ?
        /// </summary>
        [SerializeField, Tooltip("Hit Collisions Audio ?")]
        private bool _hitCollisionsSFX;

        /// <summary>
        /// Friction Collisions Audio ?
        /// </summary>
        [SerializeField, Tooltip("Friction Collisions Audio ?")]
        private bool _frictionCollisionsSFX;

        /// <summary>
        /// Sound settings
        /// </summary>
        [Header("Sound settings")]
        [SerializeField]
        private float _minTimeBetweenHitSound = 0.2f;

        [SerializeField]
        private CollisionMaterialSoundSettings _materialSoundSettings;

        /// <summary>
        /// Global switch; each specific flag below only matters while this one is true.
        /// </summary>
        public bool EnableSFX => _enableSFX;
        /// <summary>
        /// Each specific flag defaults to false, so a profile plays only the sounds it ticks on.
        /// </summary>
        public bool EngineSFX => _engineSFX;
        public bool RollingSFX => _rollingSFX;
        public bool AeroSFX => _aeroSFX;
        public bool GearboxSFX => _gearboxSFX;
        public bool TransmissionSFX => _transmissionSFX;
        public bool SkidsSFX => _skidsSFX;
        public bool HitCollisionsSFX => _hitCollisionsSFX;
        public bool FrictionCollisionsSFX => _frictionCollisionsSFX;
        /// <summary>
        /// Value in seconds; the default 0.2 allows at most five collision hit sounds each second.
        /// </summary>
        public float MinTimeBetweenHitSound => _minTimeBetweenHitSound;
        /// <summary>
        /// Per-material collision sounds; unset on a profile it reads as null.
        /// </summary>
        public CollisionMaterialSoundSettings MaterialSoundSettings => _materialSoundSettings;

    }
}
