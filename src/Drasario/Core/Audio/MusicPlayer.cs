/*
 * Plays a serialized playlist through the shared music stack while this component is enabled,
 * pushing it on enable and popping that same playlist on disable.
 */
using Drasario.Core.Game;
using Drasario.Core.Maths;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.Core.Audio
{
    public class MusicPlayer : MonoBehaviour
    {
        [SerializeField] private MusicPlaylist _playlist = new MusicPlaylist();

        [SerializeField] private AudioMixerGroup _mixer = null;

        private bool _playing = false;

        private void OnEnable()
        {
            // False for an empty playlist, so nothing is popped later.
            _playing = MusicManager.Instance.PushPlaylist(_playlist, _mixer);
        }

        private void OnDisable()
        {
            if(_playing)
            {
                // Pops this player's own playlist, even when another player pushed one above it.
                MusicManager.Instance.PopPlaylist(_playlist);
                _playing = false;
            }
        }
    }
}
