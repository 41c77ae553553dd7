using System.Collections.Generic;
using Drasario.Game.Objectives.Progression;
using Drasario.Game.Save;

namespace Drasario.Game.Objectives.Manager.ProgressionChanges
{
    /// <summary>
    /// Interface for handling progression changes.
    /// </summary>
    /// <typeparam name="t_flushOutput">The type of the output after handling progression changes.</typeparam>
    public interface IProgressionChangesHandler<t_flushOutput>
    {
        /// <summary>
        /// Changes arrive grouped by the module that owns them, already serialized, so each module
        /// can save only its own list.
        /// </summary>
        void HandleSerializedChanges(Dictionary<IObjectivesManagerModule, List<t_flushOutput>> changesByModule);
    }
}
