/*
 * Progression change giving one requirement's new float value and its completion flag, plus the
 * inherited objective id.
 */
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.Objectives.Progression
{
    public interface IProgressionUpdatedChange : IProgressionChange
    {
        public UniqueId RequirementId { get; }
        public float NewValue { get; }
        public bool IsRequirementCompleted { get; }
    }
}
