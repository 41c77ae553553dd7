using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.Serialization;

namespace Drasario.Game.Objectives.Requirements
{
    /// <summary>
    /// A leaf of the requirement tree: progress is tracked under its id, and its runtime side counts
    /// only while its condition holds.
    /// </summary>
    public abstract class IBaseRequirement : IObjectiveRequirement
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.Invalid;

        [DtdSerializeField]
        private ConditionValidator _conditionValidator = new ConditionValidator();

        public UniqueId UniqueID => _uniqueId;
        public ConditionValidator ConditionValidator => _conditionValidator;
    }
}
