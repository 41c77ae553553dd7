/*
 * Exposes restart, stop and jump-to-end commands for one serialized PlayableDirector. Each command
 * logs an error and returns if no director is assigned. The play overloads rebuild the graph
 * before rewinding to zero, and one of them first swaps in a new timeline asset. The stop and jump
 * commands evaluate at the target time before stopping, so bound objects are left showing the
 * start or end state.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Restarts a PlayableDirector from the beginning, stops it, or jumps it to its end.
    /// </summary>
    public class GCU3PlayableDirectorPlayer : MonoBehaviour
    {
        #region Serialized Proprties

        [SerializeField] private PlayableDirector _playableDirector;

        #endregion

        #region Public methods

        public void Play()
        {
            if (_playableDirector == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", "No PlayableDirector");
                return;
            }
            
            // Rebuilds the playable graph from the current asset, so the restart does not continue
            // from the graph's previous runtime state.
            _playableDirector.RebuildGraph();
            _playableDirector.time = 0;
            _playableDirector.Play();
        }

        public void Play(PlayableAsset playableAsset)
        {
            if (_playableDirector == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", "No PlayableDirector");
                return;
            }
            
            // The asset is assigned before RebuildGraph so the rebuilt graph comes from the new
            // timeline.
            _playableDirector.playableAsset = playableAsset;
            _playableDirector.RebuildGraph();
            _playableDirector.time = 0;
            _playableDirector.Play();
        }
        
        public void StopAndResetTime()
        {
            if (_playableDirector == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", "No PlayableDirector");
                return;
            }
            
            _playableDirector.time = 0;
            // Evaluate applies time 0 to the bound objects before Stop, so they show the start of
            // the timeline rather than wherever playback had reached.
            _playableDirector.Evaluate();
            _playableDirector.Stop();
        }

        public void ForceToEnd()
        {
            if (_playableDirector == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", "No PlayableDirector");
                return;
            }
            
            // The timeline's duration is its end, whatever its length.
            _playableDirector.time = _playableDirector.duration;
            // Evaluating before Stop leaves the bound objects in their final timeline state.
            _playableDirector.Evaluate();
            _playableDirector.Stop();
        }

        #endregion
    }
}
