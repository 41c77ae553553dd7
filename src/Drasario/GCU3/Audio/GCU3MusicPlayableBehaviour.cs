/*
 * Timeline playable that plays one music event on a layer when its clip plays, then stops that
 * layer when the clip pauses. The manager is resolved once, at construction, and every action
 * needs play mode and an existing manager. Parameters are applied only when the play counts as
 * played. _lastPlayResult links the pause to an earlier play.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using FMODUnity;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Specific version of the <see cref="PlayableBehaviour"/> handling music events. It leverages the <see cref="GCU3MusicPlayableAsset"/> for defining the events. 
    /// </summary>
    [Serializable]
    public class GCU3MusicPlayableBehaviour : PlayableBehaviour
    {
        #region Constructor

        public GCU3MusicPlayableBehaviour() : base()
        {
            // Resolved only here, so a manager created after this playable is never used.
            _musicManager = GCU3MusicManager.TryGetInstance;
        }

        public GCU3MusicPlayableBehaviour(in EventReference @event, byte layer, Drasario.Core.Audio.FMOD.FMODParametersApplier parametersApplier) : this()
        {
            _event = @event;
            _layer = layer;
            _parametersApplier = parametersApplier;
        }

        #endregion

        #region Private fields

        private EventReference _event;
        private byte _layer;
        private Drasario.Core.Audio.FMOD.FMODParametersApplier _parametersApplier;
        private GCU3MusicManager _musicManager = null;

        #endregion

        #region Runtime Fields

        private GCU3MusicManager.PlayResult? _lastPlayResult;

        #endregion

        #region Behaviour

        public override void OnPlayableDestroy(Playable playable)
        {
            _parametersApplier = null;
            _musicManager = null;
            base.OnPlayableDestroy(playable);
        }

        public override void OnBehaviourPlay(Playable playable, FrameData info)
        {
            if (Application.isPlaying && _musicManager != null)
            {
                _lastPlayResult = _musicManager.TryPlayMusic(_layer, _event);
                // TryPlayMusic stores the layer with null parameters, so they are reapplied here.
                // For ALREADY_PLAYING on the top layer the entry is unchanged, and the call simply
                // writes the same parameters again.
                if (_parametersApplier != null && _lastPlayResult.Value.Played())
                {
                    _musicManager.SetMusicParameters(_layer, _parametersApplier);
                }
            }
        }

        public override void OnBehaviourPause(Playable playable, FrameData info)
        {
            // Without a recorded play result, there is nothing to undo for this pause.
            if(!_lastPlayResult.HasValue)
            {
                return;
            }

            if (Application.isPlaying && _musicManager != null)
            {
                var checkEventGUID = _musicManager.GetLayerMusicGUID(_layer);
                // Stops only while the layer still holds this clip's event, so music that
                // something else has put on the layer meanwhile is left playing.
                if (checkEventGUID == _event.Guid)
                {
                    _musicManager.TryStopMusic(_layer);
                }
            }

            // Cleared even outside play mode, so a later pause does nothing until the next play.
            _lastPlayResult = null;
        }

        #endregion
    }
}
