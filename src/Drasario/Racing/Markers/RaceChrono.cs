/*
 * Builds and holds a race's markers and the order in which they must be crossed. Init stores the
 * settings, rebuilds the child marker objects from the race's track data into _markers, then
 * derives _checkpointSequence from them by route mode; OnEnable rebuilds the sequence too. Query
 * methods read the sequence and settings to tell checkpoints from lap markers. Editing methods add
 * or remove checkpoint children, and on open routes they keep the end as the last marker.
 */
using Drasario.Core.Game;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.TrackCommon;
using System;
using System.Collections.Generic;
using UnityEngine;
using ListExtensions = Drasario.Common.ListExtensions;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Markers
{
	public class RaceChrono : MonoBehaviour
	{
		public RaceModeSettings RaceModeSettings
		{
			get
			{
				return _settings;
			}
			set
			{
				_settings = value;
			}
		}

		public RaceMode RaceMode
		{
			get
			{
				return _raceMode;
			}
		}

		public IRaceMarker[] CheckpointSequence
		{
			get
			{
				return _checkpointSequence;
			}
		}

		public List<IRaceMarker> Markers
		{
			get
			{
				return _markers;
			}
		}

		/// <summary>
		/// Null when the first marker is not a RaceStart.
		/// </summary>
		public RaceStart Start
		{
			get
			{
				return _markers[0] as RaceStart;
			}
		}

		public bool IsRaceLooping
		{
			get
			{
				return _settings.Mode == RouteMode.RoundaboutLoop;
			}
		}

		public bool IsRaceClosed
		{
			get
			{
				return IsCurrentTrackClosed() && _settings.IsLooping;
			}
		}

		public void Init(RaceModeSettings settings, bool keepRaceMarkers = false)
		{
			_settings = settings;

			_race = settings.Race;
			// Outside play mode _raceMode keeps its previous value; while it is null, EndIsStart
			// skips the AllowEndAsStart check.
			if (Application.isPlaying)
				_raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;

			LoadRacerMarkersFromRace();
			ComputeCheckpointSequence();
		}

		public bool IsCheckpointSequenceInitialized()
		{
			return _checkpointSequence != null;
		}

		/// <summary>
		/// Unless the race mode disallows it, round trips and roundabout loops end on the start,
		/// and a normal route does so only when the race is closed. Any other mode throws.
		/// </summary>
		public bool EndIsStart()
		{
			if (_raceMode != null && !_raceMode.AllowEndAsStart())
				return false;

			if (_settings.Mode is RouteMode.RoundaboutLoop or RouteMode.RoundTrip)
				return true;
			if (_settings.Mode == RouteMode.Normal)
				return IsRaceClosed;

			throw new System.Exception();
		}

		public bool IsCheckpoint(int checkpointSequenceIndex)
		{
			if (_checkpointSequence[checkpointSequenceIndex] is RaceCheckpoint)
				return true;

			// In a roundabout loop the start reappears in the middle of the sequence, and that
			// later occurrence counts as a checkpoint rather than a lap marker.
			if (_checkpointSequence[checkpointSequenceIndex] is RaceStart &&
				_settings.Mode == RouteMode.RoundaboutLoop && checkpointSequenceIndex != 0)
				return true;

			return false;
		}

		public bool IsNewLapMarker(int checkpointSequenceIndex)
		{
			// In a roundabout loop only the first sequence entry begins a lap. Otherwise the start
			// marks a lap when the end is the start, and the end marker does when it is not.
			if (_settings.Mode == RouteMode.RoundaboutLoop)
			{
				return checkpointSequenceIndex == 0;
			}
			else
			{
				bool endIsStart = EndIsStart();
				if (endIsStart && _checkpointSequence[checkpointSequenceIndex] is RaceStart ||
					!endIsStart && _checkpointSequence[checkpointSequenceIndex] is RaceEnd)
					return true;
			}

			return false;
		}

		public IRaceMarker GetLapMarker()
		{
			if (IsRaceLooping || IsRaceClosed)
				return ListExtensions.GetFirst(_markers);
			else
				return ListExtensions.GetLast(_markers);
		}

		public void CreateStart(float time = 0)
		{
			GameObject gameObject = new GameObject("Start");
			gameObject.transform.parent = this.transform;

			RaceStart start = gameObject.AddComponent<RaceStart>();
			start.SplineTime = time;
		}

		public void CreateEnd(float time = 0)
		{
			GameObject gameObject = new GameObject("End");
			gameObject.transform.parent = this.transform;

			RaceEnd end = gameObject.AddComponent<RaceEnd>();
			end.SplineTime = time;
		}

		public RaceCheckpoint CreateCheckpoint()
		{
			int count = ComputeCurrentCheckpointCount();
			
			// Named from the count before adding, so with two existing checkpoints this one is
			// Checkpoint#3.
			GameObject gameObject = new GameObject("Checkpoint#" + (count + 1));
			gameObject.transform.parent = this.transform;

			RaceCheckpoint checkpoint = gameObject.AddComponent<RaceCheckpoint>();
			if (IsRaceLooping || IsRaceClosed)
				_markers.Add(checkpoint);
			else
				_markers.Insert(Math.Max(0, _markers.Count - 1), checkpoint);

			return checkpoint;
		}

		public void DestroyCheckpoint()
		{
			int checkpointToRemoveIndex;
			// Targets the last marker on looping or closed races and the one before the end
			// otherwise. Nothing is removed unless that marker is a RaceCheckpoint.
			if (IsRaceLooping || IsRaceClosed)
				checkpointToRemoveIndex = _markers.Count - 1;
			else
				checkpointToRemoveIndex = _markers.Count - 2;

			IRaceMarker marker = _markers[checkpointToRemoveIndex];
			if (marker is RaceCheckpoint)
			{
				_markers.Remove(marker);
				DestroyImmediate(marker.gameObject);
			}
		}

		#region Private Methods

		private void LoadRacerMarkersFromRace()
		{
			//Destroy childs
			Transform child = transform;
			// Runs backwards because each DestroyImmediate removes a child and shifts the later
			// indices.
			for (int i = child.childCount - 1; i >= 0; i--)
			{
				DestroyImmediate(child.GetChild(i).gameObject);
			}

			_markers.Clear();

			//Instanciate Markers
			if (_race != null)
			{
				List<RaceMarkerData> raceMarkers = RaceModeHelpers.GetTrackFromRace(_race).RaceMarkers;

				if (raceMarkers != null)
				{
					for (int m = 0, mLength = raceMarkers.Count; m < mLength; m++)
					{
						RaceMarkerData raceMarkerData = raceMarkers[m];

						string name = string.Format("#{0} - {1}", m, raceMarkerData.Type);

						IRaceMarker raceMarker = IRaceMarker.Factory.InstantiateRaceMarkerWithData(child, name, raceMarkerData);
						_markers.Add(raceMarker);
					}
				}
				else
				{
					Logger.LogError(GetType().Name, "No race markers in the race");
				}
			}
			else
			{
				Logger.LogError(GetType().Name, "No race");
			}
		}

		private void OnEnable()
		{
			ComputeCheckpointSequence();
		}

		protected virtual void OnDestroy()
		{
			_markers = null;
			_checkpointSequence = null;
			_raceMode = null;
		}

		/// <summary>
		/// The first marker's spline time picks the turning point: Lerp clamps it to 0..1, maps it
		/// between 1 and Count-1, and the result is truncated. With 5 markers and time 0.5, Lerp
		/// gives 2.5, so the pivot is 2.
		/// </summary>
		public int ComputePivotCheckpointIndex()
		{
			float t = ListExtensions.GetFirst(_markers).SplineTime;
			int pivot = (int)Mathf.Lerp(1, _markers.Count - 1, t);
			return pivot;
		}

		public void ComputeCheckpointSequence()
		{
			if (_settings == null)
				return;

			switch (_settings.Mode)
			{
				case RouteMode.Normal:
					{
						_checkpointSequence = _markers.ToArray();
					}
					break;
				case RouteMode.RoundTrip:
					{
						// Out and back without repeating the far end: markers A, B, C give A, B,
						// C, B, A, so the length is 2n-1.
						_checkpointSequence = new IRaceMarker[_markers.Count * 2 - 1];

						int index = 0;
						int sourceIndex = 0;

						while (index < _markers.Count)
						{
							_checkpointSequence[index] = _markers[sourceIndex];

							++index;
							++sourceIndex;
						}

						sourceIndex -= 2;
						while (index < _checkpointSequence.Length)
						{
							_checkpointSequence[index] = _markers[sourceIndex];

							++index;
							--sourceIndex;
						}
						break;
					}

				case RouteMode.RoundaboutLoop:
					{
						// Needs at least 2 markers. The four loops below fill exactly 2n-2 entries
						// for any pivot from 1 to n-1; with pivot n-1 the way back stops once the
						// array is full, one entry short of the start.
						_checkpointSequence = new IRaceMarker[_markers.Count * 2 - 2];

						int index = 0;

						// For 5 markers M0..M4 and pivot 2, the sequence goes out to M2, back to
						// M0, then out to M4 and back to M3. The 8 slots hold M0 M1 M2 M1 M0 M3 M4
						// M3.
						int pivot = ComputePivotCheckpointIndex();

						for (int i = 0; i <= pivot; i++)
						{
							_checkpointSequence[index++] = _markers[i];
						}

						for (int i = pivot - 1; i >= 0 && index < _checkpointSequence.Length; i--)
						{
							_checkpointSequence[index++] = _markers[i];
						}

						for (int i = pivot + 1; i < _markers.Count; i++)
						{
							_checkpointSequence[index++] = _markers[i];
						}

						for (int i = _markers.Count - 2; i > pivot; i--)
						{
							_checkpointSequence[index++] = _markers[i];
						}
					}
					break;
			}
		}

		public int GetCheckpointSequenceIndex(int checkpointIndex)
		{
			// Wraps a running crossing count onto the sequence: with 8 entries, count 10 maps to
			// entry 2.
			return checkpointIndex % _checkpointSequence.Length;
		}

		public int ComputeCurrentCheckpointCount()
		{
			int count = 0;
			for (int i = 0; i < _markers.Count; i++)
			{
				if (_markers[i] is RaceCheckpoint)
					count++;
			}

			return count;
		}

		public void SetCheckpointCount(int count)
		{
			// A positive difference creates checkpoints and, in play mode, initialises them. A
			// negative one calls DestroyCheckpoint once per extra checkpoint, and each call
			// removes nothing when it meets a non-checkpoint. The sequence is not rebuilt here.
			int diff = count - ComputeCurrentCheckpointCount();

			if (diff > 0)
			{
				for (int i = 0; i < diff; i++)
				{
					RaceCheckpoint raceCheckpoint = CreateCheckpoint();

					if (Application.isPlaying)
						raceCheckpoint.Init();
				}
			}
			else if (diff < 0)
			{
				for (int i = 0; i < Mathf.Abs(diff); i++)
				{
					DestroyCheckpoint();
				}
			}
		}

		private bool IsCurrentTrackClosed()
		{
			return CurrentTrack.IsClosed;
		}

		#endregion

		#region Private Fields & Properties

		[SerializeField]
		private RaceModeSettings _settings;

		private IRace _race;

		private IRaceMarker[] _checkpointSequence;

		private RaceMode _raceMode;

		private List<IRaceMarker> _markers = new List<IRaceMarker>();

		#endregion
	}
}
