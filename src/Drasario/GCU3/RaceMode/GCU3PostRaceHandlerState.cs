using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;

namespace Drasario.GCU3.RaceMode
{
    /// <summary> IGameModeFsmState that manages the Start, Execution and Stop of an IGameMode IPostRaceHandler. </summary>
    /// <remarks> This IGameModeFsmState tries to retrieve the IPostRaceHandler from the IGameMode's IGameModeData. </remarks>
    public sealed class GCU3PostRaceHandlerState : IGameModeFsmState
    {
        private IPostRaceHandler _postRaceHandler = null;

        public GCU3PostRaceHandlerState(int stateId, IGCU3RaceMode raceMode, int nextStateId = int.MinValue) : base(stateId, raceMode, nextStateId)
        {
            // Without GCU3RaceModeData the handler stays null and the state ends immediately on
            // entry.
            if (!((raceMode as IGameMode).Data is GCU3RaceModeData gcu3GameModeData))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"[GCU3PostRaceHandlerState] This IGameModeData is not a GCU3RaceModeData !", null);
                return;
            }

            _postRaceHandler = gcu3GameModeData.PostRaceHandler;
            return;
        }

        public override void Delete()
        {
            if (_postRaceHandler != null)
            {
                _postRaceHandler.Finished -= OnPostRaceHandlerFinished;
                _postRaceHandler.Delete();
            }

            base.Delete();
        }

        public override void Initialize()
        {
            base.Initialize();
            
            if (_postRaceHandler != null)
            {
                // Subscribing during Initialize ensures a Finished event raised while the handler
                // runs is not missed.
                _postRaceHandler.Finished += OnPostRaceHandlerFinished;
                _postRaceHandler.Initialize(); 
            }
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            // With a handler, the state stays active after Start; the Finished callback requests
            // its end.
            if (_postRaceHandler != null)
            {
                _postRaceHandler?.Start();
                return;
            }
            
            RequestStateEnd();
        }

        public override void OnExitState()
        {
            if (_postRaceHandler != null)
            {
                _postRaceHandler?.Stop();
            }

            base.OnExitState();
        }

        /// <summary>
        /// Unsubscribes and requests the state end when the handler finishes.
        /// </summary>
        private void OnPostRaceHandlerFinished()
        {
            if (_postRaceHandler != null)
            {
                _postRaceHandler.Finished -= OnPostRaceHandlerFinished;
            }

            RequestStateEnd();
        }
    }
}
