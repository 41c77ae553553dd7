/*
 * Plays the end-of-race cutscene, a PlayableDirector timeline whose Cinemachine tracks are bound
 * to the given camera's CinemachineBrain. Initialize must run before Play so the bindings and the
 * stopped subscription exist. Play and Stop toggle the shots root along with the director, and
 * each director stop is raised again as DirectorEnded. Delete undoes Initialize.
 */
using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.GCU3.RaceMode
{
	using Camera = UnityEngine.Camera;
	public sealed class RaceCinematicEnd : MonoBehaviour, IDeletable
	{
		[SerializeField]
		private PlayableDirector _playableDirector = null;
		[SerializeField]
		private Transform _shotsRoot = null;

		private Action _directorEndedEvent;

		public event Action DirectorEnded
		{
			// Remove-then-add keeps a delegate from being subscribed twice.
			add { _directorEndedEvent -= value; _directorEndedEvent += value; }
			remove { _directorEndedEvent -= value; }
		}

		public void Delete()
		{
			_shotsRoot.gameObject.SetActive(false);
			_playableDirector.stopped -= OnPlayableDirectorStopped;

			// Drop every subscriber on delete.
			_directorEndedEvent = null;

			UnbindCinemachineBrainFromCinemachineTrack();
		}

		public void Initialize(Camera camera)
		{
			// Shots stay hidden until Play activates them.
			_shotsRoot.gameObject.SetActive(false);

			BindCinemachineBrainToCinemachineTrack(camera);
			_playableDirector.stopped += OnPlayableDirectorStopped;
		}

		public void Play()
		{
			_shotsRoot.gameObject.SetActive(true);
			_playableDirector.Play();
		}

		public void Stop()
		{
			_shotsRoot.gameObject.SetActive(false);
			_playableDirector.Stop();
		}

		private void OnPlayableDirectorStopped(PlayableDirector director)
		{
			_directorEndedEvent?.Invoke();
		}

		private void BindCinemachineBrainToCinemachineTrack(Camera camera)
		{
			if (camera == null)
			{
				// Binding stops at the first missing piece (camera, CinemachineBrain or timeline
				// asset), logging an error and leaving every track unbound.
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

			// Assumes the playable asset is a TimelineAsset; every CinemachineTrack among its
			// output tracks is bound to the brain, and other track types are left alone.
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
					// Clearing mirrors the binding loop so no Cinemachine track stays bound to the
					// brain after Delete.
					_playableDirector.ClearGenericBinding(cinemachinetrack);
				}
			}
		}
	}
}
