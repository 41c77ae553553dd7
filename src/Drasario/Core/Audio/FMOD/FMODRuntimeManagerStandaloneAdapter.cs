/*
 * Pauses and resumes all FMOD audio as a desktop application loses and regains focus, and
 * deactivates its own object on other platforms.
 */
using UnityEngine;
using FMODUnity;

namespace Drasario.Core.Audio.FMOD
{
    public class FMODRuntimeManagerStandaloneAdapter : MonoBehaviour
    {
        private const Platforms.DevicePlatform STANDALONE_PLATFORMS = 
            Platforms.DevicePlatform.OSXEditor | 
            Platforms.DevicePlatform.OSXPlayer | 
            Platforms.DevicePlatform.WindowsPlayer | 
            Platforms.DevicePlatform.WindowsEditor;

        private void Awake()
        {
            // Once the object is inactive, this component no longer receives focus callbacks.
            if (!Platforms.DeviceHelper.MatchPlatform(STANDALONE_PLATFORMS))
            {
                gameObject.SetActive(false);
            }
        }

        private void OnApplicationFocus(bool focusStatus)
        {
            ToggleAudio(focusStatus);
        }

        private void ToggleAudio(bool enable)
        {
            // Ignored until FMOD is initialized; besides pausing events, the core mixer is
            // suspended on focus loss and resumed on regain.
            if (RuntimeManager.IsInitialized)
            {
                var pause = !enable;
                RuntimeManager.PauseAllEvents(pause);
                if (pause)
                    RuntimeManager.CoreSystem.mixerSuspend();
                else
                    RuntimeManager.CoreSystem.mixerResume();
            }
        }
    }
}
