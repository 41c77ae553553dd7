/*
 * Restarts the assigned director from time zero, then checks its state after each Task.Yield until
 * it is no longer playing. The wait then reports StageContinuation.Advance.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
    /// <summary>
    /// <see cref="IStageWaiter"/> implementation using a Unity natively-provided <see cref="PlayableDirector"/>.
    /// </summary>
    public sealed class PlayableDirectorStageWaiter : MonoBehaviour, IStageWaiter
    {
#pragma warning disable CS0649
        [SerializeField]
        private PlayableDirector _playableDirector;
#pragma warning restore CS0649

        /// <inheritdoc/>
        public bool ShouldSkipAfterWait => true;

        /// <inheritdoc/>
        public async Task<StageContinuation> WaitStageEnd(CancellationToken cancellationToken)
        {
            _playableDirector.time = 0;
            _playableDirector.Play();

            while (_playableDirector.state == PlayState.Playing)
            {
                await Task.Yield();

                // Cancellation ends the wait with the same Advance result and leaves the director
                // playing.
                if (cancellationToken.IsCancellationRequested)
                {
                    return StageContinuation.Advance;
                }
            }

            return StageContinuation.Advance;
        }
    }
}
