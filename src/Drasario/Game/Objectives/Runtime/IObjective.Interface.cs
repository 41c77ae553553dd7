/*
 * Runtime objective with a description and a root requirement, driven through Initialize, Enable
 * and Disable. Progression is added per requirement as an int, UniqueId or float, and can be read
 * back by requirement id.
 */
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.Objectives.Runtime
{
    public interface IObjective : IDeletable
    {
        IObjectiveDescription Description { get; }
        IRuntimeObjectiveRequirement RootRequirement { get; }
        void Initialize();
        void Enable();
        void Disable();
        /// <summary>
        /// Both lookups follow the Try pattern: the bool reports success and the out value holds
        /// the progression or target.
        /// </summary>
        bool TryRetrieveProgression(UniqueId requirementId, out double currentProgression);
        bool TryRetrieveRequirementTarget(UniqueId requirementId, out long target);
        void AddProgressionInt(IBaseRuntimeObjectiveRequirement requirement, int progression);
        void AddProgressionUniqueId(IBaseRuntimeObjectiveRequirement requirement, UniqueId progression);
        void AddProgressionFloat(IBaseRuntimeObjectiveRequirement requirement, float progression);
    }
}
