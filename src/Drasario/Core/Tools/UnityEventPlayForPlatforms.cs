/*
 * On enable, invokes one of two UnityEvents depending on whether the platform found by
 * PlatformManager is listed in _platformsArray. With _playOnce set, only the first enable plays.
 * An empty array always picks _onOtherPlatform.
 */
using Drasario.Core.Platforms;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem.Utilities;

namespace Drasario.Core.Tools
{
    public class UnityEventPlayForPlatforms : MonoBehaviour
    {
        [SerializeField]
        private Platform[] _platformsArray = new Platform[0];

        [SerializeField]
        private UnityEvent _onCorrectPlatform = new UnityEvent();
        [SerializeField]
        private UnityEvent _onOtherPlatform = new UnityEvent();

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

            if (IsOnCorrectPlatform())
            {
                _onCorrectPlatform?.Invoke();
            }
            else
            {
                _onOtherPlatform?.Invoke();
            }
        }

        private bool IsOnCorrectPlatform()
        {
            // Looked up at each play, and PlatformManager.Instance must exist when the component
            // is enabled.
            var currentPlatformType = PlatformManager.Instance.FindCurrentPlatform();
            for (int i = 0, iCount = _platformsArray.Length; i < iCount; i++)
            {
                if (_platformsArray[i] == currentPlatformType)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
