/*
 * Pushes the vehicle's absolute speed in km/h into the velocity parameter of its audio event.
 * CheckParameters must first look up that parameter's description when the event is created, and
 * its id is reused on every update.
 */
using Drasario.Core.Audio.FMOD;
using Drasario.Vehicle;
using FMOD.Studio;

namespace Drasario.Racing.Audio
{
    public class AeroSoundEvent : IVehicleSoundEvent
    {
        // PUBLIC

        public bool TryHandleAeroSound(AeroEventArgs eventArgs)
        {
            bool success = true;

            // Update velocity
            success &= EventHandler.TrySetParameterValue(_velocityParameter.id, eventArgs.AbsVelocityInKmph);

            return success;
        }

        // PRIVATE

        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityParameter);
        }

        // FIELDS

        private const string VELOCITY_PARAMETER_NAME = "velocity";
        private PARAMETER_DESCRIPTION _velocityParameter;
    }
}
