/*
 * Base class for racing objective requirements. While the target race mode runs, it subscribes to
 * that mode's RaceStarted and RaceFinished events and forwards them to virtual handlers, both
 * empty here, for subclasses to override. Subscribing happens when the mode starts and
 * unsubscribing when it stops.
 */
using Drasario.Game.Objectives.Requirements;
using Drasario.Game.Objectives.Runtime;
using Drasario.Racing.Game;

namespace Drasario.Racing.Objectives.Requirements
{
    public abstract class IRacingRuntimeRequirement<T_Requirement> : IGameModeRuntimeObjectiveRequirement<T_Requirement,RaceMode>
        where T_Requirement : IBaseRequirement
    {
        protected IRacingRuntimeRequirement(IObjective objective, T_Requirement requirement) : base(objective, requirement)
        {
        }

        protected override void OnTargetGameModeStarted()
        {
            RegisterOnRaceMode();
        }

        protected override void OnTargetGameModeStopped()
        {
            UnregisterFromRaceMode();
        }
        
        
        private void RegisterOnRaceMode()
        {
            // With no game mode, nothing is subscribed. UnregisterFromRaceMode removes the same
            // two handlers, so each start paired with a stop leaves no subscription behind.
            if (GameMode != null)
            {
                GameMode.RaceStarted += OnRaceStarted;
                GameMode.RaceFinished += OnRaceFinished;
            }
        }

        private void UnregisterFromRaceMode()
        {
            if (GameMode != null)
            {
                GameMode.RaceStarted -= OnRaceStarted;
                GameMode.RaceFinished -= OnRaceFinished;
            }
        }

        protected virtual void OnRaceStarted()
        {
        }

        protected virtual void OnRaceFinished(bool playerGaveUp, float raceTime)
        {
        }

    }
}
