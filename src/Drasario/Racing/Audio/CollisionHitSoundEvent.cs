/*
 * Plays an impact sound when a vehicle hits something, sending the normal velocity in km/h and the
 * wall material to the audio event. Calls are ignored during rewind playback, for collisions that
 * are not impacts, and when the previous hit was too recent. Skipped calls still return true, so
 * false only means a parameter failed to update.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Physics.Dynamics;
using FMOD.Studio;
using UnityEngine;

namespace Drasario.Racing.Audio
{
    public class CollisionHitSoundEvent : IVehicleSoundEvent
    {
        // PUBLIC

        public bool TryHandleCollisionsSound(CollisionEventArgs eventArgs, float minTimeBetweenHitSound, CollisionMaterialSound wallMaterial)
        {
            if (!IsVehicleSoundEnabled)
            {
                return true;
            }
            
            if (eventArgs.CollisionType != CollisionType.Impact)
            {
                return true;
            }

            // Uses unscaled time, so the spacing holds whatever the time scale is. With the start
            // value of -1, a first hit at time 0 passes any minimum gap below 1 second.
            if (Time.unscaledTime - _lastTimeEvent < minTimeBetweenHitSound)
            {
                return true;
            }

            _lastTimeEvent = Time.unscaledTime;
            EventHandler.TryStartIfNotAlreadyStarted();
            
            bool success = true;
            success &= EventHandler.TrySetParameterValue(_normalVelocityParameter.id, eventArgs.NormalVelocityInKmph);
            success &= EventHandler.TrySetParameterValue(_wallMaterialParameter.id, wallMaterial?.MaterialEventId ?? WALL_MATERIAL_UNKNOWN_VALUE);

            return success;
        }
        
        // PRIVATE
        
        private float _lastTimeEvent = -1;
        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(NORMAL_VELOCITY_PARAMETER_NAME, out _normalVelocityParameter) &&
                   EventHandler.TryGetParameterDescription(WALL_MATERIAL_PARAMETER_NAME, out _wallMaterialParameter);
        }
        
        private const string NORMAL_VELOCITY_PARAMETER_NAME = "normalVelocity";
        private const string WALL_MATERIAL_PARAMETER_NAME = "wallMaterial";
        private const int WALL_MATERIAL_UNKNOWN_VALUE = -1;
        private PARAMETER_DESCRIPTION _normalVelocityParameter;
        private PARAMETER_DESCRIPTION _wallMaterialParameter;
    }
}
