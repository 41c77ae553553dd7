/*
 * Feeds the engine's filtered rpm and load coefficient to its audio event on each call.
 * CheckParameters must resolve both parameter names when the event is created, and the ids it
 * stores are reused on every update.
 */
using Drasario.Core.Audio.FMOD;
using Drasario.Vehicle;
using FMOD.Studio;

namespace Drasario.Racing.Audio
{
    public class EngineSoundEvent : IVehicleSoundEvent
    {
        // PUBLIC

        public bool TryHandleEngineSound(EngineEventArgs eventArgs)
        {
            bool success = true;

            // Update rpm and load
            success &= EventHandler.TrySetParameterValue(_rpmEngineParameter.id, eventArgs.RpmFiltered);
            success &= EventHandler.TrySetParameterValue(_loadEngineParameter.id, eventArgs.LoadCoefficient);

            return success;
        }

        // PRIVATE

        protected override bool CheckParameters()
        {
            // Short-circuits: if rpm is not found, load is never looked up and creation reports
            // failure.
            return EventHandler.TryGetParameterDescription(RPM_PARAMETER_NAME, out _rpmEngineParameter) &&
                   EventHandler.TryGetParameterDescription(LOAD_PARAMETER_NAME, out _loadEngineParameter);
        }

        // FIELDS

        private const string RPM_PARAMETER_NAME = "rpm";
        private const string LOAD_PARAMETER_NAME = "load";
        
        private PARAMETER_DESCRIPTION _rpmEngineParameter;
        private PARAMETER_DESCRIPTION _loadEngineParameter;
    }
}
