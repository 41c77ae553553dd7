/*
 * Applies a quality tag chosen per game mode. When the game mode manager reports that a mode has
 * started loading, the controller looks up the tag configured for that mode. It passes that tag to
 * the handler the quality manager supplied through Register. If the new mode has no configured
 * tag, the last tag this controller applied is cleared through the same handler. Load events that
 * arrive before Register has supplied a handler are ignored.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Common.Quality.Debug;
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Core.Quality
{
    [UseVisualElements]
    public class GameModeQualityController : QualityController
    {
        [SerializeField] private List<ProjectSpecificGameModeQualityTag> _gameModesQualityTags =
            new List<ProjectSpecificGameModeQualityTag>();

        private QualityManager.TagToggledEventHandler _tagToggledEventHandler;
        /// <summary>
        /// Remembers the last tag sent so that it can be cleared later. It is set only after a
        /// valid tag has been invoked.
        /// </summary>
        private ContextualTag _lastAppropriateTag;

        [System.Serializable]
        public class ProjectSpecificGameModeQualityTag
        {
            [SerializeField] private ProjectSpecificGameMode _gameMode = ProjectSpecificGameMode.None;
            public ProjectSpecificGameMode GameMode => _gameMode;
            [SerializeField] private ContextualTag _tag = new ContextualTag();
            public ContextualTag Tag => _tag;
        }
        
        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            _tagToggledEventHandler = tagToggledEventHandler;
        }

        private void OnEnable()
        {
            // Subscribes only if the manager already exists when this component is enabled.
            if (GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;
            }
        }

        private void OnDisable()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
            }
        }

        private void OnDestroy()
        {
            _tagToggledEventHandler = null;
        }

        private ContextualTag GetAppropriateTag(ProjectSpecificGameMode specificGameMode)
        {
            // The first match wins, so any later entries for the same mode are never used. Null
            // means the mode has no entry.
            for (int i = 0; i < _gameModesQualityTags.Count; i++)
            {
                if (_gameModesQualityTags[i].GameMode == specificGameMode)
                {
                    return _gameModesQualityTags[i].Tag;
                }
            }

            return null;
        }

        private void OnGameModeLoadingStarted(GameModeInfo startingGameModeInfo)
        {
            if (_tagToggledEventHandler != null && startingGameModeInfo != null)
            {
                ContextualTag appropriateTag = GetAppropriateTag(startingGameModeInfo.GameModeType);
                if (appropriateTag == null)
                {
                    TryClearLastTag();
                    return;
                }

                if (appropriateTag.IsValid())
                {
                    _tagToggledEventHandler.Invoke(appropriateTag, this);
                    _lastAppropriateTag = appropriateTag;
                }
                else
                {
                    // An invalid tag is logged and skipped. The previously applied tag is neither
                    // cleared nor replaced.
                    QualityManagerLogger.Log(
                        $"Found an appropriate Tag, but it is not valid. Please check how {this} is setup.",
                        LogType.Warning, this);
                }
            }
        }

        private void TryClearLastTag()
        {
            if (_lastAppropriateTag == null)
            {
                return;
            }
            
            // ClearTag builds a clearing tag for the remembered tag's TagSet. The memory is then
            // dropped, so a second untagged mode in a row sends nothing.
            _tagToggledEventHandler.Invoke(ContextualTag.ClearTag(_lastAppropriateTag.TagSet), this);
            _lastAppropriateTag = null;
        }
    }
}
