/*
 * Progression change that marks a new progression, carrying the objective id and its requirement
 * ids.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.Objectives.Progression
{
    public interface IProgressionCreatedChange : IProgressionChange
    {
        public List<UniqueId> RequirementIds { get; }
    }
}
