using Drasario.Game.Objectives.Runtime;
using Drasario.Serialization;

namespace Drasario.Game.Objectives.Requirements
{
    /// <summary>
    /// Root holder of an objective's requirement tree; with no root there is nothing to build or
    /// visit.
    /// </summary>
    public class RequirementValidator
    {
        [DtdSerializeField]
        private IObjectiveRequirement _requirementsRoot;

        public IRuntimeObjectiveRequirement CreateRuntimeRequirementForObjective(IObjective objective)
        {
            return _requirementsRoot?.CreateRuntimeRequirementForObjective(objective);
        }

        public void AcceptVisitor(IRequirementVisitor visitor)
        {
            _requirementsRoot?.AcceptVisitor(visitor);
        }
    }
}
