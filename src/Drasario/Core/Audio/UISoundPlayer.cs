using Drasario.Core.Events;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.Core.Audio
{
	/// <summary>
	/// A behaviour that holds a list of UISoundEvent, listens for each one of them and play the needed UISoundAction when the unity event in raised.
	/// This sounds plays via the UISoundManager.
	/// </summary>
	public class UISoundPlayer : MonoBehaviour
	{
		[SerializeField] private List<UISoundPlayerParameter> _parameters = new List<UISoundPlayerParameter>();
		[SerializeField] private AudioClip _customAudioClip = null;
		[SerializeField] private UISoundAction _customSoundAction = UISoundAction.None;

		public List<UISoundPlayerParameter> Parameters => _parameters;

		private Coroutine _delayedPlayCoroutine = null;
		/// <summary>
		/// The initial -1 lets Select events through until the first enable records a frame.
		/// </summary>
		private int _frameCountAtEnable = -1;

		public static UISoundPlayer GetUISoundPlayer(GameObject gameObject)
		{
			return gameObject.GetComponent<UISoundPlayer>();
		}

		private void OnUnityEventTriggered(EventTriggerType eventType, UISoundAction soundAction)
		{
			if (UISoundManager.HasInstance)
			{
				// BEWARE: OnEnable also trigger the event 'Select' so we have to handle this, just in case we're in this particular case !
				if (eventType != EventTriggerType.Select || Time.frameCount > _frameCountAtEnable)
				{
					UISoundManager.Instance.PlayUIAction(soundAction);
				}
			}
		}

		private void Awake()
		{
			ConnectPlayerToUnityEvents();
		}

		private void OnDestroy()
		{
			if (_delayedPlayCoroutine != null)
			{
				StopCoroutine(_delayedPlayCoroutine);
				_delayedPlayCoroutine = null;
			}
		}

		/// <summary>
		/// Will immediatly play the given audio clip parameter
		/// </summary>
		/// <param name="customAudioClipToPlay"></param>
		public void PlayCustomSound(AudioClip customAudioClipToPlay)
		{
			if (customAudioClipToPlay != null && UISoundManager.HasInstance)
			{
				UISoundManager.Instance.PlayUISound(customAudioClipToPlay);
			}
		}

		/// <summary>
		/// Will immediatly play a ui sound action parameter
		/// </summary>
		/// <param name="soundAction"></param>
		public void PlayCustomSound(UISoundAction soundAction)
		{
			if (soundAction != UISoundAction.None)
			{
				// Unlike the clip overload, this does not check UISoundManager.HasInstance first.
				UISoundManager.Instance.PlayUIAction(soundAction);
			}
		}

		/// <summary>
		/// Will play the custom sound given in the editor, after a given delay
		/// </summary>
		/// <param name="duration"></param>
		public void PlayCustomSoundDelayed(float duration)
		{
			if (_customAudioClip != null && UISoundManager.HasInstance)
			{
				if (_delayedPlayCoroutine != null)
				{
					// A second request restarts the delay instead of stacking two plays.
					StopCoroutine(_delayedPlayCoroutine);
					_delayedPlayCoroutine = null;
				}
				_delayedPlayCoroutine = StartCoroutine(PlayCustomSoundDelayedRoutine(duration));
			}
		}

		/// <summary>
		/// Plays the custom sound set in the editor by order of priority, audioclip first, then sound action
		/// </summary>
		public void PlayCustomSound()
		{
			if (_customAudioClip != null)
			{
				PlayCustomSound(_customAudioClip);
			}
			else if (_customSoundAction != UISoundAction.None)
			{
				PlayCustomSound(_customSoundAction);
			}
			else
			{
				Drasario.Common.Logger.LogWarning(GetType().Name, "No custom audio clip or sound action found to play !");
			}
		}

		/// <summary>
		/// A coroutine routine to handle the delay of the play sound method.
		/// Plays the custom sound at the end of the routine.
		/// </summary>
		/// <param name="duration"></param>
		/// <returns></returns>
		private IEnumerator PlayCustomSoundDelayedRoutine(float duration)
		{
			float timer = duration;
			while (timer > 0)
			{
				timer -= Time.deltaTime;
				yield return null;
			}
			if (timer <= 0f)
			{
				// The clip and manager are checked again because either may have changed during
				// the delay.
				if (_customAudioClip != null && UISoundManager.HasInstance)
				{
					UISoundManager.Instance.PlayUISound(_customAudioClip);
				}
			}
		}

		private void ConnectPlayerToUnityEvents()
		{
			HashSet<EventTriggerType> eventTypesToConnect = new HashSet<EventTriggerType>();

			// Fill the hashset
			for (int i = 0; i < _parameters.Count; i++)
			{
				eventTypesToConnect.Add(_parameters[i].UnityEventType);
			}

			if (eventTypesToConnect.Count > 0)
			{
				ConnectEventTrigger(new List<EventTriggerType>(eventTypesToConnect));
			}
		}

		private void ConnectEventTrigger(List<EventTriggerType> eventTriggerTypes)
		{
			EventTrigger eventTrigger = gameObject.GetEventTrigger(true);
			for (int i = 0; i < eventTriggerTypes.Count; i++)
			{
				EventTriggerType eventType = eventTriggerTypes[i];
				UISoundAction soundAction = GetSoundActionFromUnityEvent(eventType);
				// eventType is declared inside the loop, so each lambda keeps its own type rather
				// than the last one.
				eventTrigger.AddEventListener(eventType, data => OnUnityEventTriggered(eventType, soundAction));
			}
		}

		private UISoundAction GetSoundActionFromUnityEvent(EventTriggerType eventType)
		{
			UISoundPlayerParameter uiSoundPlayersParams = _parameters.Find(item => item.UnityEventType == eventType);
			if (uiSoundPlayersParams != null)
			{
				return uiSoundPlayersParams.SoundAction;
			}
			// This fallback is never reached from ConnectEventTrigger, since every type passed in
			// comes from _parameters.
			return UISoundAction.ActionValid;
		}

		private void OnEnable()
		{
			_frameCountAtEnable = Time.frameCount;
		}
	}

	[System.Serializable]
	public class UISoundPlayerParameter
	{
		[SerializeField] private EventTriggerType _unityEventType = EventTriggerType.Cancel;
		[SerializeField] private UISoundAction _soundAction = default;

		public EventTriggerType UnityEventType { get => _unityEventType; set => _unityEventType = value; }
		public UISoundAction SoundAction { get => _soundAction; set => _soundAction = value; }
	}
}
