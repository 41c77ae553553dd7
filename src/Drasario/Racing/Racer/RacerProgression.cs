/*
 * Tracks one racer's progress through the race's ordered marker sequence and turns marker
 * crossings into lap, checkpoint and next-marker notifications. Initialize links it to a racer,
 * chrono and race mode, and the race mode's start event resets state and subscribes OnMarkerPassed
 * to the vehicle's marker-crossed event. Each crossing is pushed onto a history stack. When it
 * matches the expected next marker, the indices advance and static events are raised with a
 * RacerLapData snapshot. Times are measured on the vehicle dynamics clock from the race start.
 * When a record module exists, FillRewindStep and ApplyRewindStep save and restore this state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.Vehicle;
using EVector3 = Drasario.Common.Vector3Extensions;

namespace Drasario.Racing.Racer
{
	/// <summary>
	/// Every racer has an instance of this class to keep a track of the markers they pass 
	/// and a credible lap duration.
	/// </summary>
	public class RacerProgression : MonoBehaviour, IPausable
    {
		#region delegates

		public delegate void MarkerPassedEventHandler(RacerLapData data);
		public delegate void ActivateNextMarkerEventHandler(IRaceMarker marker, bool startAsCheckpoint, RacerLapData data);

		#endregion

		#region Static events

		/// <summary>
		/// Add removes the handler before adding it, so subscribing the same handler twice still
		/// gets one call per raise.
		/// </summary>
		public static event MarkerPassedEventHandler NewLapEvent
		{
			add
			{
				_newLapEvent -= value;
				_newLapEvent += value;
			}
			remove	
			{
				_newLapEvent -= value;
			}
		}

		/// <summary>
		/// Shared by every instance and cleared in OnDestroy once the last instance is gone.
		/// </summary>
		static MarkerPassedEventHandler _newLapEvent;

		public static event MarkerPassedEventHandler CheckpointEvent
		{
			add
			{
				_checkpointEvent -= value;
				_checkpointEvent += value;
			}

			remove
			{
				_checkpointEvent -= value;
			}
		}

		static MarkerPassedEventHandler _checkpointEvent;

		public static event ActivateNextMarkerEventHandler ActivateNextMarkerEvent
		{
			add
			{
				_activateNextMarkerEvent -= value;
				_activateNextMarkerEvent += value;
			}

			remove
			{
				_activateNextMarkerEvent -= value;
			}
		}

		static ActivateNextMarkerEventHandler _activateNextMarkerEvent;
		
		#endregion

		#region Members

		Racer					_racer;

		RaceMode				_raceMode;

		/// <summary>
		/// Number of live instances across all racers, counted up in Start and down in OnDestroy.
		/// It reaches zero when the last racer is destroyed, and the static event fields are then
		/// cleared.
		/// </summary>
		static int				_racersCount;

		RaceChrono				_chrono;

		/// <summary>
		/// Starts at MaxValue so the first completed lap is always the best lap.
		/// </summary>
		float					_bestLapTime		= float.MaxValue;

		int						_currentLap			= 0;

		float					_currentLapBeginTime = 0;

		bool					_gamePaused			= false;

		bool					_raceStarted		= false;

		bool					_hasFinishedRace	= false;

		/// <summary>
		/// Current is the marker last matched in CheckpointSequence and next is the one expected.
		/// They start at 0 and 1, with the start marker at index 0.
		/// </summary>
		int						_currentCheckpointIndex = 0;

		int						_nextCheckpointIndex = 1;

		/// <summary>
		/// Every accepted crossing, forward or backward, with its time and lap. It is seeded with
		/// index 0 at race start so StackMarker always has a last element to compare against.
		/// </summary>
		List<RacerMarkerStackElement> _checkpointStack = new List<RacerMarkerStackElement>();

		bool					_reverseTrack		= false;

		float					_startRaceDynamicsElapsedTime = 0;

		float					_endRaceDynamicsElapsedTime = 0;

		/// <summary>
		/// Stays MinValue until a lap is completed.
		/// </summary>
		float					_lastLapTime = float.MinValue;

		/// <summary>
		/// Set when the start marker is crossed before any other marker. After
		/// _crossedFirstNonStartCheckpoint is set, start crossings are handled like any other
		/// marker.
		/// </summary>
		bool					_crossedStartingLine = false;

		bool					_crossedFirstNonStartCheckpoint = false;

		Dynamics				_dynamics;

		LiveRanking				_liveRanking;

		RaceModeRecordModule	_raceModeRecordModule;
		RacerProgressionRecordHandler	_racerProgressionRecordHandler;

		#endregion

		#region Properties

		protected Racer Racer => _racer;

		public bool RaceStarted => _raceStarted;

		public bool HasFinishedRace => _hasFinishedRace;

		/// <summary>
		/// Reverse track order
		/// </summary>
		public bool ReverseTrack { get => _reverseTrack; set => _reverseTrack = value; }
	
		public TimeSpan LapTime => TimeSpan.FromSeconds(LapTimeInSeconds);
		public TimeSpan TotalTime => TimeSpan.FromSeconds(TotalTimeInSeconds);

		/// <summary>
		/// Example: total 95.0 s with the lap begun at 62.5 s gives 32.5 s.
		/// </summary>
		public float LapTimeInSeconds => TotalTimeInSeconds - _currentLapBeginTime;
		/// <summary>
		/// Runs on the live dynamics clock while the race is on, then stays fixed at the end time
		/// set by OnRacerFinishedRace. After ResetValues both times are zero, so it reads 0.
		/// </summary>
		public float TotalTimeInSeconds => 
			(_raceStarted) ? 
				_dynamics.ElapsedTime - _startRaceDynamicsElapsedTime :
				_endRaceDynamicsElapsedTime - _startRaceDynamicsElapsedTime;

		public int CurrentLap => _currentLap;
		public float BestLapTime => _bestLapTime;

		public float LastLapTime => _lastLapTime;

		/// <summary>
		/// Flattened index that counts markers across laps; see
		/// ComputeMultiLapCurrentCheckpointIndex.
		/// </summary>
		public int CurrentComputedCheckpointIndex => ComputeMultiLapCurrentCheckpointIndex();

		public bool CrossedStartingLine => _crossedStartingLine;

		#endregion

		#region Unity callbacks
		
		void Start()
		{
			TrueSingleton<PauseManager>.Instance.RegisterPausable(this);

			_racersCount++;

			// A record handler exists only when the current game mode has a RaceModeRecordModule.
			// OnDestroy removes it and deletes it.
			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<RaceModeRecordModule>(out _raceModeRecordModule))
			{
				_racerProgressionRecordHandler = new RacerProgressionRecordHandler(_raceModeRecordModule.FramesToRecord, this);
				_raceModeRecordModule.AddRecordHandler(this, _racerProgressionRecordHandler);
			}
		}
		
		void OnDestroy()
		{
			if (_raceModeRecordModule != null)
			{
				_raceModeRecordModule.RemoveRecordHandler(this);
				_raceModeRecordModule = null;
			}

			if (_racerProgressionRecordHandler != null)
			{
				((IStepRecordHandler<StepCircularList<RacerProgressionStep>, RacerProgressionStep>)_racerProgressionRecordHandler).Delete();
				_racerProgressionRecordHandler = null;
			}

			if(TrueSingleton<PauseManager>.HasInstance)
				TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);

			if (_checkpointStack != null)
			{
				_checkpointStack.Clear();
				_checkpointStack = null;
			}

			if (_raceMode)
			{
				_raceMode.RaceStarted -= OnRaceStarted;
				_raceMode.RestartRace -= OnRestartRace;
				_raceMode = null;
			}

			// The actor is compared as a Unity object, so an already destroyed actor counts as
			// null and the unsubscribe is skipped.
			if (_racer != null && (UnityEngine.Object)_racer.VehicleActor != null && _racer.VehicleActor.RaceModule != null)
				_racer.VehicleActor.RaceModule.RaceMarkerCrossed -= OnMarkerPassed;

			_racer = null;
			_liveRanking = null;
			_dynamics = null;
			_chrono = null;

			_racersCount--;

			// Only the last instance clears the static events, so handlers don't outlive every
			// racer.
			if(_racersCount == 0)
			{
				_newLapEvent = null;
				_checkpointEvent = null;
				_activateNextMarkerEvent = null;
			}
		}

		void Update()
		{			
			if(_gamePaused == true || _raceStarted == false)
				return;
		}

		#endregion

		#region Initialization

		/// <summary>
		/// Must run before the race starts, because OnRaceStarted uses the dynamics, chrono and
		/// race mode set here. Without a ranking module _liveRanking stays null, and OnNewLap,
		/// OnCheckpoint and ActivateNextMarker then raise no events.
		/// </summary>
		public void Initialize(Racer racer, RaceChrono chrono)
		{
			_racer = racer;
			_raceMode = _racer.RaceMode;

			_dynamics = _racer.VehicleActor.DynamicsModule?.Dynamics;

			_chrono = chrono;

			_reverseTrack = _raceMode.RaceModeSettings.ReverseTrack;

			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<RaceModeRankingModule>(out var raceModeRankingModule))
			{
				_liveRanking = raceModeRankingModule.Ranking;
			}

			_raceMode.RaceStarted += OnRaceStarted;
			_raceMode.RestartRace += OnRestartRace;
		}

		/// <summary>
		/// Resets the progression values of the race
		/// </summary>
		public void ResetValues()
		{
			// The checkpoint indices, the crossed flags and the stack are not reset here;
			// OnRaceStarted resets them itself.
			_currentLap = 0;
			_currentLapBeginTime = 0;
			_bestLapTime = float.MaxValue;
			_gamePaused = false;
			_raceStarted = false;
			_hasFinishedRace = false;
			_nextCheckpointIndex = 1;
			_startRaceDynamicsElapsedTime = 0f;
			_endRaceDynamicsElapsedTime = 0f;
			_lastLapTime = float.MinValue;
		}

		public void ResetStartingTime()
		{
			_startRaceDynamicsElapsedTime = _dynamics.ElapsedTime;
		}
		
		#endregion

		#region PauseManager callbacks

		public void OnGamePaused()
		{
			_gamePaused = true;
		}

		public void OnGameResumed()
		{
			_gamePaused = false;
		}

		void OnGameModeStop(IGameMode gameMode)
		{
			_raceStarted = false;

			if (_racer != null && (UnityEngine.Object)_racer.VehicleActor != null && _racer.VehicleActor.RaceModule != null)
				_racer.VehicleActor.RaceModule.RaceMarkerCrossed -= OnMarkerPassed;
		}

		#endregion

		#region Race Mode callbacks

		/// <summary>
		/// The subscription to RaceMarkerCrossed is made here, so crossings before the race starts
		/// are never seen. The first announced marker is index 1, the one after the start.
		/// </summary>
		protected virtual void OnRaceStarted()
		{
			ResetValues();

			_raceStarted = true;
			_reverseTrack = _raceMode.RaceModeSettings.ReverseTrack;

			_currentCheckpointIndex = 0;
			_crossedStartingLine = false;
			_crossedFirstNonStartCheckpoint = false;
			
			// Start and end times are both set to now, so the total time begins at zero.
			_startRaceDynamicsElapsedTime = _dynamics.ElapsedTime;
			_endRaceDynamicsElapsedTime = _dynamics.ElapsedTime;

			_racer.VehicleActor.RaceModule.RaceMarkerCrossed += OnMarkerPassed;
		
			if(_activateNextMarkerEvent != null)
			{
				bool startAsCheckpoint = _chrono.IsCheckpoint(_nextCheckpointIndex);

				RacerLapData racerData = GenerateRacerLapData(false, false);

				_activateNextMarkerEvent(_chrono.CheckpointSequence[_nextCheckpointIndex], startAsCheckpoint, racerData);
			}

			_checkpointStack.Clear();
			_checkpointStack.Add(new RacerMarkerStackElement(0, false, 0, _currentLap));
						
			_chrono.GetLapMarker().IsLapMarker = true;
		}

		protected virtual void OnRacerFinishedRace()
		{
			_endRaceDynamicsElapsedTime = _dynamics.ElapsedTime;
			_raceStarted = false;
		}

		protected virtual void OnRestartRace()
		{
			ResetValues();
		}

		#endregion

		#region Markers Events

		void OnMarkerPassed(object sender, RaceMarkerCrossedEventArgs args)
		{
			// Crossings are ignored while paused, before the start, after finishing, and while the
			// record module is reading back recorded frames.
			if(_gamePaused == true || _raceStarted == false || _raceModeRecordModule?.IsReading == true || _hasFinishedRace == true)
				return;

			var chkpt	= args.RaceMarker;

			LogDbg($"Marker passed : {((UnityEngine.Object)chkpt).name}");

			// The marker's plane normal is flipped on a reversed track. A negative dot product
			// with the velocity direction means the racer crossed the wrong way.
			Vector3 direction = (!_reverseTrack) ? chkpt.Plane.normal : chkpt.Plane.flipped.normal;
			float sign = EVector3.DotProduct(_racer.VehicleActor.DynamicsModule.Dynamics.Velocity.normalized, direction);

			if (_racer.Data.RacerCreationData.IsHero)
			{
				LogDbg($"Hero passed Marker : {((UnityEngine.Object)chkpt).name} / wrong way : {sign < 0} / last passed : {_checkpointStack.GetLast().index} / {_checkpointStack.GetLast().wrongWay}");
			}
			
			// Crossing the start before any other marker only sets the flag: nothing is stacked
			// and the indices don't advance.
			if (_crossedFirstNonStartCheckpoint == false && chkpt is RaceStart)
			{
				_crossedStartingLine = true;

				return;
			}

			_crossedFirstNonStartCheckpoint = true;

			// Stacked before the match check, so backward or out-of-order crossings are still
			// recorded in the history.
			StackMarker(chkpt, sign, args.Time);

			// Only the expected next marker advances progression.
			if ((UnityEngine.Object)chkpt != (UnityEngine.Object)_chrono.CheckpointSequence[_nextCheckpointIndex])
				return;

			// A return checkpoint flips the direction used for later wrong-way checks.
			if (chkpt.IsReturnCheckpoint)
				_reverseTrack = !_reverseTrack;

			// After this call _currentCheckpointIndex is the marker just crossed, and the checks
			// below classify it.
			ActivateNextMarker();

			if (_chrono.IsCheckpoint(_currentCheckpointIndex))
			{
				OnCheckpoint(chkpt);
			}
			else if (_chrono.IsNewLapMarker(_currentCheckpointIndex))
			{
				OnNewLap();
			}
		}

		/// <summary>
		/// The lap count, best lap, last lap and lap begin time update even with no listeners. The
		/// finished flag and the event need a listener and a ranking.
		/// </summary>
		void OnNewLap()
		{
			bool isBestLap = false;

			_currentLap++;

			if (LapTimeInSeconds < _bestLapTime)
			{
				_bestLapTime = LapTimeInSeconds;
				isBestLap = true;
			}

			_lastLapTime = LapTimeInSeconds;
			_currentLapBeginTime = TotalTimeInSeconds;

			if (_newLapEvent != null && _racer != null && _liveRanking != null && _liveRanking != null)
			{
				// Example: with LapCount 3, the third new-lap crossing makes _currentLap 3, so the
				// race is finished and the total time is frozen before the event is raised.
				_hasFinishedRace = _currentLap >= _raceMode.RaceModeSettings.LapCount;

				int currentCheckpoint = ComputeMultiLapCurrentCheckpointIndex();

				RacerLapData racerData = GenerateRacerLapData(_hasFinishedRace, isBestLap, currentCheckpoint);

				if(racerData.isEnd) 
					OnRacerFinishedRace();

				_newLapEvent.Invoke(racerData);
			}
		}
		
		void OnCheckpoint(IRaceMarker marker)
		{
			if(_checkpointEvent != null && _liveRanking != null)
			{
				int currentCheckpoint = ComputeMultiLapCurrentCheckpointIndex();

				// Here a finish is decided by the marker being a RaceEnd, not by the lap count.
				_hasFinishedRace = marker is RaceEnd;

				RacerLapData racerData = GenerateRacerLapData(_hasFinishedRace, false, currentCheckpoint);

				_checkpointEvent(racerData);
			}
		}

		/// <summary>
		/// A nextCheckpoint of -1 falls back to _nextCheckpointIndex. Each snapshot allocates a
		/// Temp NativeArray, which RacerLapData.Delete releases.
		/// </summary>
		RacerLapData GenerateRacerLapData(bool isEnd, bool isBestLap, int nextCheckpoint = -1)
		{
			int nextCheckpointIndex = nextCheckpoint >= 0 ? nextCheckpoint : _nextCheckpointIndex;

			return new RacerLapData(_racer, _liveRanking, _currentLap, LapTimeInSeconds, TotalTimeInSeconds, isBestLap, nextCheckpointIndex, isEnd, 
				_lastLapTime);
		}

		void ActivateNextMarker()
		{
			AdvanceToNextMarker();

			// On an open race the next index can stay on the last marker, so the length guard
			// keeps the sequence lookup in range.
			if(_activateNextMarkerEvent != null && _nextCheckpointIndex < _chrono.CheckpointSequence.Length && _liveRanking != null)
			{
				bool startAsCheckpoint = _chrono.IsCheckpoint(_nextCheckpointIndex);

				int nextCheckpointIndex = ComputeMultiLapNextCheckpointIndex();

				RacerLapData racerData = GenerateRacerLapData(false, false, nextCheckpointIndex);

				_activateNextMarkerEvent(_chrono.CheckpointSequence[_nextCheckpointIndex], startAsCheckpoint, racerData);
			}
		}

		void AdvanceToNextMarker()
		{
			_currentCheckpointIndex = _nextCheckpointIndex;
			_nextCheckpointIndex = ComputeNextCheckpointIndex(_nextCheckpointIndex);
		}

		/// <summary>
		/// Example with length 5: index 3 becomes 4. At 4 it wraps to 0 on a looping or closed
		/// race; otherwise it stays 4, keeping the end marker as next.
		/// </summary>
		int ComputeNextCheckpointIndex(int nextCheckpointIndex)
		{
			if (nextCheckpointIndex < _chrono.CheckpointSequence.Length - 1)
			{
				nextCheckpointIndex++;
			}
			else
			{
				if (_chrono.IsRaceLooping || _chrono.IsRaceClosed)
				{
					nextCheckpointIndex = 0;
				}
				else
				{
					nextCheckpointIndex = _chrono.CheckpointSequence.Length - 1;
				}
			}

			return nextCheckpointIndex;
		}

		/// <summary>
		/// Walks the stack from newest to oldest, skips entries later than time, and keeps the
		/// highest raw marker index among the rest, ignoring laps. Returns -1 when no entry is at
		/// or before time.
		/// </summary>
		public int GetFurthestMarkerPassedIndex(float time)
		{
			var current = RacerMarkerStackElement.NULL;

			var finded	= false;

			var length	= _checkpointStack.Count;

			int result = -1;
			
			for (int i = length - 1; i >= 0; i--)
			{
				if (time < _checkpointStack[i].time) continue;

				current = _checkpointStack[i];
				finded = true;

				if (finded && current.index >= result)
				{
					result = current.index;
				}
			}

			return result;
		}

		public float GetFirstPassedMarkerTime(int markerIndex, float startTime = 0)
		{
			// markerIndex is flattened across laps. Example with length 5: 12 splits into lap 2
			// and index 2. Returns the time of the first entry at or after startTime that matches
			// both, or -1.
			int lap			= System.Math.DivRem(markerIndex, _chrono.CheckpointSequence.Length, out int index);
			
			var length		= _checkpointStack.Count;
			
			for (int i = 0; i < length; i++)
			{
				var stack = _checkpointStack[i];

				if (stack.time >= startTime && stack.currentLap == lap && stack.index == index)
				{
					return stack.time;
				}
			}

			return -1f;
		}

		#endregion

		/// <summary>
		/// An entry's lap is one ahead when the expected marker begins a new lap. The expected
		/// marker is stacked unless it is already on top.
		/// </summary>
		void StackMarker(IRaceMarker marker, float sign, float time)
		{
			RacerMarkerStackElement lastMarkerPassed = _checkpointStack.GetLast();
			
			var currentLap = _chrono.IsNewLapMarker(_nextCheckpointIndex) ? _currentLap + 1 : _currentLap;

			if ((UnityEngine.Object)marker == (UnityEngine.Object)_chrono.CheckpointSequence[_nextCheckpointIndex] && lastMarkerPassed.index != _nextCheckpointIndex)
			{
				LogDbg($"Stack next checkpoint");

				StackRacerMarker(_nextCheckpointIndex, currentLap, time, false);
			}
			else if (sign < 0)
			{
				// A backward crossing is accepted only for the marker just before the last
				// wrong-way entry, or the same marker as the last forward entry. Example: top {2,
				// forward}, crossing 2 backward stacks {2, wrong way}.
				int index = Array.FindIndex(_chrono.CheckpointSequence, x => (UnityEngine.Object)x == (UnityEngine.Object)marker);

				if ((index == lastMarkerPassed.index - 1 && lastMarkerPassed.wrongWay) || 
					(index == lastMarkerPassed.index && lastMarkerPassed.wrongWay == false))
				{
					LogDbg($"Stack checkpoint backwards");

					StackRacerMarker(index, currentLap, time, true);
				}
				else
				{
					Drasario.Common.Logger.LogError(this.GetType().ToString(), "Could not stack marker, something went wrong...");
				}
			}
			else
			{
				// A forward crossing is accepted for the marker after the last forward entry, or
				// to re-cross the last wrong-way marker. Any other forward crossing is dropped
				// without a log.
				int index = Array.FindIndex(_chrono.CheckpointSequence, x => (UnityEngine.Object)x == (UnityEngine.Object)marker);

				if ((index == lastMarkerPassed.index + 1 && lastMarkerPassed.wrongWay == false) || 
					(index == lastMarkerPassed.index && lastMarkerPassed.wrongWay == true))
				{
					LogDbg($"Stack checkpoint forward");

					StackRacerMarker(index, currentLap, time, false);
				}
			}
		}

		void StackRacerMarker(int markerIndex, int currentLap, float time, bool wrongWay)
		{
			_checkpointStack.Add(new RacerMarkerStackElement(markerIndex, wrongWay, time, currentLap));
		}

		/// <summary>
		/// Progress fields are restored only when the indices differ from the step, and the
		/// finished flag is then derived again from the restored state. Only a player-controlled
		/// vehicle announces its restored next marker again. The crossed flags are always restored.
		/// </summary>
		public void ApplyRewindStep(RacerProgressionStep step)
		{  
			if(_currentCheckpointIndex != step.CurrentMarkerIndex || _nextCheckpointIndex != step.NextMarkerIndex)
			{
				_currentCheckpointIndex = step.CurrentMarkerIndex;
				_nextCheckpointIndex = step.NextMarkerIndex;
				_currentLap = step.CurrentLap;
				_currentLapBeginTime = step.CurrentLapBeginTime;
				_bestLapTime = step.BestLapTime;
				_lastLapTime = step.LastLapTime;

				if (_raceMode.RaceModeData.Race.IsLooping)
					_hasFinishedRace = _currentLap >= _raceMode.RaceModeSettings.LapCount;
				else
					_hasFinishedRace = _currentCheckpointIndex == _chrono.CheckpointSequence.Length - 1; 

				
				if (_activateNextMarkerEvent != null && _racer.VehicleActor.IsControlledByPlayer)
				{
					bool startAsCheckpoint = _chrono.IsCheckpoint(_nextCheckpointIndex);

					RacerLapData racerData = GenerateRacerLapData(false, false);

					_activateNextMarkerEvent(_chrono.CheckpointSequence[_nextCheckpointIndex], startAsCheckpoint, racerData);
				}
			}
			
			_crossedStartingLine = step.CrossedStartingLine;
			_crossedFirstNonStartCheckpoint = step.CrossedFirstNonStartCheckpoint;
		}

		/// <summary>
		/// Writes the same fields that ApplyRewindStep reads back.
		/// </summary>
		public void FillRewindStep(ref RacerProgressionStep step)
		{
			step.CurrentMarkerIndex = _currentCheckpointIndex;
			step.NextMarkerIndex = _nextCheckpointIndex;
			step.CurrentLap = _currentLap;
			step.CurrentLapBeginTime = _currentLapBeginTime;
			step.BestLapTime = _bestLapTime;
			step.LastLapTime = _lastLapTime;
			step.CrossedFirstNonStartCheckpoint = _crossedFirstNonStartCheckpoint;
			step.CrossedStartingLine = _crossedStartingLine;
		}


		public bool IsNewLapMarker()
        {
			return _chrono.IsNewLapMarker(_currentCheckpointIndex);
        }

		/// <summary>
		/// A next index of 0 means the expected marker lies in the following lap. Example with
		/// length 5 and lap 1: next 0 gives 0 + 2×5 = 10, and next 3 gives 3 + 5 = 8.
		/// </summary>
		int ComputeMultiLapNextCheckpointIndex()
		{
			int currentLap = _currentLap;

			if (_nextCheckpointIndex == 0)
			{
				currentLap++;
			}

			int nextCheckpointIndex = _nextCheckpointIndex + (currentLap * _chrono.CheckpointSequence.Length);

			return nextCheckpointIndex;
		}

		int ComputeMultiLapCurrentCheckpointIndex()
		{
			// Example: lap 2, current 3, length 5 gives 13.
			return _currentLap * _chrono.CheckpointSequence.Length + _currentCheckpointIndex;
		}

		void LogDbg(string text)
		{
			// Debug output is tagged with the race-markers actor tag.
			IDrasarioLogger.LogDebug<Drasario.Racing.Actor.VehicleActor.ActorTags.RaceMarkers>(this.GetType().ToString(), text);
		}
    }
}
