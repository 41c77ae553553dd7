/*
 * Plays its timeline from the start when shown and hides itself when playback stops. The stopped
 * handler is attached in Show and removed in Hide, so each showing has one subscription.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public class TimelineSkippableMenu : IEdgeBarsMenu<TimelineSkippableMenuContext>
    {
        [SerializeField] private PlayableDirector _playableDirector;

        public override void Show()
        {
            base.Show();

            _playableDirector.stopped += OnPlayableStopped;
            _playableDirector.time = 0;
            _playableDirector.Play();
        }

        public override void Hide()
        {
            _playableDirector.stopped -= OnPlayableStopped;

            base.Hide();
        }

        private void OnPlayableStopped(PlayableDirector playableDirector)
        {
            Hide();
        }
    }
}
