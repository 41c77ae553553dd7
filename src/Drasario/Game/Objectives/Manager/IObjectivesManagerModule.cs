using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.Objectives.Manager
{
    /// <summary>
    /// A module of the objectives manager: it sets itself up on Initialize, is told when one of its
    /// objectives completes, and releases everything on Delete.
    /// </summary>
    public abstract class IObjectivesManagerModule : IDeletable
    {
        public abstract void Initialize();

        public abstract void Delete();

        protected abstract void OnObjectiveCompleted(UniqueId objectiveId);
    }
}
