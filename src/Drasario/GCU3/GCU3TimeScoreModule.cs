/*
 * Records each racer's race time as its score and builds a time leaderboard once the hero
 * finishes. When the race starts, the module finds the racers module and takes the hero id from
 * the first RacePlayer racer. From then on, final-lap events for locally controlled racers feed
 * RacerFinishRace. The hero's first score creates a leaderboard holding every racer and raises
 * HeroScoreAssigned. Racers who finish after that are scored into the existing leaderboard and
 * raise ScoreAfterEndAssigned. A race restart clears the scores and the leaderboard so the cycle
 * can run again.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3
{
	public sealed class GCU3TimeScoreModule : IScoreModule
	{
		private Drasario.Racing.Game.RaceMode _raceMode;
		
		/// <summary>
		/// Holds -1 until OnRaceStarted reads the hero's racer id.
		/// </summary>
		private int _heroId = -1;
		
		/// <summary>
		/// Maps racer id to total race time in seconds. The first score stored for an id is kept.
		/// </summary>
		private Dictionary<int, float> _racerScores = new Dictionary<int, float>();

		/// <summary>
		/// Becomes true when the hero's score builds the leaderboard. Until then, other finishers
		/// are stored but not pushed to a leaderboard.
		/// </summary>
		private bool _leaderboardCreated;

		private TimeLeaderboard _leaderboard;

		private Action _heroScoreAssignedEvent;

		private Action<IRacer> _scoreAfterEndAssignedEvent;

		public override event Action HeroScoreAssigned
		{
			add
			{
				// Removing before adding means a delegate subscribed twice is still registered
				// once, so it fires once per assignment.
				_heroScoreAssignedEvent -= value;
				_heroScoreAssignedEvent += value;
			}
			remove
			{
				_heroScoreAssignedEvent -= value;
			}
		}

		public override event Action<IRacer> ScoreAfterEndAssigned
		{
			add
			{
				_scoreAfterEndAssignedEvent -= value;
				_scoreAfterEndAssignedEvent += value;
			}
			remove
			{
				_scoreAfterEndAssignedEvent -= value;
			}
		}
		
		private RacersManagementModule _racersManagementModule;

		public override ILeaderboard Leaderboard => _leaderboard;

		public GCU3TimeScoreModule(Drasario.Racing.Game.RaceMode raceMode) : base(raceMode)
		{
			_raceMode = raceMode;
			_raceMode.RaceStarted += OnRaceStarted;
			_raceMode.RestartRace += OnRestartRace;

			// This is a static event, so Delete has to unsubscribe from it explicitly.
			RacerProgression.NewLapEvent += OnNewLap;
		}
	
		public override void Delete()
		{
			if (_raceMode != null)
			{
				_raceMode.RestartRace -= OnRestartRace;
				_raceMode.RaceStarted -= OnRaceStarted;
				_raceMode = null;
			}

			RacerProgression.NewLapEvent -= OnNewLap;
			
			if (_racerScores != null)
			{
				_racerScores.Clear();
			}

			_racersManagementModule = null;
			_heroScoreAssignedEvent = null;
			_scoreAfterEndAssignedEvent = null;
			base.Delete();
		}

		private void OnRestartRace()
		{
			if (_racerScores != null)
			{
				_racerScores.Clear();
			}

			CleanLeaderboard();
			_leaderboardCreated = false;
		}

		private void OnRaceStarted()
		{
			_raceMode.RestartRace -= OnRaceStarted;
			
			if (!_raceMode.TryGetFirstModuleOfType(out _racersManagementModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"No {nameof(RacersManagementModule)}");
				return;
			}

			// The hero is taken to be the first racer whose actor type is RacePlayer.
			var firstRacer = _racersManagementModule.GetFirstRacer(Drasario.Racing.Actor.VehicleActor.ActorType.RacePlayer);
			_heroId = firstRacer.Id;
		}

		private void OnNewLap(RacerLapData data)
		{
			var racer = data.racer;
			// Only the final lap (isEnd) of a racer controlled on this machine produces a score.
			if (data.isEnd && racer.VehicleActor.IsControlledLocally)
			{
				RacerFinishRace(racer);
			}
		}

		public override bool IsHeroScoreAssigned()
		{
			return RacerScoresContainKey(_heroId);
		}

		private bool RacerScoresContainKey(int key)
		{
			return _racerScores.ContainsKey(key);
		}

		public void RacerFinishRace(IRacer racer)
		{
			var raceTime = ComputeFinalRacerScore(racer);
			ScoreForRacer(racer, raceTime);
		}
		
		private void ScoreForRacer(IRacer racer, float score)
		{
			var key = racer.Id;
			// A second finish for the same racer is ignored, so the first recorded time stands.
			if (RacerScoresContainKey(key))
			{
				return;
			}
			
			_racerScores.Add(key, score);

			// Non-hero racers who finish before the hero are only stored here.
			// InitializeLeaderboard picks up their scores later through AddNewRacerToLeaderboard.
			if (key == _heroId)
			{
				if (!_leaderboardCreated)
				{
					InitializeLeaderboard();
					_leaderboardCreated = true;
					_heroScoreAssignedEvent?.Invoke();
				}
				else
				{
					IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"{GetType().Name}", $"Hero finished the race 2 times ?");
				}
			}
			else if (_leaderboardCreated)
			{
				AddNewRacerToLeaderboard(racer);
				_scoreAfterEndAssignedEvent?.Invoke(racer);
			}
		}

		public bool TryGetRacerScore(int racerId, out float? score)
		{
			if(!RacerScoresContainKey(racerId))
			{
				score = null;
				return false;
			}
			else
			{
				score = _racerScores[racerId];
				return true;
			}
		}

		private void UpdateScore(int racerId, float score)
		{
			_racerScores[racerId] = score;
		}
		
		private void InitializeLeaderboard()
		{
			if (_leaderboard != null)
			{
				_leaderboard.Delete();
			}

			_leaderboard = new TimeLeaderboard();
			var racersCount = _racersManagementModule.RacersCount;
			// Each racer gets an item and then a score. Finished racers get their stored time with
			// true, and the rest get int.MaxValue with false.
			for (int i = 0; i < racersCount; i++)
			{
				var racer = _racersManagementModule.GetRacerAtIndex(i);
				_leaderboard.AddRacer(racer);
				AddNewRacerToLeaderboard(racer);
			}
		}
		
		private void CleanLeaderboard()
		{
			if(_leaderboard != null)
			{
				_leaderboard.Delete();
				_leaderboard = null;
			}
		}

		private void AddNewRacerToLeaderboard(IRacer racer)
		{
			if (TryGetRacerScore(racer.Id, out var score))
			{
				_leaderboard.AddScore(racer, score.Value, true);
			}
			else
			{
				// int.MaxValue is converted to float, giving an unfinished racer the largest time
				// placeholder.
				_leaderboard.AddScore(racer, int.MaxValue, false);
			}
		}
		
		private float ComputeFinalRacerScore(IRacer racer)
		{
			return racer.Progression.TotalTimeInSeconds;
		}
	}
}
