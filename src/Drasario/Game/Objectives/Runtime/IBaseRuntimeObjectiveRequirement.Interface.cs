/*
 * Runtime requirement with its own id that reports its current total tracked value as a double.
 */
using Drasario.Core;

namespace Drasario.Game.Objectives.Runtime
{
    public interface IBaseRuntimeObjectiveRequirement : IRuntimeObjectiveRequirement
    {
        UniqueId RequirementId { get; }
        double GetCurrentTotalTrackedValue();
    }
}
