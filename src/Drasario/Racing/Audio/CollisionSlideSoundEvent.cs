/*
 * Drives a looping scrape sound while a vehicle slides along a surface. The first friction contact
 * that starts the event becomes the reference, and contacts that differ from it are ignored until
 * its exit arrives. Each friction frame unpauses the event and updates the tangential velocity and
 * wall material, at most once per frame. An exit starts a coroutine on the audio manager that
 * pauses the sound five frames later, and a new successful friction update cancels that coroutine
 * so the sound carries on.
 */
using System.Collections;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Physics.Dynamics;
using FMOD.Studio;
using UnityEngine;

namespace Drasario.Racing.Audio
{
    public class CollisionSlideSoundEvent : IVehicleSoundEvent
    {
        // PUBLIC

        public bool TryHandleCollisionsSound(CollisionEventArgs eventArgs, CollisionMaterialSound wallMaterial)
        {
            bool success = true;

            // While the game is paused, contacts are not processed at all, so no exit can schedule
            // a pause during that time.
            if (TrueSingleton<PauseManager>.Instance.IsPaused)
            {
                return true;
            }
            
            if (!IsVehicleSoundEnabled)
            {
                return true;
            }

            // Only the reference contact can pass here. With no reference, any contact can pass,
            // including an exit.
            if (_referenceEventArgs.HasValue && !eventArgs.Equals(_referenceEventArgs.Value))
            {
                return true;
            }

            if (eventArgs.CollisionType == CollisionType.Exit)
            {
                HandleExitCollision();
                return true;
            }
            
            if (eventArgs.CollisionType != CollisionType.Friction)
            {
                return true;
            }

            // Guards against several friction reports in one frame, so parameters are set at most
            // once per frame.
            if (Time.frameCount == _lastFrameEvent)
            {
                return true;
            }

            _lastFrameEvent = Time.frameCount;
            
            // The current contact is stored as the reference only when this call reports true, so
            // a sound that is already running keeps its first contact.
            bool instanceCreated = EventHandler.TryStartIfNotAlreadyStarted();
            EventHandler.TrySetPausedState(false);
            if (instanceCreated)
            {
                _referenceEventArgs = eventArgs;
            }

            success &= EventHandler.TrySetParameterValue(_tangentialVelocityParameter.id, eventArgs.TangentialVelocityInKmph);
            success &= EventHandler.TrySetParameterValue(_wallMaterialParameter.id, wallMaterial?.MaterialEventId ?? WALL_MATERIAL_UNKNOWN_VALUE);

            // A successful update cancels a pending delayed pause left by a recent exit.
            if (success && _stopSoundCoroutine != null)
            {
                BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.StopCoroutine(_stopSoundCoroutine);
                _stopSoundCoroutine = null;
            }

            return success;
        }
        
        // Make sure the sound is paused before releasing the event.
        public override void Delete()
        {
            // The event is paused before the coroutine is stopped and the handler is released. The
            // coroutine is only stopped when the audio manager still exists.
            EventHandler.TrySetPausedState(true);
            if (_stopSoundCoroutine != null)
            {
                if (BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.HasInstance)
                {
                    BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.StopCoroutine(_stopSoundCoroutine);
                }

                _stopSoundCoroutine = null;
            }
            base.Delete();
        }
        
        // PRIVATE

        private int _lastFrameEvent = -1;
        private Coroutine _stopSoundCoroutine;
        
        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(TANGENTIAL_VELOCITY_PARAMETER_NAME, out _tangentialVelocityParameter) &&
                   EventHandler.TryGetParameterDescription(WALL_MATERIAL_PARAMETER_NAME, out _wallMaterialParameter);
        }
        
        private void HandleExitCollision()
        {
            // Clearing the reference lets the next contact of any kind become the new one. A
            // second exit while a pause is still pending does nothing.
            if (_stopSoundCoroutine == null)
            {
                _referenceEventArgs = null;
                if (BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance != null)
                {
                    _stopSoundCoroutine = BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.StartCoroutine(ReleaseCollisionSound());
                }
            }
        }

        // The sound is ending when we exit the contact, we have to wait a
        // few frame before to pause the sound
        private IEnumerator ReleaseCollisionSound()
        {
            int waitFrames = 5;
            while (waitFrames > 0)
            {
                --waitFrames;
                yield return null;
            }

            // Check if not null in case of on game paused in the middle de the fading
            EventHandler?.TrySetPausedState(true);
            _stopSoundCoroutine = null;
        }

        public override void OnGameResumed()
        {
            // Keep the sound paused on resume, it restarts on the next sliding contact.
            EventHandler?.TrySetPausedState(true);
        }

        private const string TANGENTIAL_VELOCITY_PARAMETER_NAME = "tangentialVelocity";
        private const string WALL_MATERIAL_PARAMETER_NAME = "wallMaterial";
        private const int WALL_MATERIAL_UNKNOWN_VALUE = -1;
        private PARAMETER_DESCRIPTION _tangentialVelocityParameter;
        private PARAMETER_DESCRIPTION _wallMaterialParameter;
        private CollisionEventArgs? _referenceEventArgs;
    }
}
