/*
 * Waits until the score module reports the hero's score, then calls FinishRace(false) on the race
 * mode and ends the state. If the player gave up, it ends straight away without finishing the
 * race. If there is no score module, it logs an error and finishes at once. It listens to
 * HeroScoreAssigned only while waiting, and FinishRace, the handler and Delete each remove that
 * subscription.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3HeroScoreAssignmentState : IGameModeFsmState
    {
        private IScoreModule _scoreModule;

        public GCU3HeroScoreAssignmentState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
        }

        public override void Delete()
        {
            if (_scoreModule != null)
            {
                _scoreModule.HeroScoreAssigned -= OnHeroScoreAssigned;
                _scoreModule = null;
            }

            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            
            // The give-up path skips FinishRace entirely, so the race mode is not told to finish
            // from here.
            if (GameMode is IGCU3RaceMode raceMode && raceMode.HasGiveUp)
            {
                RequestStateEnd();
                return;
            }  
            
            if (!GameMode.TryGetFirstModuleOfType(out _scoreModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, "No IScoreModule", null);
                FinishRace();
            }
            else if (_scoreModule.IsHeroScoreAssigned())
            {
                // The score was assigned before this state began, so no event will come; finish
                // now rather than subscribing.
                FinishRace();
            }
            else
            {
                _scoreModule.HeroScoreAssigned += OnHeroScoreAssigned;
            }
        }

        private void FinishRace()
        {
            if (_scoreModule != null)
            {
                _scoreModule.HeroScoreAssigned -= OnHeroScoreAssigned;
            } 
            (GameMode as IGCU3RaceMode).FinishRace(false);
            RequestStateEnd();
        }

        private void OnHeroScoreAssigned()
        {
            // FinishRace removes the handler again; removing a handler that is no longer attached
            // does nothing for a C# event.
            _scoreModule.HeroScoreAssigned -= OnHeroScoreAssigned;
            FinishRace();
        }
    }
}
