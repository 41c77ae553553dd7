/*
 * Visitor that receives objective requirements one per Visit call; it can also be reset and
 * deleted.
 */
using Drasario.Common;
using Drasario.Game.Objectives.Requirements;

namespace Drasario.Game.Objectives
{
    public interface IRequirementVisitor : IDeletable
    {
        void Visit(IObjectiveRequirement requirement);
        void Reset();
    }
}
