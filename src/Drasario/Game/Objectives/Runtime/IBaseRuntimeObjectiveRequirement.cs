/*
 * Generic base for leaf runtime requirements bound to one objective and one typed base
 * requirement. Progress is not stored here: Evaluate asks the objective for the current
 * progression and target under the requirement's UniqueID and compares them. Subclasses supply
 * event registration, unregistration and starting-value retrieval.
 */
using Drasario.Common;

namespace Drasario.Game.Objectives.Runtime
{
    public abstract class IBaseRuntimeObjectiveRequirement<T_Requirement> : IBaseRuntimeObjectiveRequirement where T_Requirement : Requirements.IBaseRequirement
    {
        private IObjective _objective;
        private T_Requirement _requirement;

        protected IObjective Objective => _objective;
        protected T_Requirement Requirement => _requirement;

        /// <summary>
        /// Reads through the stored requirement, so this is unavailable once Delete has cleared it.
        /// </summary>
        public Core.UniqueId RequirementId => _requirement.UniqueID;

        #region Constructor
        public IBaseRuntimeObjectiveRequirement(IObjective objective, T_Requirement requirement)
        {
            _objective = objective;
            _requirement = requirement;
        }
        #endregion

        #region IDeletable
        /// <summary>
        /// Drops both references; Evaluate and RequirementId need them, so neither can run after
        /// this.
        /// </summary>
        public virtual void Delete()
        {
            _objective = null;
            _requirement = default(T_Requirement);
        }
        #endregion

        /// <summary>
        /// Logs under the requirements tag and returns false when either lookup on the objective
        /// fails.
        /// </summary>
        public bool Evaluate()
        {
            double progression;
            if (!_objective.TryRetrieveProgression(_requirement.UniqueID, out progression))
            {
                IDrasarioLogger.LogError<ObjectivesLoggerTag.RequirementsTag>($"{GetType().ToString()}", "Can't retrieve progression");
                return false;
            }

            long target;
            if (!_objective.TryRetrieveRequirementTarget(_requirement.UniqueID, out target))
            {
                IDrasarioLogger.LogError<ObjectivesLoggerTag.RequirementsTag>($"{GetType().ToString()}", "Can't retrieve target");
                return false;
            }
            // Inclusive comparison of a double progression with a long target: 4.5 against 5 is
            // false, 5.0 against 5 is true.
            return progression >= target;
        }

        public abstract void RegisterToEvents();

        public abstract void UnregisterFromEvents();

        public abstract void RetrieveStartingValues();

        /// <summary>
        /// Returns 0 for requirements that do not override it to report a running total.
        /// </summary>
        public virtual double GetCurrentTotalTrackedValue()
        {
            return 0;
        }
    }
}
