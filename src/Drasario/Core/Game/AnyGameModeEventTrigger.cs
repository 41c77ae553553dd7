/*
 * Listens to the four lifecycle events of GameModeManager: loading started, started, stopped and
 * unloading ended. When the game mode involved is in the eligible list, it invokes the matching
 * UnityEvent set in the Inspector. Loading and unloading notifications carry a GameModeInfo with
 * its type. Start and stop notifications carry an IGameMode, and the type comes from its
 * RuntimeData. Listeners are subscribed in OnEnable and removed in OnDisable, and every UnityEvent
 * is invoked through SafeFireEvent.
 */
namespace Drasario.Core.Game
{
    using Common;
    using UnityEngine;
    using UnityEngine.Events;

    [UseVisualElements]
    public sealed class AnyGameModeEventTrigger : MonoBehaviour
    {
        [SerializeField, Tooltip("Game modes this refers to")]
        private ProjectSpecificGameMode[] _eligibleGameModes = new ProjectSpecificGameMode[0];
        
        [Space]
        [SerializeField, Tooltip("Called just before starting to load a game mode's required scenes")]
        private UnityEvent _loadingStarted;
        [SerializeField, Tooltip("Called just after a game mode has been started")]
        private UnityEvent _started;
        [SerializeField, Tooltip("Called just after a game mode has been stopped")]
        private UnityEvent _stopped;
        [SerializeField, Tooltip("Called just after the game mode's unloading has ended")]
        private UnityEvent _unloadingEnded;

        private void OnEnable()
        {
            // If no manager exists yet when this component is enabled, nothing is subscribed. No
            // UnityEvents fire until the component is disabled and enabled again while a manager
            // exists.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
                GameModeManager.Instance.GameModeUnloadingEnded += OnGameModeUnloadingEnded;
            }
        }

        private void OnDisable()
        {
            // This uses the same guard as OnEnable: when no manager instance exists, unsubscribing
            // is skipped.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
                GameModeManager.Instance.GameModeUnloadingEnded -= OnGameModeUnloadingEnded;
            }
        }

        /// <summary>
        /// A null game mode, or one without runtime data, counts as not eligible, so its start or
        /// stop is ignored.
        /// </summary>
        private bool IsGameModeEligible(IGameMode gameMode)
        {
            if (gameMode?.RuntimeData == null)
            {
                return false;
            }

            return IsGameModeEligible(gameMode.RuntimeData.ModeType);
        }

        /// <summary>
        /// This is a linear search of the Inspector list. An empty list makes every mode
        /// ineligible, and duplicate entries change nothing.
        /// </summary>
        private bool IsGameModeEligible(ProjectSpecificGameMode gameModeType)
        {
            int eligibleModesCount = _eligibleGameModes.Length;
            for (int i = 0;  i < eligibleModesCount; i++)
            {
                if (_eligibleGameModes[i] == gameModeType)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Any exception thrown by a listener is caught and logged with this component as context,
        /// instead of propagating to whatever raised the game mode event. A null UnityEvent is
        /// skipped.
        /// </summary>
        private void SafeFireEvent(UnityEvent @event)
        {
            try
            {
                @event?.Invoke();
            }
            catch (System.Exception e)
            {
                IDrasarioLogger.LogError<CoreTags.GameMode>($"Exception occurred while invoking event in {nameof(AnyGameModeEventTrigger)}: {e}", this);
            }
        }
        
        private void OnGameModeLoadingStarted(GameModeInfo info)
        {
            if (!IsGameModeEligible(info.GameModeType))
            {
                return;
            }
            
            SafeFireEvent(_loadingStarted);
        }

        private void OnGameModeStarted(IGameMode gameMode)
        {
            if (!IsGameModeEligible(gameMode))
            {
                return;
            }
            
            SafeFireEvent(_started);
        }
        
        private void OnGameModeUnloadingEnded(GameModeInfo info)
        {
            if (!IsGameModeEligible(info.GameModeType))
            {
                return;
            }
            
            SafeFireEvent(_unloadingEnded);
        }
        
        private void OnGameModeStopped(IGameMode gameMode)
        {
            if (!IsGameModeEligible(gameMode))
            {
                return;
            }
            
            SafeFireEvent(_stopped);
        }
    }
}
