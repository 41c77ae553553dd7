using Drasario.Common;
using Drasario.Racing.Audio;
using FMOD.Studio;

namespace Drasario.GCU3.Audio
{
    /// <summary> Script in charge of the rolling sound event entity. </summary>
    public sealed class TrafficRollingSoundEvent : RollingsoundEvent
    {
        #region Fields

        // Depends on sounds created for traffic:
        private const string VELOCITY_PARAMETER_NAME = "velocity";
        private const string GROUND_MATERIAL_PARAMETER_NAME = "GroundMaterial"; // Name as defined within the FMOD project.

        private PARAMETER_DESCRIPTION _velocityRollingParameter;
        private PARAMETER_DESCRIPTION _groundMaterialRollingParameter;

        #endregion

        #region IVehicleSoundEvent (API)

        protected override bool CheckParameters()
        {
            // Both parameters must exist; the ground material is not looked up when the velocity
            // lookup fails.
            return EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityRollingParameter) &&
                   EventHandler.TryGetParameterDescription(GROUND_MATERIAL_PARAMETER_NAME, out _groundMaterialRollingParameter);
        }

        #endregion
        #region Methods

        /// <summary> Set the velocity and the ground material parameters to the rolling sound. </summary>
        /// <param name="velocity"> An input value of speed in Km per hour. </param>
        /// <param name="groundMaterial"> An input index from the FMOD event editor. </param>
        public bool TryHandleRollingSound(float velocity, CollisionMaterialSound groundMaterial)
        {
            // A null material leaves both parameters untouched, so the velocity keeps its previous
            // value too.
            if (groundMaterial == null)
            {
                return false;
            }

            // The ground material is not set when setting the velocity fails.
            return EventHandler.TrySetParameterValue(_velocityRollingParameter.id, velocity) &&
                   EventHandler.TrySetParameterValue(_groundMaterialRollingParameter.id, groundMaterial.MaterialEventId);
        }

        #endregion
    }
}
