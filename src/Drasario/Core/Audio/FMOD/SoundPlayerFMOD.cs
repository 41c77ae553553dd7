/*
 * Inspector component that plays or stops one event path through the AudioManagerFMOD singleton,
 * optionally stopping the current play first.
 */
using Drasario.Common;
using FMOD.Studio;
using UnityEngine;

namespace Drasario.Core.Audio.FMOD
{
    [UseVisualElements]
    public class SoundPlayerFMOD : MonoBehaviour
    {
        [SerializeField, SoundRef]
        private string _soundRef = string.Empty;
        [SerializeField]
        private bool _stopLastSoundAtNewPlay;
        [SerializeField]
        private STOP_MODE _stopMode;

        public void PlaySound()
        {
            if (_stopLastSoundAtNewPlay)
            {
                if (AudioManagerFMOD.Instance.IsSoundPlaying(_soundRef))
                {
                    // Uses the default fade-out mode, not _stopMode; the fading instance is then
                    // STOPPING, a state that the PlaySound call below restarts.
                    AudioManagerFMOD.Instance.StopSound(_soundRef);
                }
            }
            
            AudioManagerFMOD.Instance.PlaySound(_soundRef);
        }

        public void StopSound()
        {
            AudioManagerFMOD.Instance.StopSound(_soundRef, _stopMode);
        }
    }
}
