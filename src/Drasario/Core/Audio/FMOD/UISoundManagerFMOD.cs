/*
 * Plays UI sounds by action. An inspector list maps each UISoundAction to an event, and the
 * manager keeps one FMODEventHandler per action, created on first use. Each play stops the
 * previous sound with a fade-out and then starts it again.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.Audio.FMOD
{
    [Serializable]
    public class UISoundActionFMODParameter
    {
        [SerializeField]
        private UISoundAction _soundAction;
        [SerializeField]
        private FMODUnity.EventReference _eventRef;

        public UISoundAction SoundAction => _soundAction;
        public FMODUnity.EventReference EventRef => _eventRef;
    }

    public class UISoundManagerFMOD : Singleton<UISoundManagerFMOD>
    {
        [SerializeField]
        private List<UISoundActionFMODParameter> _uiSoundActionsParameters = new List<UISoundActionFMODParameter>();

        /// <summary>
        /// Cached per action, including actions with no parameter, whose handler stays invalid.
        /// </summary>
        private Dictionary<UISoundAction, FMODEventHandler> _uiSoundActionsHandlers = new Dictionary<UISoundAction, FMODEventHandler>();

        public void PlayUIAction(UISoundAction soundAction)
        {
            IDrasarioLogger.LogDebug<CoreTags.Audio>($"{nameof(PlayUIAction)} is being called for {nameof(UISoundAction)}.{soundAction}");
            FMODEventHandler eventHandler = RetrieveOrCreateFMODEventHandler(soundAction);
            // On an invalid handler both calls do nothing and return false, so an action that is
            // not configured plays no sound.
            eventHandler.TryStopIfNotAlreadyStopped(STOP_MODE.ALLOWFADEOUT);
            eventHandler.TryStart();
        }

        private FMODEventHandler RetrieveOrCreateFMODEventHandler(UISoundAction uISoundAction)
        {
            if (_uiSoundActionsHandlers.TryGetValue(uISoundAction, out FMODEventHandler eventHandler))
            {
                return eventHandler;
            }

            eventHandler = new FMODEventHandler();

            // Cached before the lookup, so a missing parameter logs its error only once and later
            // calls reuse the invalid handler.
            _uiSoundActionsHandlers.Add(uISoundAction, eventHandler);

            // If an action appears more than once, the first matching entry wins.
            UISoundActionFMODParameter param = _uiSoundActionsParameters.Find((a) => a.SoundAction == uISoundAction);
            if (param != null)
            {
                // With no transform, the instance is not attached to any object.
                eventHandler.TryCreateInstance(param.EventRef, null);
            }
            else
            {
                IDrasarioLogger.LogError<CoreTags.Audio>($"There is no parameter for requested {nameof(UISoundAction)}.{uISoundAction}.\nMake sure it's setup in {this}.", this);
            }

            return eventHandler;
        }
    }
}
