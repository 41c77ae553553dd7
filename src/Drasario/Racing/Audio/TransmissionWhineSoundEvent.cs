/*
 * Drives a transmission whine FMOD event from engine data. CheckParameters must first resolve rpm,
 * load and velocity by name to cache their ids. TryHandleTransmissionSound then attempts all three
 * writes: filtered rpm, load coefficient and absolute speed in km/h.
 */
using Drasario.Vehicle;

namespace Drasario.Racing.Audio
{
    public class TransmissionWhineSoundEvent : IVehicleSoundEvent
    {
        private const string RPM_PARAMETER_NAME          = "rpm";
        private const string LOAD_PARAMETER_NAME = "load";
        private const string VELOCITY_PARAMETER_NAME = "velocity";
        
        private FMOD.Studio.PARAMETER_DESCRIPTION _rpmEngineParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _loadEngineParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _velocityParameter;
        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(RPM_PARAMETER_NAME, out _rpmEngineParameter) &&
                   EventHandler.TryGetParameterDescription(LOAD_PARAMETER_NAME, out _loadEngineParameter) &&
                   EventHandler.TryGetParameterDescription(VELOCITY_PARAMETER_NAME, out _velocityParameter);
        }
        

        public bool TryHandleTransmissionSound(EngineEventArgs eventArgs)
        {
            bool success = true;

            success &= EventHandler.TrySetParameterValue(_rpmEngineParameter.id, eventArgs.RpmFiltered);
            success &= EventHandler.TrySetParameterValue(_loadEngineParameter.id, eventArgs.LoadCoefficient);
            // No Abs is applied here because the argument already carries an absolute speed.
            success &= EventHandler.TrySetParameterValue(_velocityParameter.id, eventArgs.AbsVelocityInKmph);
            
            // This is true only if every one of the three writes succeeded.
            return  success;
        }
    }
}
