/*
 * On enable, invokes one of two UnityEvents depending on whether GameModeManager's current game
 * mode is listed in _gameModesArray. With _playOnce set, only the first enable plays. An empty
 * array always picks _onOtherGameMode.
 */
using UnityEngine;
using UnityEngine.Events;
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Core.Tools
{
    [UseVisualElements]
    public class UnityEventPlayForGameMode : MonoBehaviour
    {
        [SerializeField]
        private ProjectSpecificGameMode[] _gameModesArray = new ProjectSpecificGameMode[0];

        [SerializeField]
        private UnityEvent _onCorrectGameMode = new UnityEvent();
        [SerializeField]
        private UnityEvent _onOtherGameMode = new UnityEvent();

        [SerializeField]
        private bool _playOnce = true;

        private bool _played;

        private void OnEnable()
        {
            if (_playOnce)
            {
                if (_played)
                {
                    return;
                }
            }
            // Set whether or not _playOnce is on, so enabling _playOnce later stops further plays.
            _played = true;

            if (IsInCorrectGameMode())
            {
                _onCorrectGameMode?.Invoke();
            }
            else
            {
                _onOtherGameMode?.Invoke();
            }
        }

        private bool IsInCorrectGameMode()
        {
            // Read at each play, so the choice follows the game mode at that moment.
            // GameModeManager.Instance must exist when the component is enabled.
            var currentGameMode = GameModeManager.Instance.CurrentGameModeInfo.GameModeType;
            for (int i = 0, iCount = _gameModesArray.Length; i < iCount; i++)
            {
                if (_gameModesArray[i] == currentGameMode)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
