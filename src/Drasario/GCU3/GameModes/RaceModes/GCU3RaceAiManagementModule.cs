/*
 * Race-mode AI module that creates a GCU3AiManager for the main DOTS world and ties AI state to
 * the race countdown. CreateAiManager needs a racers management module in the game mode and
 * returns null without one. On start the module finds the first countdown module and listens to
 * its events. Countdown start forces each racer onto a new racing line route and enables revving;
 * countdown finish enables the elapsed-time component and disables revving. Game mode stop
 * disables the elapsed-time component again, and Delete removes the listeners.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.GCU3.AI.DOTS;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Game;
using Unity.Entities;

namespace Drasario.GCU3.GameModes.RaceModes
{
    public sealed class GCU3RaceAiManagementModule : IRaceAiManagementModule
    {
        #region Private Fields

        /// <summary>
        /// Set only when the game mode has a countdown module; without one, no countdown handlers
        /// are registered and RemoveListeners has nothing to undo.
        /// </summary>
        private CountdownModule _countdownModule;

        #endregion //Private Fields

        #region Constructors

        public GCU3RaceAiManagementModule(Drasario.Racing.Game.RaceMode raceMode) : base(raceMode) { }

        #endregion //Constructors

        #region IGameMode

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (GameMode.TryGetFirstModuleOfType(out _countdownModule))
            {
                _countdownModule.CountdownStarted += OnCountDownStarted;
                _countdownModule.CountdownFinished += OnCountDownFinished;
            }
        }

        public override void OnGameModeStop()
        {
            //Destroy the elapsed time component to prevent timer from running during countdown and after game mode ended
            AiManager.DisableElapsedTimeComponent();

            base.OnGameModeStop();
        }

        public override void Delete()
        {
            RemoveListeners();
            base.Delete();
        }

        #endregion //IGameMode

        #region Protected Methods

        protected override IAiManager CreateAiManager()
        {
            if(GameMode.TryGetFirstModuleOfType(out IRacersManagementModule racersManagementModule))
            {
                return new GCU3AiManager(CommonDOTSManager.Instance.GetMainWorld(), racersManagementModule);
            }

            return null;
        }

        #endregion //Protected Methods

        #region Private Methods

        /// <summary>
        /// Clearing the field after unsubscribing turns any later call into a no-op.
        /// </summary>
        private void RemoveListeners()
        {
            if (_countdownModule != null)
            {
                _countdownModule.CountdownStarted -= OnCountDownStarted;
                _countdownModule.CountdownFinished -= OnCountDownFinished;
                _countdownModule = null;
            }
        }

        private void OnCountDownStarted()
        {
            // The GCU3 jobs exist only on GCU3AiManager; if the manager is of another type or is
            // null, the pattern check fails and nothing is scheduled.
            if (AiManager is GCU3AiManager aiManager)
            {
                aiManager.ScheduleResetRacingLineRouteStatusJob();
                aiManager.ScheduleEnableRevvJob(true);
            }
        }

        private void OnCountDownFinished()
        {
            //Instanciate the elapsed time component to let the timer start at the race start.
            AiManager.EnableElapsedTimeComponent();

            // Revving is switched off only when the manager is a GCU3AiManager; the elapsed-time
            // component above is enabled for any manager.
            if (AiManager is GCU3AiManager aiManager)
            {
                aiManager.ScheduleEnableRevvJob(false);
            }
        }

        #endregion //Private Methods
    }
}
