/*
 * When a race finishes and the requirement's condition validator passes, adds the race player's
 * dynamics distance to the objective as float progress. Nothing is captured at start.
 */
using Drasario.Common;
using static Drasario.Game.Objectives.ObjectivesLoggerTag;
using Drasario.Game.Objectives.Runtime;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;

namespace Drasario.Racing.Objectives.Requirements
{
    public class DistanceRuntimeRequirement : IRacingRuntimeRequirement<DistanceRequirement>
    {
        public DistanceRuntimeRequirement(IObjective objective, DistanceRequirement requirement) : base(objective,
            requirement)
        {
            
        }

        public override void RetrieveStartingValues()
        {
            
        }

        protected override void OnRaceFinished(bool playerGaveUp, float raceTime)
        {
            if (Requirement.ConditionValidator.Evaluate())
            {
                IRacer player = GameMode.RacersManagementModule.GetFirstRacer(ActorType.RacePlayer);
                // Without a player racer, it logs a warning and adds nothing. The give-up flag is
                // not checked, so a race the player gave up still adds its distance.
                if(player == null)
                {
                    IDrasarioLogger.LogWarning<RequirementsTag>($"There's no hero racer in the race mode !");
                    return;
                }
                
                float distance = player.VehicleActor.DynamicsModule.Distance;
                Objective.AddProgressionFloat(this, distance);
            }
        }
    }
}
