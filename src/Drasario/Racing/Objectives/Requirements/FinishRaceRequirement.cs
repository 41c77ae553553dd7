/*
 * Objective requirement data listed under the racing menu path. Each call builds a new
 * FinishRacesRuntimeRequirement for the objective it is given.
 */
using Drasario.Common;
using Drasario.Game.Objectives.Requirements;
using Drasario.Game.Objectives.Runtime;

namespace Drasario.Racing.Objectives.Requirements
{
    [MenuPath("Objectives requirements/Racing/Finish race requirement")]
    public class FinishRaceRequirement : IBaseRequirement
    {
        public override IRuntimeObjectiveRequirement CreateRuntimeRequirementForObjective(IObjective objective)
        {
            return new FinishRacesRuntimeRequirement(objective, this);
        }
    }
}
