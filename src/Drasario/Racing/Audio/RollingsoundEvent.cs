/*
 * Drives an FMOD rolling sound with two parameters, velocity and ground material. CheckParameters
 * resolves both by name and stops at the first one missing. TryHandleRollingSound then writes the
 * values through the ids CheckParameters cached.
 */
using Drasario.Vehicle;

namespace Drasario.Racing.Audio
{
    public class RollingsoundEvent : IVehicleSoundEvent
    {
        private const string VELOCITY_PARAMETER_NAME       = "velocity";
        private const string GROUND_MATERIAL_PARAMETER_NAME = "groundMaterial";

        private FMOD.Studio.PARAMETER_DESCRIPTION _velocityRollingParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _groundMaterialParameter;

        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityRollingParameter) &&
                   EventHandler.TryGetParameterDescription(GROUND_MATERIAL_PARAMETER_NAME, out _groundMaterialParameter);
        }

        public bool TryHandleRollingSound(AxleEventArgs eventArgs, CollisionMaterialSound groundMaterial)
        {
            bool success = true;

            // The non-short-circuit &= makes both writes run even if the first fails, and the
            // result is true only when both succeed.
            success &= EventHandler.TrySetParameterValue(_velocityRollingParameter.id, eventArgs.LongitudinalVelocityInKmph);
            success &= EventHandler.TrySetParameterValue(_groundMaterialParameter.id, groundMaterial.MaterialEventId);

            return success;
        }
    }
}
