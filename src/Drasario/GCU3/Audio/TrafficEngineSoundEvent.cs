using Drasario.Common;
using Drasario.Racing.Audio;
using FMOD.Studio;

namespace Drasario.GCU3.Audio
{
    /// <summary> <see cref="EngineSoundEvent"/> custom implementation. Narrowed for usage in multi sounds per player implementation (with no car effects as example). </summary>
    public sealed class TrafficEngineSoundEvent : EngineSoundEvent
    {
        #region Fields

        private const string VELOCITY_PARAMETER_NAME = "velocity"; // Depends on sounds created for traffic.

        private PARAMETER_DESCRIPTION _velocityEngineParameter;

        #endregion

        #region IVehicleSoundEvent (API)

        protected override bool CheckParameters()
        {
            // The engine event must expose a parameter with this exact name, or creating it fails.
            return EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityEngineParameter);
        }

        #endregion
        #region Methods

        /// <summary> Set the velocity parameter to the engine sound. </summary>
        /// <param name="velocity"> An input value of speed in Km per hour. </param>
        public bool TryHandleEngineSound(float velocity)
        {
            // Uses the id cached by CheckParameters; before that lookup succeeds the id is the
            // default one.
            return EventHandler.TrySetParameterValue(_velocityEngineParameter.id, velocity);
        }

        #endregion
    }
}
