using Drasario.Common;

namespace Drasario.Game.Objectives.Runtime
{
    /// <summary>
    /// This represents a runtime objective requirement.
    /// It has a method to evaluate the completion of the requirement.
    /// </summary>
    public interface IRuntimeObjectiveRequirement : IDeletable
    {
        /// <summary>
        /// Evaluate the completion of the requirement, update all upper requirement progression.
        /// Unregister from runtime events if completed.
        /// </summary>
        bool Evaluate();

        /// <summary>
        /// Register and Unregister should be called in pairs so no runtime event keeps a completed
        /// requirement alive.
        /// </summary>
        void RegisterToEvents();
        void UnregisterFromEvents();

        /// <summary>
        /// Loads saved progress as the starting point before events begin adding to it.
        /// </summary>
        void RetrieveStartingValues();

    }
}
