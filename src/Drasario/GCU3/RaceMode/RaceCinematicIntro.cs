/*
 * Runs the race intro cutscene: a PlayableDirector timeline with Cinemachine tracks bound to the
 * player camera, plus a shots root and optional objects that are shown only while it plays.
 * Initialize hides everything, resolves the track's country and binds the brain. Play starts the
 * timeline once, subscribes the caller's stop callback and starts per-country intro music, and
 * Stop reverses Play. WaitForTerrain pauses the running timeline until terrain streaming is done,
 * then resumes it. TryGetStartingPosition exposes the first dolly pose, which the track management
 * module uses to place the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Game;
using Drasario.Terrain;
using FMODUnity;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Scripting;
using UnityEngine.Timeline;

namespace Drasario.GCU3.RaceMode
{
	using Camera = UnityEngine.Camera;
	[RequireComponent(typeof(PlayableDirector))]
	[UseVisualElements]
	public sealed class RaceCinematicIntro : MonoBehaviour, IDeletable
	{
		[Serializable]
		private struct IntroMusicPair
		{
			/// <summary>
			/// Each entry maps a country id to the FMOD event played as intro music for tracks in
			/// that country.
			/// </summary>
			[UniqueIdLinker(typeof(CountryDescription))]
			public UniqueId Country;
			public EventReference IntroMusic;
		}

		[SerializeField]
		private PlayableDirector _playableDirector = null;
		[SerializeField]
		private Transform _shotsRoot = null;
		[SerializeField]
		private List<Transform> _togglableObjects = null;
		[SerializeField]
		private List<IntroMusicPair> _introMusics = null;

		/// <summary>
		/// Country of the current track, set in Initialize and used to pick the intro music.
		/// </summary>
		private UniqueId _country = UniqueId.Invalid;

		/// <summary>
		/// Guards Play and Stop so repeated calls neither re-subscribe the callback nor restart the
		/// director.
		/// </summary>
		private bool _isPlaying = false;

		/// <summary>
		/// Handle to the running terrain wait, kept so Stop and Delete can stop it; cleared when
		/// the wait completes and on Delete.
		/// </summary>
		private IEnumerator _terrainCoroutine = null;

		public void Delete()
		{
			_shotsRoot.gameObject.SetActive(false);
			if (_terrainCoroutine != null)
			{
				StopCoroutine(_terrainCoroutine);
				_terrainCoroutine = null;
			}
			UnbindCinemachineBrainFromCinemachineTrack();
		}

		public void Initialize(Camera camera, global::Drasario.Racing.Game.RaceMode raceMode)
		{
			_shotsRoot.gameObject.SetActive(false);
			if (_togglableObjects != null)
			{
				foreach (Transform transform in _togglableObjects)
				{
					transform.gameObject.SetActive(false);
				}
			}

			_country = Race.GCU3RaceModeHelpers.GetTrackCountry(raceMode.RaceModeData.Race);

			BindCinemachineBrainToCinemachineTrack(camera);
		}

		public void Play(Action<PlayableDirector> onPlayableDirectorStopped)
		{
			if (!_isPlaying)
			{
				_isPlaying = true;
				_shotsRoot.gameObject.SetActive(true);
				if (_togglableObjects != null)
				{
					foreach (Transform transform in _togglableObjects)
					{
						transform.gameObject.SetActive(true);
					}
				}
				// The caller's callback is attached here and removed only by Stop, which needs the
				// same delegate instance for the removal to take effect.
				_playableDirector.stopped += onPlayableDirectorStopped;
				_playableDirector.Play();

				// Play the per-track intro music in slot 0.
				if (GCU3MusicManager.HasInstance
					&& TryGetIntroMusic(_country, out EventReference introMusic))
				{
					// Music is skipped when there is no music manager or no entry for the track's
					// country.
					GCU3MusicManager.Instance.TryPlayMusic(0, in introMusic, false, false);
				}
			}
		}

		public void Stop(Action<PlayableDirector> onPlayableDirectorStopped)
		{
			if (_isPlaying)
			{
				_isPlaying = false;
				_playableDirector.Stop();
				_playableDirector.stopped -= onPlayableDirectorStopped;
				_shotsRoot.gameObject.SetActive(false);
				if (_togglableObjects != null)
				{
					foreach (Transform transform in _togglableObjects)
					{
						transform.gameObject.SetActive(false);
					}
				}

				if (_terrainCoroutine != null)
				{
					StopCoroutine(_terrainCoroutine);
				}
			}
		}

		public bool TryGetStartingPosition(out Vector3 startingPosition, out Quaternion startingRotation)
		{
			// The starting pose comes from the child named Dolly_01, searched at any depth under
			// the shots root; without it, the outputs fall back to origin and identity and the
			// result is false.
			Transform dolly01 = _shotsRoot.FindChildRecursively("Dolly_01");
			if (dolly01 != null)
			{
				startingPosition = dolly01.position;
				startingRotation = dolly01.rotation;

			}
			else
			{
				startingPosition = Vector3.zero;
				startingRotation = Quaternion.identity;
			}

			return dolly01 != null;
		}

		/// <summary>
		/// [Preserve] keeps Unity's code stripping from removing this method, which is not called
		/// from code in this class.
		/// </summary>
		[Preserve]
		public void WaitForTerrain()
		{
			_terrainCoroutine = WaitForTerrainCoroutine();
			StartCoroutine(_terrainCoroutine);
		}

		private void BindCinemachineBrainToCinemachineTrack(Camera camera)
		{
			if (camera == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [Camera] ! Please investigate.");
				return;
			}


			if (!camera.TryGetComponent<Cinemachine.CinemachineBrain>(out Cinemachine.CinemachineBrain cinemachineBrain))
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [CinemachineBrain] ! Please investigate.");
				return;
			}

			if (_playableDirector.playableAsset == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [playableAsset] on this playable director ! Please investigate.");
				return;
			}

			// Every CinemachineTrack of the timeline is bound to the camera's brain so the
			// timeline's shots drive that camera; other tracks are untouched.
			TrackAsset[] outputTracks = (_playableDirector.playableAsset as TimelineAsset).GetOutputTracks() as TrackAsset[];

			for (int trackIndex = 0, trackCount = outputTracks.Length; trackIndex < trackCount; trackIndex++)
			{
				if (outputTracks[trackIndex] is Cinemachine.CinemachineTrack cinemachinetrack)
				{
					_playableDirector.SetGenericBinding(cinemachinetrack, cinemachineBrain);
				}
			}
		}

		private void UnbindCinemachineBrainFromCinemachineTrack()
		{
			if (_playableDirector.playableAsset == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [playableAsset] on this playable director ! Please investigate.");
				return;
			}

			TrackAsset[] outputTracks = (_playableDirector.playableAsset as TimelineAsset).GetOutputTracks() as TrackAsset[];

			for (int trackIndex = 0, trackCount = outputTracks.Length; trackIndex < trackCount; trackIndex++)
			{
				if (outputTracks[trackIndex] is Cinemachine.CinemachineTrack cinemachinetrack)
				{
					_playableDirector.ClearGenericBinding(cinemachinetrack);
				}
			}
		}

		private bool TryGetIntroMusic(UniqueId country, out EventReference introMusic)
		{
			if (_introMusics == null)
			{
				introMusic = default;
				return false;
			}

			// Linear search; when countries are duplicated, the first entry wins.
			foreach (IntroMusicPair pair in _introMusics)
			{
				if (pair.Country == country)
				{
					introMusic = pair.IntroMusic;
					return true;
				}
			}

			introMusic = default;
			return false;
		}

		// We wait for the streaming to complete to happen before resuming the cinematic.
		// While the terrain loader is loading the proper tiles, the Cinematic is paused and will be resumed when done.
		private IEnumerator WaitForTerrainCoroutine()
		{
			// If the director is not playing there is nothing to pause, so the handle is cleared
			// and the wait ends at once.
			if (_playableDirector.state != PlayState.Playing)
			{
				_terrainCoroutine = null;
				yield break;
			}

			PlayableAsset timeline = _playableDirector.playableAsset;
			// Asset and time are captured before pausing and written back before Play, so playback
			// continues from the paused frame with the same timeline.
			double time = _playableDirector.time;

			_playableDirector.Pause();

			yield return new TerrainLoaderSingleton.WaitStreamingDone();

			_playableDirector.playableAsset = timeline;
			_playableDirector.time = time;

			_playableDirector.Play();
			_terrainCoroutine = null;
		}
	}
}
