using Drasario.Common;
using Drasario.Racing.Audio;
using FMOD.Studio;

namespace Drasario.GCU3.Audio
{
    /// <summary> <see cref="AeroSoundEvent"/> custom implementation. Narrowed for usage in multi sounds per player implementation (with no car effects as example). </summary>
    public sealed class TrafficAeroSoundEvent : AeroSoundEvent
    {
        #region Fields

        private const string VELOCITY_PARAMETER_NAME = "velocity";

        private PARAMETER_DESCRIPTION _velocityAeroParameter;

        #endregion

        #region IVehicleSoundEvent (API)

        protected override bool CheckParameters()
        {
            // Resolved once when the event is created; if the FMOD event has no "velocity"
            // parameter this fails.
            return EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityAeroParameter);
        }

        #endregion
        #region Methods

        public bool TryHandleAeroSound(float velocity)
        {
            // The value is passed as given, in km/h, with no clamping; FMOD limits it to the
            // parameter's range.
            return EventHandler.TrySetParameterValue(_velocityAeroParameter.id, velocity);
        }

        #endregion
    }
}
