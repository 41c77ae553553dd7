/*
 * Runs a two-racer duel on top of the race mode. Each race start or restart rebuilds per-racer
 * duel entries from the player racers, plus AI racers when there is only one player, and loads the
 * racing line. While no racer has hit zero life, each unpaused Update refreshes traveled distances
 * and the gap between the first two entries every 0.1 s. Every CounterDelay seconds it also
 * removes distance-based damage from the racer behind. Collisions reported by player-controlled
 * racers remove speed- and angle-based damage. When a life reaches zero, the leading other racer
 * is flagged as winner, _isOnePlayerDead halts updates, and listeners are told through the events.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.Catalogs;
using Drasario.Physics.Dynamics;
using Drasario.Racing;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Racing.Race;
using Drasario.Racing.Racer;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Discrete_Random = System.Random;
using Random = UnityEngine.Random;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.GCU3.Race
{
	/// <summary>
	/// A DuelRaceMode is a game mode where two racers are in a duel against each other.
	/// The goal is to reduce the life of the other player to 0.
	/// </summary>
	public sealed class DuelRaceModeModule : IRaceModeModule, IPausable
	{
		/// <summary>
		/// Each add accessor on the five events removes the handler before adding it, so
		/// subscribing the same delegate twice still leaves one subscription and one call per
		/// raise.
		/// </summary>
		public event Action OnModuleInit
		{
			remove => _onModuleInitEvent -= value;
			add
			{
				_onModuleInitEvent -= value;
				_onModuleInitEvent += value;
			}
		}

		public event Action<RacerDuelDatas> OnPlayersLifeUpdate
		{
			remove => _onPlayersLifeUpdateEvent -= value;
			add
			{
				_onPlayersLifeUpdateEvent -= value;
				_onPlayersLifeUpdateEvent += value;
			}
		}

		public event Action<RacerDuelDatas, float> OnPlayersCollideEvent
		{
			remove => _onPlayersCollideEvent -= value;
			add
			{
				_onPlayersCollideEvent -= value;
				_onPlayersCollideEvent += value;
			}
		}

		public event Action OnDistanceUpdated
		{
			remove => _onDistanceUpdatedEvent -= value;
			add
			{
				_onDistanceUpdatedEvent -= value;
				_onDistanceUpdatedEvent += value;
			}
		}

		public event Action OnDuelFinished
		{
			remove => _onDuelFinishedEvent -= value;
			add
			{
				_onDuelFinishedEvent -= value;
				_onDuelFinishedEvent += value;
			}
		}

		public bool IsOnePlayerDead => _isOnePlayerDead;
		public override bool HasUpdate => true;
		public float UpdateRacerLifeTimer => _updateRacerLifeTimer;
		public float DistanceBetweenPlayer => _distanceBetweenPlayer;
		public float Damages => _damages;

		/// <summary>
		/// Only used to log an error when more racers are found; extra racers are still kept in the
		/// list.
		/// </summary>
		private const int NUMBER_OF_PLAYER_EXPECTED = 2;
		/// <summary>
		/// Seconds between distance refreshes, and also the first refresh delay after a race
		/// starts.
		/// </summary>
		private const float UPDATE_RACER_DISTANCE_DELAY = 0.1f;

		private bool _isPaused = false;

		/// <summary>
		/// Starts true so Update does nothing until OnRaceStarted has built the racers and racing
		/// line; it is set back to true when any life reaches zero.
		/// </summary>
		private bool _isOnePlayerDead = true;

		private float _racingLineLength = 0;
		private float _updateRacerDistanceTimer = 1f;
		private float _updateRacerLifeTimer = 0;

		private float _distanceBetweenPlayer;
		private float _damages;
		private float _duelElapsedTime;

		private DuelRaceModeModuleParameters _duelRaceModeModuleParameters;
		private DuelRaceModeSetup _duelRaceModeSetup;
		private RacingLineDataCacheSystem _racingLineDataCacheSystem;
		private Drasario.RacingLine.DOTS.RacingLine _racingLine;
		/// <summary>
		/// Entries keep the order RetrieveRacers added them, player racers first and then AI
		/// racers; nothing here sorts them.
		/// </summary>
		private List<RacerDuelDatas> _sortedRacerDatas = new List<RacerDuelDatas>();

		/// <summary>
		/// Frame of the last collision that dealt damage, so at most one collision applies damage
		/// per frame.
		/// </summary>
		private int _lastCollisionFrame = 0;
		private float _minNormalImpactCollisionSpeed;
		private float _minTangentialImpactCollisionSpeed;
		private float _minNormalFrictionCollisionSpeed;
		private float _minTangentialFrictionCollisionSpeed;

		private Action _onModuleInitEvent;
		private Action<RacerDuelDatas> _onPlayersLifeUpdateEvent;
		private Action<RacerDuelDatas, float> _onPlayersCollideEvent;
		private Action _onDistanceUpdatedEvent;
		private Action _onDuelFinishedEvent;

		public DuelRaceModeModule(IGameMode gameMode, DuelRaceModeModuleParameters duelRaceModeModuleParameters) : base(gameMode)
		{
			_duelRaceModeModuleParameters = duelRaceModeModuleParameters;
			// Thresholds are converted to km/h once so each collision check compares directly
			// against the km/h velocities in CollisionEventArgs.
			_minNormalImpactCollisionSpeed = duelRaceModeModuleParameters.MinNormalImpactCollisionSpeed.ToKmh();
			_minTangentialImpactCollisionSpeed = duelRaceModeModuleParameters.MinTangentialImpactCollisionSpeed.ToKmh();
			_minNormalFrictionCollisionSpeed = duelRaceModeModuleParameters.MinNormalFrictionCollisionSpeed.ToKmh();
			_minTangentialFrictionCollisionSpeed = duelRaceModeModuleParameters.MinTangentialFrictionCollisionSpeed.ToKmh();
		}

		public override void OnGameModeStop()
		{
			// Both race events were hooked to the same handler in OnGameModeStart, so both are
			// unhooked here.
			if (RaceMode != null)
			{
				RaceMode.RaceStarted -= OnRaceStarted;
				RaceMode.RestartRace -= OnRaceStarted;
			}

			_duelRaceModeSetup = null;
			_racingLineDataCacheSystem = null;
			if (_sortedRacerDatas != null)
			{
				// Every entry is detached and disposed; the list stays null afterwards until
				// RetrieveRacers creates a new one.
				foreach (RacerDuelDatas racer in _sortedRacerDatas)
				{
					racer.OnDuelRacerCollision -= OnRacerDuelCollision;
					racer.Dispose();
				}

				_sortedRacerDatas.Clear();
				_sortedRacerDatas = null;
			}

			_onModuleInitEvent = null;
			_onPlayersLifeUpdateEvent = null;
			_onDistanceUpdatedEvent = null;
			
			PauseManager.Instance.UnregisterPausable(this);
			
			base.OnGameModeStop();
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			// On failure this returns before subscribing to race events or registering for pause,
			// so no duel is ever initialized.
			bool success = GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out IRaceModeSetup setup);
			if (!success)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>($"There is no {nameof(IRaceModeSetup)} !");
				return;
			}

			// The cast yields null when the current setup is not a DuelRaceModeSetup.
			_duelRaceModeSetup = setup as DuelRaceModeSetup;
			// Start and restart share one handler, so a restart resets timers, damage and racer
			// entries exactly as a first start does.
			RaceMode.RaceStarted += OnRaceStarted;
			RaceMode.RestartRace += OnRaceStarted;
			
			PauseManager.Instance.RegisterPausable(this);
		}

		private void OnRaceStarted()
		{
			// The first distance refresh happens 0.1 s after the start, and the first life tick
			// after CounterDelay seconds.
			_updateRacerDistanceTimer = UPDATE_RACER_DISTANCE_DELAY;
			_updateRacerLifeTimer = _duelRaceModeSetup.CounterDelay;
			_duelElapsedTime = 0f;
			_damages = 0f;
			_distanceBetweenPlayer = 0f;

			World world = CommonDOTSManager.Instance.GetMainWorld();
			_racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();
			// Old entries are unsubscribed and disposed before RetrieveRacers replaces the list,
			// so no handler stays on stale racers after a restart.
			if (_sortedRacerDatas != null && _sortedRacerDatas.Count > 0)
			{
				foreach (RacerDuelDatas racer in _sortedRacerDatas)
				{
					racer.OnDuelRacerCollision -= OnRacerDuelCollision;
					racer.Dispose();
				}
			}

			RetrieveRacers();
			RetrieveRacingLine();

			// Cleared only after racers and racing line are in place, so Update never ticks a
			// half-built duel.
			_isOnePlayerDead = false;
			_onModuleInitEvent?.Invoke();
		}

		private void RetrieveRacers()
		{
			List<IRacer> racers = new();
			if (!GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>("ALERT ! There is no RacersManagementModule in the game mode. This is highly anormal...");
				return;
			}

			racersManagementModule.GetPlayerRacers(ref racers);
			// With a single human player, AI racers are appended as the opponent; with two or more
			// players none are added.
			if (!HasStrictlyMoreThanOnePlayer())
			{
				racers.AddRange(GCU3RaceModeHelpers.TryRetrieveIAs());
			}

			_sortedRacerDatas = new List<RacerDuelDatas>();
			foreach (IRacer racer in racers)
			{
				_sortedRacerDatas.Add(new RacerDuelDatas(racer, _duelRaceModeSetup.TotalLife));
			}

			// Having more than two racers only logs; distance and damage still use just the first
			// two entries.
			if (_sortedRacerDatas.Count > NUMBER_OF_PLAYER_EXPECTED)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"ALERT ! There is [{_sortedRacerDatas.Count}] racers, this gamemode should have [{NUMBER_OF_PLAYER_EXPECTED}] racers ! This is highly anormal...");
			}

			// Only player-controlled racers are subscribed, so collision damage is applied to
			// player racers only.
			foreach (RacerDuelDatas racerDuelData in _sortedRacerDatas)
			{
				if (racerDuelData.Racer.VehicleActor.IsControlledByPlayer)
				{
					racerDuelData.OnDuelRacerCollision += OnRacerDuelCollision;
				}
			}
		}

		private void RetrieveRacingLine()
		{
			bool success = GCU3RaceModeHelpers.TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer);
			if (!success)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("Racing Line Data container not found : sould never happen !");
				return;
			}

			// The main route length turns lap-normalized progress into a traveled distance in
			// UpdateRacersDistance.
			_racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);
			_racingLineLength = _racingLine.GetMainRouteLength();
		}

		public override void Update(float time)
		{
			// While paused, even base.Update is skipped.
			if (_isPaused)
				return;

			base.Update(time);

			if (_isOnePlayerDead)
			{
				return;
			}

			// Elapsed time uses Time.deltaTime rather than the time argument, and feeds the damage
			// multiplier curve.
			_duelElapsedTime += Time.deltaTime;

			#region Update distance
			// The timer is reset only inside UpdateRacersDistance after a successful two-racer
			// computation; with fewer racers it stays at or below zero and a refresh is retried
			// every frame.
			if (_updateRacerDistanceTimer <= 0f)
			{
				UpdateRacersDistance();
			}
			else
			{
				_updateRacerDistanceTimer -= Time.deltaTime;
			}

			#endregion // Distance
			
			#region Update life
			// UpdatePlayersLife resets this timer only when a racer behind exists.
			if (_updateRacerLifeTimer <= 0f)
			{
				UpdatePlayersLife();
			}
			else
			{
				_updateRacerLifeTimer -= Time.deltaTime;
			}
			#endregion // Life
		}

		private void UpdateRacersDistance()
		{
			RacingLineDataCacheSystem.RacingLineUserData data = default;
			foreach (RacerDuelDatas racerData in _sortedRacerDatas)
			{
				if (!_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(racerData.Racer.VehicleActor.DynamicsModule.Dynamics.EntityECS, out data))
				{
					IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>($"Can't find any RacingLineUserData for the racer [{racerData.Racer.Id}]");
					continue;
				}

				int mainCount = data.lapIndex;
				// The setup is fetched for each racer to read EnableHighwayTraffic; a failure
				// skips that racer's update.
				bool success = GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out IRaceModeSetup raceModeSetup);
				if (!success)
				{
					IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>($"There is no {nameof(IRaceModeSetup)} !");
					continue;
				}

				// Example: route length 2000, lapIndex 1, normalizedDistance 0.25 gives 2000 + 500
				// = 2500. A negative lapIndex drops the offset, giving a value at or below zero,
				// which is clamped to 0.
				float offset = (data.lapIndex < 0) ? 0 : data.normalizedDistance;
				float traveledDistance = mainCount * _racingLineLength + (offset * _racingLineLength);
				racerData.TraveledDistance = (traveledDistance <= 0f) ? 0 : traveledDistance;
				racerData.ApproximatedPosition = RacingLineHelpers.GetApproximatePosition(_racingLine, data.racingLineRegistrationData);
				// Off the main route with highway traffic enabled, the lap-based gap is replaced
				// by the straight-line gap between approximate positions.
				bool racerIsOnHighway = data.racingLineRouteStatus.CurrentRouteId == _racingLine.GetMainRouteId();
				racerData.UseApproximatedPosition = !racerIsOnHighway && raceModeSetup.EnableHighwayTraffic;
			}

			if (_sortedRacerDatas.Count < 2)
			{
				return;
			}

			// Only the first two entries are compared, whatever the list length.
			RacerDuelDatas usedA = _sortedRacerDatas[0];
			RacerDuelDatas usedB = _sortedRacerDatas[1];
			_distanceBetweenPlayer = ComputeDistanceBetweenPlayer(usedA, usedB);
			// Refreshing _damages here lets the exposed Damages value follow the gap at every
			// refresh, not only on life ticks.
			ComputeDamagesTaken();

			_onDistanceUpdatedEvent?.Invoke();

			_updateRacerDistanceTimer = UPDATE_RACER_DISTANCE_DELAY;
		}

		private float ComputeDistanceBetweenPlayer(RacerDuelDatas racer1,
			RacerDuelDatas racer2)
		{
			// If either racer is off the main route, the Euclidean distance is used. Otherwise the
			// gap is the difference in traveled distance, e.g. 2500 and 2320 give 180.
			if (racer1.UseApproximatedPosition || racer2.UseApproximatedPosition)
			{
				return math.length(racer1.ApproximatedPosition - racer2.ApproximatedPosition);
			}
			return math.abs(racer1.TraveledDistance - racer2.TraveledDistance);
		}

		/// <summary>
		/// Applies the distance damages to the racer behind.
		/// </summary>
		private void UpdatePlayersLife()
		{
			if (_isOnePlayerDead)
			{
				return;
			}

			// Picks the smallest traveled distance; because the comparison is strict, the earlier
			// entry wins a tie.
			RacerDuelDatas racerBehind = GetRacerBehind();
			if (racerBehind == null)
			{
				return;
			}

			ComputeDamagesTaken();

			// Life is clamped at 0. For example, life 15 minus damage 20 gives 0, which ends the
			// duel below.
			racerBehind.PlayerLife = Math.Max(racerBehind.PlayerLife - _damages, 0);
			_updateRacerLifeTimer = _duelRaceModeSetup.CounterDelay;

			if (racerBehind.PlayerLife <= 0)
			{
                // With no exclusion, the entry with the largest traveled distance is flagged as
                // winner.
                GetRacerInFront().HasWin = true;
                _isOnePlayerDead = true;
			}

			_onPlayersLifeUpdateEvent?.Invoke(racerBehind);
		}

		private void ComputeDamagesTaken()
		{
			// Caps a single distance-damage value at MaxLifeLostLimit percent of TotalLife; for
			// example, 100 life with limit 20 gives a cap of 20.
			float maxLifeLost = _duelRaceModeSetup.TotalLife * (_duelRaceModeModuleParameters.MaxLifeLostLimit * 0.01f);
			float distanceToDuelTimeClamped = Mathf.Min(_duelElapsedTime, _duelRaceModeModuleParameters.DuelMaxTime);

			// Example: 60 s into a 120 s DuelMaxTime gives t = 0.5, and the default curve from 1
			// to 4 returns 2.5. A gap of 10 then gives 25, which is capped to 20.
			float t = distanceToDuelTimeClamped / _duelRaceModeModuleParameters.DuelMaxTime;
			float multiplier = _duelRaceModeModuleParameters.DamageMultiplierCurve.Evaluate(t);

			float damageTaken = Mathf.Min(_distanceBetweenPlayer * multiplier, maxLifeLost);
			_damages = damageTaken;
		}

		private void OnRacerDuelCollision(RacerDuelDatas racerDuelData, CollisionEventArgs collisionEventArgs)
        {
	        if (_isPaused)
		        return;
	        
            if (_isOnePlayerDead)
                return;
            
            // _lastCollisionFrame is set only after damage is applied, so non-damaging contacts do
            // not block a later one in the same frame.
            if (_lastCollisionFrame == Time.frameCount)
                return;

            if (collisionEventArgs.CollisionType == CollisionType.Debris)
                return;

            if (collisionEventArgs.CollisionType == CollisionType.Impact)
            {
                // Both speeds must be strictly above their thresholds; if either is at or below
                // its threshold, the contact is ignored. Friction below follows the same rule with
                // its own thresholds.
                if (collisionEventArgs.NormalVelocityInKmph <= _minNormalImpactCollisionSpeed ||
                    collisionEventArgs.TangentialVelocityInKmph <= _minTangentialImpactCollisionSpeed)
                {
                    return;
                }
            }

            if (collisionEventArgs.CollisionType == CollisionType.Friction)
            {
                if (collisionEventArgs.NormalVelocityInKmph <= _minNormalFrictionCollisionSpeed ||
                    collisionEventArgs.TangentialVelocityInKmph <= _minTangentialFrictionCollisionSpeed)
                {
                    return;
                }
            }

            // Zero means no vehicle transform or a zero computed damage; the contact is then
            // dropped without setting the frame or raising the event.
            float damageTaken = ComputeCollisionDamage(racerDuelData, collisionEventArgs);
            if (damageTaken == 0)
                return;

            racerDuelData.PlayerLife = Math.Max(racerDuelData.PlayerLife - damageTaken, 0);
            if (racerDuelData.PlayerLife <= 0)
            {
                // The hurt racer is excluded, so the winner is the furthest of the other racers.
                GetRacerInFront(racerDuelData).HasWin = true;
                _isOnePlayerDead = true;
            }

            _lastCollisionFrame = Time.frameCount;
            _onPlayersCollideEvent?.Invoke(racerDuelData, damageTaken);
        }

		private float ComputeCollisionDamage(RacerDuelDatas racer, CollisionEventArgs collision)
		{
			Transform vehicleTransform = racer.Racer.VehicleActor?.transform;
			if (vehicleTransform == null)
			{
				return 0f;
			}
			
			Vector3 forward = vehicleTransform.forward;

			// Gives 1 when the negated collision normal points along the vehicle's forward axis,
			// and 0 when it is perpendicular or behind; AngleFloor then lifts it so no accepted
			// contact scales to zero.
			float angleMultiplier = Mathf.Clamp01(Vector3.Dot(-collision.Normal, forward));
			if (angleMultiplier < _duelRaceModeModuleParameters.AngleFloor)
				angleMultiplier = _duelRaceModeModuleParameters.AngleFloor;

			float tangential = collision.TangentialVelocityInKmph;

			float dmgMin, dmgMax;
			AnimationCurve curve;
			Vector2 velocityRange;

			switch (collision.CollisionType)
			{
				case CollisionType.Friction:
					dmgMin = _duelRaceModeModuleParameters.MinFrictionDamageTaken;
					dmgMax = _duelRaceModeModuleParameters.MaxFrictionDamageTaken;
					curve = _duelRaceModeModuleParameters.CollisionFrictionDamageCurve;
					velocityRange = _duelRaceModeModuleParameters.FrictionVelocityRangeKmph;
					break;

				case CollisionType.Impact:
				default:
					dmgMin = _duelRaceModeModuleParameters.MinImpactDamageTaken;
					dmgMax = _duelRaceModeModuleParameters.MaxImpactDamageTaken;
					curve = _duelRaceModeModuleParameters.CollisionImpactDamageCurve;
					velocityRange = _duelRaceModeModuleParameters.ImpactVelocityRangeKmph;
					break;
			}

			// Example: range 0..150, tangential 75, linear curve gives 0.5, and Lerp(0.1, 10, 0.5)
			// = 5.05. With angle 1 and global multiplier 2, the damage is 10.1.
			float normalized = InverseLerpSafe(velocityRange.x, velocityRange.y, tangential);
			float curved = curve.Evaluate(normalized);
			float baseDamage = Mathf.Lerp(dmgMin, dmgMax, curved);

			// Friction damage is scaled by frame time, so it acts as a per-second rate while
			// contact lasts; impact damage is applied whole, once.
			float deltaTimeMultiplier = collision.CollisionType == CollisionType.Friction ? Time.deltaTime : 1f;

			float damage = baseDamage * angleMultiplier * _duelRaceModeModuleParameters.CollisionGlobalMultiplier * deltaTimeMultiplier;

			return Mathf.Max(0f, damage);
		}

		private static float InverseLerpSafe(float a, float b, float v)
		{
			// A range narrower than 0.5 becomes a step: 1 at or above b, otherwise 0. This avoids
			// dividing by a near-zero span.
			if (Mathf.Abs(b - a) < 0.5f)
				return v >= b ? 1f : 0f;
			return Mathf.Clamp01((v - a) / (b - a));
		}

		public RacerDuelDatas GetRacerBehind()
		{
			RacerDuelDatas racerDuelData = null;
			foreach (RacerDuelDatas data in _sortedRacerDatas)
			{
				if (racerDuelData == null || data.TraveledDistance < racerDuelData.TraveledDistance)
				{
					racerDuelData = data;
				}
			}
			return racerDuelData;
		}

		/// <summary>
		/// Picks the largest traveled distance, skipping the given entry when one is passed; the
		/// earlier entry wins a tie.
		/// </summary>
		public RacerDuelDatas GetRacerInFront(RacerDuelDatas racerDuelDatasToExclude = null)
		{
			RacerDuelDatas racerDuelData = null;
			foreach (RacerDuelDatas data in _sortedRacerDatas)
			{
				if (racerDuelDatasToExclude == null || data != racerDuelDatasToExclude)
				{
					if (racerDuelData == null || data.TraveledDistance > racerDuelData.TraveledDistance)
					{
						racerDuelData = data;
					}
				}
			}
			return racerDuelData;
		}

        /// <summary>
        /// Returns the first entry flagged as winner, or null while no life has reached zero.
        /// </summary>
        public RacerDuelDatas GetWinnerDuelData()
        {
            foreach (RacerDuelDatas data in _sortedRacerDatas)
            {
                if (data.HasWin)
                {
                    return data;
                }
            }
            return null;
        }

		/// <summary>
		/// Logs an error and returns null when no entry has that racer id.
		/// </summary>
		public RacerDuelDatas GetDuelRacerFromID(int racerId)
		{
			foreach (RacerDuelDatas data in _sortedRacerDatas)
			{
				if (data.Racer.Id == racerId)
				{
					return data;
				}
			}
			IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>("Can't find a [RacerDuelDatas] with this ID !");
			return null;
		}

		/// <summary>
		/// Only raises OnDuelFinished; no module state changes here.
		/// </summary>
		public void EndDuelRacemode()
		{
			_onDuelFinishedEvent?.Invoke();
		}

		/// <summary>
		/// Update and collision handling both check this flag, so timers and elapsed time freeze
		/// while paused.
		/// </summary>
		public void OnGamePaused()
		{
			_isPaused = true;
		}

		public void OnGameResumed()
		{
			_isPaused = false;
		}

		/// <summary>
		/// Counts human player racers only; AI racers are not included.
		/// </summary>
		public bool HasStrictlyMoreThanOnePlayer()
		{
			if (!GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>("ALERT ! There is no RacersManagementModule in the game mode. This is highly anormal...");
			}

			List<IRacer> racers = new();
			racersManagementModule.GetPlayerRacers(ref racers);

			return racers.Count > 1;
		}
	}
}
