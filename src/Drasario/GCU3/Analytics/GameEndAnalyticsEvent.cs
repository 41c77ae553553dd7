/*
 * Adds up whole seconds spent in race, performance shop and car dealer game modes while active,
 * and sends one "game_end" event when the application quits. The base class forwards game mode
 * start and stop notifications. A start records Time.time, and the matching stop adds the elapsed
 * time to one counter chosen by the mode's type.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Analytics
{
    public sealed class GameEndAnalyticsEvent : IBaseGameModeChangedAnalyticsEvent
    {
        private int _raceTime = 0;
        private int _carDealerTime = 0;
        private int _pershopTime = 0;
        private int _freePlayTime = 0;
        private int _splitscreenTime = 0;

        /// <summary>
        /// Time.time at the last mode start; a stop with no earlier start measures from zero.
        /// </summary>
        private float _timer = 0f;
        
        protected override string EventType => "game_end";

        protected override void SerializeInternal(ISerializer serializer)
        {
            serializer.Serialize(ref _raceTime, "race_time");
            serializer.Serialize(ref _carDealerTime, "car_dealer_time");
            serializer.Serialize(ref _pershopTime, "perfshop_time");
            serializer.Serialize(ref _freePlayTime, "free_play_time");
            serializer.Serialize(ref _splitscreenTime, "splitscreen_time");
        }

        public override void Activate()
        {
            base.Activate();
            
            Application.quitting += OnApplicationQuit;
        }

        public override void Deactivate()
        {
            Application.quitting -= OnApplicationQuit;
            
            base.Deactivate();
        }

        protected override void OnGameModeStarted(IGameMode mode)
        {
            _timer = Time.time;
        }

        protected override void OnGameModeStopped(IGameMode mode)
        {
            // Each stop truncates on its own, e.g. starting at 10.0 and stopping at 75.9 adds 65
            // and drops 0.9 seconds. The first matching type check wins, and modes that match none
            // are not counted.
            float sessionTime = Time.time - _timer;
            
            if (mode is IGCU3RaceMode)
            {
                _raceTime += (int)sessionTime;
            }
            else if (mode is PerformanceShopGameMode)
            {
                _pershopTime += (int)sessionTime;
            }
            else if (mode is CarDealerGameMode)
            {
                _carDealerTime += (int)sessionTime;
            }
        }

        private void OnApplicationQuit()
        {
            // Detaching first means the event is sent once even if quitting fires again; the later
            // removal in Deactivate then finds no handler and has no effect.
            Application.quitting -= OnApplicationQuit;

            SendEvent();
        }
    }
}
