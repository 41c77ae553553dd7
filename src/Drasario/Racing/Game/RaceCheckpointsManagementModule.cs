/*
 * Builds the race's checkpoints when the game mode starts. It reads the Chrono checkpoint sequence
 * from the race mode settings and turns each marker into a Checkpoint, flipping its plane when the
 * track is reversed. It then hands the checkpoints to the racing line module and raises
 * CheckpointsCreated. It also instantiates a visual model under each marker, choosing the prefab
 * from the marker type and from whether the track loops, and keeps those models so a refresh can
 * destroy and recreate them. The marker array and the looping and reverse flags are set by
 * TryConstructCheckpoints and read by the model code.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Markers;
using Drasario.RacingLine;
using Object = UnityEngine.Object;

using UnityEngine;
using Debug = Drasario.Common.IDrasarioLogger;



namespace Drasario.Racing.Game
{
	public class RaceCheckpointsManagementModule : IRaceCheckpointsManagementModule
	{
		/// <summary>
		/// Counts the stored marker sequence rather than the Checkpoint array, and returns 0 before
		/// any successful construction.
		/// </summary>
		public override int RaceCheckpointsCount
		{
			get
			{
				if (_raceCheckpoints == null)
				{
					return 0;
				}

				return _raceCheckpoints.Length;
			}
		}

		public override Checkpoint[] Checkpoints => _checkpoints;

		public RaceCheckpointsManagementModule(IGameMode gameMode, RaceMarkerModelSet raceMarkerModelSet) : base(gameMode)
		{
			_raceMarkerModelSet = raceMarkerModelSet;
		}

		public override void Delete()
		{
			_checkpoints = null;
			_checkpointsCreatedEvent = null;
			_raceCheckpoints = null;
			_raceMarkerModelSet = null;
			base.Delete();
		}

		/// <summary>
		/// Removing before adding keeps each handler subscribed at most once, so subscribing the
		/// same delegate twice still gives one call per raise.
		/// </summary>
		public override event Action CheckpointsCreated
		{
			add
			{
				_checkpointsCreatedEvent -= value;
				_checkpointsCreatedEvent += value;
			}
			remove
			{
				_checkpointsCreatedEvent -= value;
			}
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();
			ConstructCheckpoints();
		}

		/// <summary>
		/// Fails with null checkpoints when the settings or their Chrono are missing. Otherwise it
		/// builds one Checkpoint per marker in sequence order, stores the markers and rebuilds
		/// their models. An empty sequence makes IsTrackLooping read index -1, which throws
		/// IndexOutOfRangeException.
		/// </summary>
		public override bool TryConstructCheckpoints(RaceModeSettings raceModeSettings, out Checkpoint[] checkpoints)
		{
			if (raceModeSettings == null || raceModeSettings.Chrono == null)
			{
				checkpoints = null;
				return false;
			}

			// Both flags are set before the loop and before RefreshAllMarkerModels, because plane
			// flipping reads the reverse flag and prefab choice reads both.
			_isTrackLooping = IsTrackLooping(raceModeSettings);
			_isTrackReverse = raceModeSettings.ReverseTrack;

			IRaceMarker[] chronoSequence = raceModeSettings.Chrono.CheckpointSequence;

			int checkpointCount = chronoSequence.Length;
			checkpoints = new Checkpoint[checkpointCount];

			for (int i = 0; i < checkpointCount; i++)
			{
				IRaceMarker marker = chronoSequence[i];

				// The start and end flags come from the marker's runtime type, and a reversed
				// track uses each marker's flipped plane.
				Checkpoint checkpoint = new Checkpoint(marker.transform.position,
					_isTrackReverse ? marker.Plane.flipped : marker.Plane, 
					marker is RaceStart,
					marker is RaceEnd,
					marker.IsReturnCheckpoint);

				checkpoints[i] = checkpoint;
			}

			// Markers must be stored before the refresh, because RefreshAllMarkerModels iterates
			// _raceCheckpoints.
			_raceCheckpoints = chronoSequence;
			RefreshAllMarkerModels();
			_checkpointsCreated = true;
			return true;
		}

		/// <summary>
		/// The track counts as looping when the last marker is a RaceCheckpoint. For example,
		/// Start, CP, CP, CP counts as looping, while Start, CP, End does not.
		/// </summary>
		private bool IsTrackLooping(RaceModeSettings settings)
		{
			IRaceMarker[] chronoSequence = settings.Chrono.CheckpointSequence;
			int raceMarkerCount = chronoSequence.Length;

			//The end is a raceCheckpoint, the track is looping
			return chronoSequence[raceMarkerCount - 1] is RaceCheckpoint;
		}

		/// <summary>
		/// Returns null after logging an error when the markers are not built yet or the index is
		/// outside 0 to count minus 1.
		/// </summary>
		public override IRaceMarker GetRaceCheckpointByIndex(int checkpointIndex)
		{
			if (_raceCheckpoints == null)
			{
				Common.Logger.LogError(GetType().Name, "The checkpoints were not fetched yet");
				return null;
			}

			if (checkpointIndex < 0 || checkpointIndex >= _raceCheckpoints.Length)
			{
				Common.Logger.LogError(GetType().Name, "The checkpoint index is invalid : " + checkpointIndex);
				return null;
			}

			return _raceCheckpoints[checkpointIndex];
		}
		
		public override bool AreCheckpointsCreated()
		{
			return _checkpointsCreated;
		}
		
		/// <summary>
		/// Must run after _raceCheckpoints is set, since a null array makes the foreach throw. Old
		/// models are destroyed first, so repeated calls do not stack them.
		/// </summary>
		public void RefreshAllMarkerModels()
		{
			DestroyAllMarkerModels();
			foreach (IRaceMarker raceMarker in _raceCheckpoints)
			{
				InstantiateMarkerModel(raceMarker);
			}
		}
		
		/// <summary>
		/// On a looping track the start marker gets the end prefab and RaceEnd markers get no
		/// model. A missing prefab leaves that marker without a model, and any other marker type
		/// throws NotImplementedException.
		/// </summary>
		private void InstantiateMarkerModel(IRaceMarker marker)
		{
			IRaceMarkerObject markerObject = null;

			if (marker is RaceStart)
			{
				if (_isTrackLooping)
				{
					if (_raceMarkerModelSet.EndPrefab != null)
					{
						markerObject = GameObject.Instantiate(_raceMarkerModelSet.EndPrefab);
					}
				}
				else
				{
					if (_raceMarkerModelSet.StartPrefab != null)
					{
						markerObject = GameObject.Instantiate(_raceMarkerModelSet.StartPrefab);
					}
				}
			}
			else if (marker is RaceEnd)
			{
				if (!_isTrackLooping && _raceMarkerModelSet.EndPrefab != null)
				{
					markerObject = GameObject.Instantiate<IRaceMarkerObject>(_raceMarkerModelSet.EndPrefab);
				}
			}
			else if (marker is RaceCheckpoint)
			{
				if (_raceMarkerModelSet.CheckpointPrefab != null)
				{
					markerObject = GameObject.Instantiate<IRaceMarkerObject>(_raceMarkerModelSet.CheckpointPrefab);
				}
			}
			else
			{
				throw new NotImplementedException();
			}

			if (markerObject != null)
			{
				// Parenting does not keep the world position, so the model sits at the marker's
				// local origin. On a reverse track it is turned 180 degrees about the up axis.
				markerObject.transform.SetParent(marker.transform, false);
				
				if (_isTrackReverse)
				{
					markerObject.transform.localRotation = Quaternion.AngleAxis(180.0f, Vector3.up);
				}
				
				markerObject.name = IRaceMarkerObject.MODEL_GAMEOBJECT_NAME;
				markerObject.Init(marker, _raceMarkerModelSet);

				// Tracked so DestroyAllMarkerModels can remove it on the next refresh.
				_markerModels.Add(markerObject);
			}
		}

		/// <summary>
		/// A missing racing line module only logs and returns, while a missing RaceMode logs and
		/// throws.
		/// </summary>
		private void ConstructCheckpoints()
		{
			if (!GameMode.TryGetFirstModuleOfType(out IRacingLineManagementModule racingLineManagementModule))
			{
				Debug.LogError<RacingTags>("No RacingLineManagementModule found for the race mode.");
				return;
			}
			
			if (RaceMode == null)
			{
				Debug.LogError<RacingTags>("You cannot have checkpoints without a RaceMode.");
				throw new Exception("You cannot have checkpoints without a RaceMode.");
			}
			

			// The out argument writes straight into _checkpoints, so Checkpoints is set on success
			// and becomes null on failure.
			if (!TryConstructCheckpoints(RaceMode.RaceModeSettings, out _checkpoints))
			{
				Debug.LogError<RacingTags>("TryConstructCheckpoints returned false.");
				return;
			}

			racingLineManagementModule.SetCheckpointToRacingLine(_checkpoints);

			// Raised only after the racing line has received the checkpoints.
			if (_checkpointsCreatedEvent != null)
			{
				_checkpointsCreatedEvent();
			}


		}

		private void DestroyAllMarkerModels()
		{
			// Skips null entries, destroys the GameObject of each remaining model, then empties
			// the list.
			foreach (RaceMarkerObject markerModel in _markerModels)
			{
				if(markerModel != null && markerModel.gameObject != null)
					UnityEngine.Object.Destroy(markerModel.gameObject);
			}

			_markerModels.Clear();
		}

		private Checkpoint[] _checkpoints;
		private IRaceMarker[] _raceCheckpoints;
		private List<IRaceMarkerObject> _markerModels = new List<IRaceMarkerObject>(4);
		private RaceMarkerModelSet _raceMarkerModelSet;
		private bool _isTrackLooping;
		private bool _isTrackReverse;
		private bool _checkpointsCreated = false;
		private Action _checkpointsCreatedEvent;
	}
}
