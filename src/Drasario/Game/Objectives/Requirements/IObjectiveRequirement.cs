using Drasario.Game.Objectives.Runtime;

namespace Drasario.Game.Objectives.Requirements
{
    /// <summary>
    /// A node of an objective's requirement tree, as held in the description. It builds its runtime
    /// counterpart for one objective and lets visitors walk the tree.
    /// </summary>
    public abstract class IObjectiveRequirement
    {
        public abstract IRuntimeObjectiveRequirement CreateRuntimeRequirementForObjective(IObjective objective);

        public virtual void AcceptVisitor(IRequirementVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
