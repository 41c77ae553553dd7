/*
 * Shows the wrong-way warning with a delay and timeline animations. StartWrongWay waits
 * _timeBeforeAnim seconds of frame time, then enables the canvas and plays the open animation,
 * switching to the looping running animation once the open animation's duration has elapsed.
 * StopWrongWay plays the close animation and hides the canvas after it, or cancels the pending
 * wait if the canvas never appeared. _waitCoroutine is the one pending timer, and PlayAnim stops
 * it before starting another.
 */
using System.Collections;
using Drasario.Racing.Race.UI;
using UnityEngine;
using UnityEngine.Playables;
using Drasario.UI;

namespace Drasario.GCA.Race.UI
{
    public class GCU3UIRacerWrongWay : UIRacerWrongWay
    {
        /// <summary>
        /// Delay in seconds between the wrong-way start and the open animation; a quick turn back
        /// inside this time shows nothing.
        /// </summary>
        [SerializeField]
        float _timeBeforeAnim = 1f;
        [SerializeField]
        private Canvas _rootCanvas;

        [SerializeField] 
        private PlayableDirector _director;
        [SerializeField]
        private PlayableAsset _openAnim;
        [SerializeField]
        private PlayableAsset _runningAnim;
        [SerializeField]
        private PlayableAsset _closeAnim;

        private Coroutine _waitCoroutine;

        /// <summary>
        /// Hidden at start so the canvas only appears once the delay has passed.
        /// </summary>
        protected void Start()
        {
            _rootCanvas.enabled = false;
        }

        protected override void OnDestroy()
        {
            if (_waitCoroutine != null)
            {
                StopCoroutine(_waitCoroutine);
                _waitCoroutine = null;
            }
            base.OnDestroy();
        }

        protected override void StartWrongWay()
        {
            base.StartWrongWay();
            _waitCoroutine = StartCoroutine(WaitSeconds(_timeBeforeAnim, StartAnim));
        }

        private void StartAnim()
        {

            _rootCanvas.enabled = true;
            PlayAnim(_openAnim, DirectorWrapMode.None, OpenAnimPlayed);
        }

        private void OpenAnimPlayed()
        {
           PlayAnim(_runningAnim, DirectorWrapMode.Loop);
        }

        protected override void StopWrongWay()
        {
            base.StopWrongWay();

            // An enabled canvas means the warning is visible, so it closes with an animation;
            // otherwise only the delay timer is cancelled.
            if (_rootCanvas.enabled)
            {
                PlayAnim(_closeAnim, DirectorWrapMode.None, CloseAnimPlayed);
            }
            else if (_waitCoroutine != null)
            {
                StopCoroutine(_waitCoroutine);
            }
        }

        private void CloseAnimPlayed()
        {
            _rootCanvas.enabled = false;
        }

        #region Animation helpers

        private void PlayAnim(PlayableAsset anim, DirectorWrapMode wrapMode, System.Action playedCallback = null)
        {
            // Ends any pending delay or end-of-animation callback so it cannot fire over the new
            // animation.
            if (_waitCoroutine != null)
            {
                StopCoroutine(_waitCoroutine);
            }

            _director.Stop();
            _director.time = 0;
            _director.playableAsset = anim;
            _director.extrapolationMode = wrapMode;
            _director.Play();
            if (playedCallback != null)
            {
                // The callback is timed from the asset's duration with frame time, not from a
                // director event.
                _waitCoroutine = StartCoroutine(WaitSeconds((float)anim.duration, playedCallback));
            }
        }
        private IEnumerator WaitSeconds(float seconds, System.Action playedCallback)
        {
            float time = seconds;
            while (time > 0)
            {
                time -= Time.deltaTime;
                yield return null;
            }

            playedCallback?.Invoke();
        }

        #endregion
    }
}
