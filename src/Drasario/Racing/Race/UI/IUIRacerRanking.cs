/*
 * Shows the viewed racer's race position and can smooth it over time so brief rank swaps are not
 * shown. RacerViewInitialized stores the vehicle's race module, looks up the racers management
 * module and subscribes to GameModeStarted. That handler runs once: it reads the racer count,
 * creates the limiter and sets Initialized, then calls the RankingInitialized hook for subclasses.
 * After that, subclasses read GetPlayerRank, whose limiter advances in LateUpdate.
 */
using Drasario.Core.Game;
using Drasario.CoreUI.Tools;
using Drasario.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
    public abstract class IUIRacerRanking : UIRacerMetricsBehaviour
    {
        private IVehicleActorRaceModule _raceModule;
        private RacersManagementModule _racersManagementModule;
        private int _totalRacersCount;
        private bool _initialized;
        /// <summary>
        /// Stays null when the duration is not positive, and GetPlayerRank then returns the raw
        /// rank.
        /// </summary>
        private ValueFluctuationLimiter<int> _fluctuationLimiter;
        
        [SerializeField] private float _fluctuationLimiterDuration = 0.5f; // Value in seconds
        
        
        public int TotalRacersCount => _totalRacersCount;
        public bool Initialized => _initialized;

        protected abstract void RankingInitialized();

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // Unsubscribes first so the setup below runs only once, even if another game mode
            // starts later.
            GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            
            _totalRacersCount = _racersManagementModule.RacersCount;
            if (_fluctuationLimiterDuration > 0f)
            {
                _fluctuationLimiter = new ValueFluctuationLimiter<int>(_fluctuationLimiterDuration);
            }
            
            _initialized = true;
            RankingInitialized();
        }

        protected override void RacerViewInitialized(RacerView racerView)
        {
            _raceModule = racerView.Racer.VehicleActor.RaceModule;
            // When the module is missing, the object is disabled without subscribing to
            // GameModeStarted, so Initialized stays false.
            if (!(GameModeManager.Instance.CurrentGameMode as RaceMode).TryGetFirstModuleOfType(out _racersManagementModule))
            {
                Drasario.Common.Logger.LogError(GetType().Name, "No RacersManagementModule");
                gameObject.SetActive(false);
                return;
            }
            
            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
        }
        
        protected override void OnDestroy()
        {
            _raceModule = null;
            _racersManagementModule = null;
            _fluctuationLimiter = null;
            // Only unsubscribes while a manager instance still exists.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }

            base.OnDestroy();
        }


        protected virtual void LateUpdate()
        {
            if (_fluctuationLimiter != null)
            {
                // Advances the limiter by the frame time, so its smoothing window is measured in
                // seconds.
                _fluctuationLimiter.Update(Time.deltaTime);
            }
        }
        
        protected int GetPlayerRank()
        {
            if (_raceModule == null)
            {
                // A rank of 0 means no race module has been bound yet.
                return 0;
            }
            
            int rawRankValue = _raceModule.RaceRanking;
            return _fluctuationLimiter != null ? _fluctuationLimiter.GetFilteredValue(rawRankValue) : rawRankValue;
        }
    }
}
