using Drasario.Common;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
	public sealed class GoTextUI : MonoBehaviour, IPausable
	{
		[SerializeField]
		private PlayableDirector _playableDirector;

		[SerializeField]
		private CanvasGroup _goTextCanvasGroup;

		[SerializeField]
		private UnityEvent _onAnimationEnded;

		private bool _playRequested;

		private void Awake()
		{
			if (_goTextCanvasGroup != null)
			{
				_goTextCanvasGroup.alpha = 0f;
			}
			// Subscribed without a null check, unlike the other director uses, so the director
			// must be assigned.
			_playableDirector.stopped += OnAnimationEnded;
		}

		private void OnEnable()
		{
			// Replays at most once, however many requests arrived while the object was inactive.
			if(_playRequested)
			{
				_playRequested = false;
				_playableDirector?.Play();
			}
		}

		private void OnDisable()
		{
			// Alpha is reset so a half-played animation is not left visible when the object is
			// re-enabled.
			if (_goTextCanvasGroup != null)
			{
				_goTextCanvasGroup.alpha = 0f;
			}
		}

		public void PlayGoTextAnimation()
		{
			if(!gameObject.activeInHierarchy)
			{
				// The "Go" message is played on every event so disable events can trigger it too.
				// It is quite usefull to ensure the animation is played only once while in a disabled UI state.
				// Plus, the animation will not trigger while not focusable, which is also usefull.
				_playRequested = true;
				return;
			}
			if (_playableDirector != null)
			{
				_playableDirector.Play();
			}
		}

		private void OnAnimationEnded(PlayableDirector playableDirector)
		{
			// Fires whenever the director stops, including a Stop call, not only at the natural
			// end of the animation.
			_onAnimationEnded.Invoke();
		}

		public void OnGamePaused()
		{
			if(_playableDirector != null)
			{
				_playableDirector.Pause();
			}
		}

		public void OnGameResumed()
		{
			if(_playableDirector != null)
			{
				_playableDirector.Resume();
			}
		}
	}
}
