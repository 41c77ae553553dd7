/*
 * Base contract for objective progression changes: it names the affected objective and is
 * deletable.
 */
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.Objectives.Progression
{
    public interface IProgressionChange : IDeletable
    {
        public UniqueId ObjectiveId { get; }
    }
}
