/*
 * Computes how much of the race a racer has covered, as a fraction for UI subclasses to display.
 * On racer-view initialization it reads the lap count from the race mode and caches the vehicle's
 * dynamics entity and the racing-line cache system from the main DOTS world. If the cache already
 * holds data for that entity, it also computes the total race length from the current game mode's
 * racing line. GetCompletion retries that length computation lazily when it is still missing, then
 * divides the racer's distance along the route by the offset-adjusted total. Subclasses are
 * notified through CompletionInitialized once a length is known.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Maths;
using Drasario.DOTS;
using Drasario.Racing.Game;
using Drasario.RacingLine.DOTS;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.Race.UI
{
	/// <summary>
	/// Abstract class for computing race completion so as to ease UI development.
	/// </summary>
	public abstract class IUIRacerDistanceCompletion : UIRacerMetricsBehaviour
	{
		/// <summary>
		/// Lap length times lap count; stays 0 until a racing line is found, and GetCompletion
		/// treats a value of 0 or less as not yet computed.
		/// </summary>
		private float _raceTotalLength;
		/// <summary>
		/// Total length minus the begin offset plus the end offset; this is the denominator of the
		/// completion ratio.
		/// </summary>
		private float _raceOffsetedTotalLength;
		private int _totalLapsCount;

		// Optims in calculations
		private Dynamics _dynamics;
		private Entity _dynamicsEntity;
		private RacingLineDataCacheSystem _racingLineDataCacheSystem;
		private float _beginDistanceOffset;
		private float _endDistanceOffset;
		private Drasario.RacingLine.DOTS.RacingLine _racingLine;

		//======================================================= Abstract DEclaration

		protected abstract void CompletionInitialized();

		//======================================================= Override Methods

		protected override void RacerViewInitialized(RacerView racerView)
		{
			RaceMode raceMode = racerView.Racer.RaceMode;
			if (raceMode.RaceModeSettings == null)
			{
				// Without settings the component disables its GameObject and returns, leaving
				// every cached field at its default.
				Debug.LogError(GetType().Name + " : No RaceModeSettings");
				gameObject.SetActive(false);
				return;
			}

			_totalLapsCount = raceMode.GetLapCount();
			// A negative lap count is replaced by 1 so the total length cannot turn negative, e.g.
			// -1 becomes a single lap.
			if (_totalLapsCount < 0)
			{
				_totalLapsCount = 1;
			}

			//Optims in calculations
			_dynamics = this.Racer.VehicleActor.DynamicsModule.Dynamics;
			// This entity is the key used to query the racing-line cache, both here and on every
			// GetCompletion call.
			_dynamicsEntity = _dynamics.EntityECS;
			World world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
			_racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();

			RacingLineDataCacheSystem.RacingLineUserData racingLineUserData = default;
			// The first length computation happens only if the cache already has data for this
			// entity; otherwise GetCompletion performs it later.
			if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out racingLineUserData))
			{
				ComputeTotalRaceLength(racingLineUserData);
			}
		}

		#region methods

		/// <summary>
		/// Recomputes the offset total immediately, e.g. a total of 3000 with begin 200 and end 50
		/// gives 2850.
		/// </summary>
		public void SetDistanceOffsets(float beginDistanceOffset, float endDistanceOffset)
		{
			_beginDistanceOffset = beginDistanceOffset;
			_endDistanceOffset = endDistanceOffset;
			ComputeOffsetedTotalRaceLength();
		}

		/// <summary>
		/// Builds a racing line from the game mode's container, takes its lap length, and
		/// multiplies it by the lap count (a 1000 lap over 3 laps gives 3000).
		/// CompletionInitialized runs before the offset total is refreshed, so a completion read
		/// inside that callback sees the previous offset total.
		/// </summary>
		protected void ComputeTotalRaceLength(RacingLineDataCacheSystem.RacingLineUserData data)
		{
            if (!TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer))
            {
                // Zero marks the failure, so the next GetCompletion call tries again.
                _raceTotalLength = 0.0f;
                IDrasarioLogger.LogError<RacingTags.RacerView>("RacingLine data container not found : sould never happen !");
                return;
            }

			_racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);
			float lapDistance = RacingLineHelpers.ComputeRacingLineLapLength(_racingLine, true);
			_raceTotalLength = lapDistance * _totalLapsCount;
			CompletionInitialized();
			ComputeOffsetedTotalRaceLength();
		}

		/// <summary>
		/// Returns false when there is no current game mode or the mode has no racing-line
		/// management module; otherwise it returns the container from the first such module.
		/// </summary>
		private bool TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer)
		{
			IGameMode gameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode;
			if (gameMode == null)
			{
				racingLineDataContainer = null;
				return false;
			}
			if (!gameMode.TryGetFirstModuleOfType(out IRacingLineManagementModule racingLineModule))
			{
				racingLineDataContainer = null;
				return false;
			}

			racingLineDataContainer = racingLineModule.GetRacingLineDataContainer();
			return true;
		}

		protected virtual void ComputeOffsetedTotalRaceLength()
		{
			_raceOffsetedTotalLength = _raceTotalLength - _beginDistanceOffset + _endDistanceOffset;
		}

		#endregion

		protected override void OnDestroy()
		{
			_dynamics = null;
			_racingLineDataCacheSystem = null;
			base.OnDestroy();
		}

		#region protected methods

		/// <summary>
		/// Returns 0 when the cache has no data, the length cannot be computed, the offset total is
		/// 0 or less, or the lap index is negative. Otherwise it returns rankingNormalizedDistance
		/// × main route length / offset total, e.g. 1.5 × 1000 / 2850 ≈ 0.526. The result is not
		/// clamped here.
		/// </summary>
		protected virtual float GetCompletion()
		{
			// Update raceTotalLength with data available at that moment
			RacingLineDataCacheSystem.RacingLineUserData data = default;
			if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out data) == false)
			{
				return 0.0f;
			}

			// Checking if raceTotalLength has been set, 
			if (_raceTotalLength <= 0)
			{
				ComputeTotalRaceLength(data);
				if (_raceTotalLength <= 0)
				{
					IDrasarioLogger.LogError<RacingTags.RacerView>(GetType().Name + " : The race length computation failed, can't compute completion.");
					return 0.0f;
				}
			}

			if (_raceOffsetedTotalLength <= 0)
			{
				return 0;
			}

			if (data.lapIndex < 0)
				return 0;

			return data.rankingNormalizedDistance * _racingLine.GetMainRouteLength() / _raceOffsetedTotalLength;
		}

		#endregion
	}
}
