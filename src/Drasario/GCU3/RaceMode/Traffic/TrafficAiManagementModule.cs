/*
 * Supplies a TrafficAiManager for race AI and drives it from the countdown. At countdown start it
 * schedules a racing-line route status reset and enables revving; at countdown end it disables
 * revving. Creating the manager needs both the traffic management and the racers management
 * modules, or null is returned. The countdown subscriptions are made at game-mode start only if a
 * CountdownModule exists, and Delete removes them.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.Ai.DOTS;
using Drasario.Racing.Game;
using Drasario.RoadGraph;

namespace Drasario.GCU3.RaceMode.Traffic
{
    using Racing = Drasario.Racing;
    public sealed class TrafficAiManagementModule : IRaceAiManagementModule
    {
        private CountdownModule _countdownModule;

        public TrafficAiManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (GameMode.TryGetFirstModuleOfType<CountdownModule>(out _countdownModule))
            {
                _countdownModule.CountdownStarted += OnCountDownStarted;
                _countdownModule.CountdownFinished += OnCountDownFinished;
            }
        }
        
        public override void Delete()
        {
            if (_countdownModule != null)
            {
                _countdownModule.CountdownStarted -= OnCountDownStarted;
                _countdownModule.CountdownFinished -= OnCountDownFinished;
                _countdownModule = null;
            }
            
            base.Delete();
        }
        
        protected override IAiManager CreateAiManager()
        {
            // Both modules must be found; if either is missing, no manager is created and the
            // countdown handlers below do nothing.
            if (GameMode.TryGetFirstModuleOfType<TrafficManagementModule>(out var trafficManagementModule)
                && GameMode.TryGetFirstModuleOfType<Racing.Game.IRacersManagementModule>(out var racersManagementModule))
            {
                return new TrafficAiManager(
                    CommonDOTSManager.Instance.GetMainWorld(), 
                    racersManagementModule,
                    trafficManagementModule);
            }

            return null;
        }

        private void OnCountDownStarted()
        {
            // The type test skips the jobs when AiManager is null or of another type, as happens
            // when CreateAiManager returned null.
            if (AiManager is TrafficAiManager trafficAiManager)
            {
                trafficAiManager.ScheduleResetRacingLineRouteStatusJob();
                // Revving is enabled only for the countdown; OnCountDownFinished turns it off
                // again.
                trafficAiManager.ScheduleEnableRevvJob(true);
            }
        }
        
        private void OnCountDownFinished()
        {
            if (AiManager is TrafficAiManager trafficAiManager)
            {
                trafficAiManager.ScheduleEnableRevvJob(false);
            }
        }
    }
}
