/*
 * Times the hero racer against a target from the countdown setup. Each update, the remaining time
 * is the target minus the racer's total elapsed time; at zero or below, the race is marked lost
 * and CountdownRaceMode is asked to move to race end. A checkpoint or lap event flagged as the
 * end, arriving first, marks a win, which CountdownRaceMode reads through HasWin. Events are
 * subscribed in OnGameModeStart and removed in OnGameModeStop, and both race start and restart
 * reset the timer and flags.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.Race
{
	public sealed class CountdownRaceModeModule : IRaceModeModule
	{
		#region Props & Fields

		public override bool HasUpdate => true;
		
		public float CurrentTime => _currentTime;

		public bool IsFinished => _isFinished;

		public float TargetTime => _countdownSetup.TargetTime;

		public bool HasWin => _hasWin;
		
		private bool _isFinished;
		private bool _hasWin;
		private IRacer _racer;
		private float _currentTime;

		private CountdownRaceModeSetup _countdownSetup;

		private CountdownRaceEndMenuModule _countdownRaceEndMenuModule;
		#endregion

		public CountdownRaceModeModule(IGameMode gameMode) : base(gameMode)
		{
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();
			
			// Either failed lookup returns before subscribing and before _racer is set, so Update
			// then returns early on every frame.
			if (!RaceMode.TryGetFirstModuleOfType(out _countdownRaceEndMenuModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>("There is no [CountdownLooseMenuUIModule] ! Please add this module to your RaceMode.");
				return;
			}
			
			if (!GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out var iRaceModeSetup))
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>("There is no IRaceModeSetup !");
				return;
			}
			
			RacerProgression.CheckpointEvent += OnNewCheckpoint;
			// Lap events use the same handler, so an end flag on a lap counts as finishing too.
			RacerProgression.NewLapEvent += OnNewCheckpoint;
			RaceMode.RaceStarted += OnRaceStarted;
			RaceMode.RestartRace += OnRaceRestarted;
			_countdownSetup = iRaceModeSetup as CountdownRaceModeSetup;
			_racer = GCU3RaceModeHelpers.TryRetrieveHero();
		}

		public override void OnGameModeStop()
		{
			RaceMode.RaceStarted -= OnRaceStarted;
			RacerProgression.CheckpointEvent -= OnNewCheckpoint;
			RacerProgression.NewLapEvent -= OnNewCheckpoint;
			RaceMode.RestartRace -= OnRaceRestarted;
			base.OnGameModeStop();
		}

		public override void Update(float time)
		{
			base.Update(time);
			// For example, a target of 60 and an elapsed time of 45.5 gives 14.5; at 60 or more
			// elapsed, the result is 0 or less and the race is lost. The _isFinished check stops
			// the timer after either outcome.
			if (_isFinished || _racer == null) return;
			_currentTime = _countdownSetup.TargetTime - _racer.Progression.TotalTimeInSeconds;
			if (_currentTime <= 0f)
			{
				OnRaceLoose();
			}
		}

		/// <summary>
		/// The flags are set before the transition, so the race end sequence reads HasWin as false.
		/// </summary>
		public void OnRaceLoose()
		{
			_hasWin = false;
			_isFinished = true;
			
			// We have lost
			// Go to state RaceEnd
			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode is not CountdownRaceMode countdownRaceMode)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>("This module should be implemented in [CountdownRaceMode] !");
				return;
			}
			countdownRaceMode.TryTransitionToRaceEndState();

		}

		public void OnRaceWin()
		{
			_isFinished = true;
			_hasWin = true;
		}

		private void OnRaceRestarted()
		{
			_currentTime = _countdownSetup.TargetTime;
			_isFinished = false;
			_hasWin = false;
		}

		private void OnRaceStarted()
		{
			_currentTime = _countdownSetup.TargetTime;
			_isFinished = false;
			_hasWin = false;
		}

		/// <summary>
		/// Events that arrive after a win or loss are logged and ignored, so finishing the lap
		/// after time ran out does not turn a loss into a win.
		/// </summary>
		private void OnNewCheckpoint(RacerLapData data)
		{
			if (_isFinished)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>("Race is already finished, we don't care about this checkpoint !");
				return;
			}
			
			if (data.isEnd)
			{
				OnRaceWin();
			}
		}
	}
}
