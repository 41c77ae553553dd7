/*
 * Plays a whoosh sound through FMOD when an actor first enters the triggers. Start creates one
 * event instance, sets its type parameter from the inspector value and attaches it to this object.
 * Entries start the sound, final exits stop it with the chosen stop mode, and OnDestroy stops it
 * immediately and releases it.
 */
using Drasario.Core.Audio.FMOD;
using Drasario.Game.Actor;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Generic Event to trigger a whoosh sfx
    /// </summary>
    public sealed class WhooshGenericTriggerEvent : IGenericTriggerEvent
    {
        [SerializeField, Header("Whoosh")]
        private EventReference _whooshEventRef;
        [SerializeField]
        private WhooshType _whooshType = WhooshType.Small;
        /// <summary>
        /// Used only when an actor's last exit stops the sound; destruction always stops
        /// immediately.
        /// </summary>
        [SerializeField]
        private STOP_MODE _stopMode = STOP_MODE.ALLOWFADEOUT;

        /// <summary>
        /// Has a value from Start until OnDestroy releases the instance; the callbacks do nothing
        /// without it.
        /// </summary>
        private EventInstance? _eventInstance;
        
        // Specific -------------------------------------------------

        private const string WHOOSH_TYPE_PARAMETER_NAME = "type";
        /// <summary>
        /// The numeric values are written as the FMOD parameter; for example, Medium sets it to 2.
        /// </summary>
        private enum WhooshType
        {
            None = 0,
            Small = 1,
            Medium = 2,
            Huge = 3
        }

        // MonoBehaviour --------------------------------------------

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if(_eventInstance.HasValue)
            {
                // Stop the event immediately
                _eventInstance.Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _eventInstance.Value.release();
                _eventInstance = null;
            }
        }

        // IGenericTriggerEvent -------------------------------------

        protected override void Start()
        {
            base.Start();
            _eventInstance = RuntimeManager.CreateInstance(_whooshEventRef);
            
            // Set the parameter value
            FMOD.Studio.EventDescription eventDescription;
            FMOD.Studio.PARAMETER_DESCRIPTION paramDescription;
            // If the event has no parameter with this name, the type parameter is not set.
            if(_eventInstance.Value.getDescription(out eventDescription) == FMOD.RESULT.OK &&
               eventDescription.getParameterDescriptionByName(WHOOSH_TYPE_PARAMETER_NAME, out paramDescription) == FMOD.RESULT.OK)
            {
                _eventInstance.Value.setParameterByID(paramDescription.id, (byte)_whooshType);
            }

            // Attach so that it follows this object
            RuntimeManager.AttachInstanceToGameObject(_eventInstance.Value, gameObject.transform, null);
        }

        protected override void _OnTriggerEnter(IActor actor)
        {
            if (_eventInstance.HasValue)
            {
                // The same instance is started for each newly entering actor.
                _eventInstance.Value.start();
            }
        }

        protected override void _OnTriggerExit(IActor actor)
        {
            if (_eventInstance.HasValue)
            {
                _eventInstance.Value.stop(_stopMode);
            }
        }
    }
}
