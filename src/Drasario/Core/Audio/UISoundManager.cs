using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.Core.Audio
{
	[Serializable]
	public class UISoundActionParameter
	{
		[SerializeField] private UISoundAction _soundAction = default;
		[SerializeField] private AudioClip _clip = null;

		public UISoundAction SoundAction { get => _soundAction; set => _soundAction = value; }
		public AudioClip Clip { get => _clip; set => _clip = value; }
	}

	/// <summary>
	/// A simple behaviour that manages The UI Sounds. Play one by calling the method PlayUISound.
	/// The method accepts a Clip parameter, you can attribute the AudioClip in there and directly call the method PlayUISound of this manager.
	/// This manager should be put on a Bootstrap scene, and be a part of the persistant scene for you entire game.
	/// </summary>
	public class UISoundManager : Singleton<UISoundManager>
	{
		[SerializeField] private List<UISoundActionParameter> _uiSoundActions = new List<UISoundActionParameter>();
		[SerializeField] private AudioMixerGroup _mixerGroup = null;

		public List<UISoundActionParameter> UISoundActions => _uiSoundActions;
		public AudioMixerGroup MixerGroup => _mixerGroup;

		private AudioSource _uiAudioSource = null;

		protected override void Initialized()
		{
			base.Initialized();

			_uiAudioSource = gameObject.GetComponent<AudioSource>();

			if (_uiAudioSource == null)
			{
				Debug.LogWarning("[UISoundManager] No AudioSource found on the prefab.");
			}
		}

		public void PlayUIAction(UISoundAction soundAction)
		{
			// Only the first entry for an action is used; later duplicates are ignored.
			UISoundActionParameter actionParams = _uiSoundActions.Find(p => p.SoundAction == soundAction);
			if (actionParams != null)
			{
				PlayUISound(actionParams.Clip);
			}
		}

		public void PlayUISound(AudioClip audioClip)
		{
			if (_uiAudioSource != null && audioClip != null)
			{
				// PlayOneShot lets several interface sounds overlap on the one source.
				_uiAudioSource.PlayOneShot(audioClip);
			}
		}
	}
}
