/*
 * Adds one to the objective's integer progress for each finished race in which the player did not
 * give up and the requirement's condition validator passes.
 */
using Drasario.Common;
using static Drasario.Game.Objectives.ObjectivesLoggerTag;
using Drasario.Game.Objectives.Runtime;

namespace Drasario.Racing.Objectives.Requirements
{
    public class FinishRacesRuntimeRequirement : IRacingRuntimeRequirement<FinishRaceRequirement>
    {
        public FinishRacesRuntimeRequirement(IObjective objective, FinishRaceRequirement requirement) : base(objective,
            requirement)
        {
        }

        protected override void OnRaceFinished(bool playerGaveUp, float raceTime)
        {
            // The give-up check comes first, so the validator is never evaluated for abandoned
            // races.
            if(playerGaveUp)
                return;
            if(Requirement.ConditionValidator.Evaluate())
                Objective.AddProgressionInt(this, 1);
        }

        public override void RetrieveStartingValues()
        {
            
        }
    }
}
