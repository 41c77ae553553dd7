/*
 * Turns on catch-up time in the shared CommonDOTSManager at three points: when the race starts,
 * whenever the application regains focus after that, and on any update where the scenaric clock
 * leads the physics clock by more than the configured minimum. OnGameModeStart subscribes to the
 * race mode's RaceStarted event. The focus listener is only attached inside OnRaceStarted, so
 * focus changes before the race begins are ignored. OnGameModeStop and Delete detach both
 * handlers.
 */
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	using RaceMode = Drasario.Racing.Game.RaceMode;
	public sealed class CatchUpTimeGameModeModule : IGameModeModule
	{
		RaceMode          _raceMode                            = null;

		private CatchUpTimeGameModeModuleParamaters _catchUpTimeGameModeModuleParamaters = null;
		private bool                                _isAllowed                           = false;

		public CatchUpTimeGameModeModule(IGameMode gameMode, CatchUpTimeGameModeModuleParamaters catchUpTimeGameModeModuleParamaters) : base(gameMode)
		{
			// The cast yields null when the game mode is not a RaceMode, and OnGameModeStart uses
			// the field without a check, so this module needs a RaceMode.
			_raceMode                            = gameMode as RaceMode;
			_catchUpTimeGameModeModuleParamaters = catchUpTimeGameModeModuleParamaters;
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();
			_isAllowed = true;
			_raceMode.RaceStarted += OnRaceStarted;
		}

		public override void OnGameModeStop()
		{
			_isAllowed = false;
			_raceMode.RaceStarted -= OnRaceStarted;
			Application.focusChanged -= OnApplicationFocus;
			base.OnGameModeStop();
		}

		public override void Delete()
		{
			_isAllowed = false;
			if (_raceMode != null)
			{
				_raceMode.RaceStarted -= OnRaceStarted;
				_raceMode             = null;
			}

			Application.focusChanged -= OnApplicationFocus;
			base.Delete();
		}

		public override void Update(float deltaTime)
		{
			//No need to catchUpTime, but we need to turn it on if the player alt tab or put the game in background
			if (PhysicsManager.HasInstance)
			{
				PhysicsGraphicalSmoothingSingletonComponentData physicsGraphicalSmoothingSingletonComponentData = default;
				if (DOTSSingletonHelper.TryGetSingleton(PhysicsManager.Instance.PhysicsGraphicalSmoothingSingletonRW, out physicsGraphicalSmoothingSingletonComponentData))
				{
					// The comparison is strict: with the default threshold of 1, a scenaric time
					// of 10.5 against a physics time of 9.2 gives 1.3 and triggers catch-up, while
					// a gap of exactly 1 does not.
					if (physicsGraphicalSmoothingSingletonComponentData.LastScenaricElapsedTime - physicsGraphicalSmoothingSingletonComponentData.LastPhysicsElapsedTime > _catchUpTimeGameModeModuleParamaters.MinimumTimeToCatchUp)
					{
						CommonDOTSManager.Instance.SetCatchUpTimeActivated(CommonDOTSManager.Instance.CatchUpTimeActivated, true);
					}
				}
			}

			base.Update(deltaTime);
		}

		#region CallBacks
		private void OnRaceStarted()
		{
			CommonDOTSManager.Instance.SetCatchUpTimeActivated(CommonDOTSManager.Instance.CatchUpTimeActivated, true);
			Application.focusChanged += OnApplicationFocus;
		}

		/// <summary>
		/// Only regaining focus matters; losing focus leaves catch-up untouched.
		/// </summary>
		private void OnApplicationFocus(bool hasFocus)
		{
			if (hasFocus)
			{
				CommonDOTSManager.Instance.SetCatchUpTimeActivated(CommonDOTSManager.Instance.CatchUpTimeActivated, true);
			}
		}
		#endregion CallBacks
	}
}
