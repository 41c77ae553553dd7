using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// A playlist with a current clip index that advances in order or at random.
    /// </summary>
    public class MusicContainer
    {
        private List<AudioClip> _audioClips = new List<AudioClip>();
        public List<AudioClip> AudioClips => _audioClips;

        private AudioMixerGroup _audioMixerGroup;
        public AudioMixerGroup AudioMixerGroup => _audioMixerGroup;

        private bool _shouldLoop;
        public bool ShouldLoop => _shouldLoop;

        private bool _chooseRandom;

        private float _clipStopTime;
        public float ClipStopTime
        {
            get { return _clipStopTime; }
            set { _clipStopTime = value; }
        }

        private int _currentClipIndex;
        public int CurrentClipIndex => _currentClipIndex;

        public MusicContainer(List<AudioClip> audioClips, AudioMixerGroup audioMixerGroup, bool shouldLoop, bool chooseRandom)
        {
            _audioClips = audioClips;
            _audioMixerGroup = audioMixerGroup;
            _shouldLoop = shouldLoop;
            _chooseRandom = chooseRandom;

            // int.MaxValue marks that no clip has been chosen yet, so the random pick can use
            // every clip.
            _currentClipIndex = SelectNextClipIndex(int.MaxValue);
        }

        public void SelectNewClip()
        {
            _currentClipIndex = SelectNextClipIndex(_currentClipIndex);
        }

        private int SelectNextClipIndex(int actualClipIndex)
        {
            var newClipIndex = actualClipIndex;
            
            if (_chooseRandom)
            {
                // After the first pick, one index less is drawn and the index is shifted up past
                // the current one, so with several clips the same clip never plays twice in a row.
                // Example: 4 clips, current 1, a draw of 1 gives 2.
                var clipCountForRandom = actualClipIndex != int.MaxValue ? _audioClips.Count - 1 : _audioClips.Count;
                
                // Use -1 as the maximum value because Random.Range is exclusive
                newClipIndex = Random.Range(0, clipCountForRandom);

                if (newClipIndex >= actualClipIndex && _audioClips.Count > 1)
                {
                    newClipIndex += 1;
                }
            }
            else
            {
                // Wraps round to 0 after the last clip. With an empty list this divides by zero.
                newClipIndex = actualClipIndex != int.MaxValue ? (actualClipIndex + 1) % _audioClips.Count : 0;
            }

            return newClipIndex;
        }

        public AudioClip GetCurrentAudioClip()
        {
            // Returns null when the index is out of range, for example with an empty list.
            return _currentClipIndex < _audioClips.Count ? _audioClips[_currentClipIndex] : null;
        }
    }
}
