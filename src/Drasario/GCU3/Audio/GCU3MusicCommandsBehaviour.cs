/*
 * Timeline playable that runs the music commands configured on a clip: one when the clip starts
 * playing and one when it pauses. The music manager is looked up once, at construction. If none
 * exists then, both callbacks do nothing. Commands run only in play mode, and their boolean
 * results are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Specific version of the <see cref="PlayableBehaviour"/> handling music events. It leverages the <see cref="GCU3MusicCommandsAsset"/> for defining the events. 
    /// </summary>
    [Serializable]
    public class GCU3MusicCommandsBehaviour : PlayableBehaviour
    {
        #region Constructor

        public GCU3MusicCommandsBehaviour() : base()
        {
            // Resolved at creation and never refreshed, so a manager created later is not seen by
            // this playable.
            _musicManager = GCU3MusicManager.TryGetInstance;
        }

        public GCU3MusicCommandsBehaviour(GCU3MusicCommandsAsset.IMusicCommand actionAtPlay, GCU3MusicCommandsAsset.IMusicCommand actionAtPause) : this()
        {
            _actionAtPlay = actionAtPlay;
            _actionAtPause = actionAtPause;
        }

        #endregion

        #region Private fields

        private GCU3MusicCommandsAsset.IMusicCommand _actionAtPlay;
        private GCU3MusicCommandsAsset.IMusicCommand _actionAtPause;
        private GCU3MusicManager _musicManager = null;

        #endregion

        #region Behaviour

        public override void OnPlayableDestroy(Playable playable)
        {
            // References are dropped so that the destroyed playable holds neither the commands nor
            // the manager.
            _actionAtPlay = null;
            _actionAtPause = null;
            _musicManager = null;
            base.OnPlayableDestroy(playable);
        }

        public override void OnBehaviourPlay(Playable playable, FrameData info)
        {
            // Application.isPlaying keeps edit-mode timeline scrubbing from driving the music.
            if (Application.isPlaying && _musicManager != null)
            {
                _actionAtPlay?.Do(_musicManager);
            }
        }

        public override void OnBehaviourPause(Playable playable, FrameData info)
        {
            if (Application.isPlaying && _musicManager != null)
            {
                _actionAtPause?.Do(_musicManager);
            }
        }

        #endregion
    }
}
