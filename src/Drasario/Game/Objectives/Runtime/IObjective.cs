/*
 * Generic runtime objective driven by its description. Initialize builds the runtime requirement
 * tree from the description's RequirementValidator, Enable and Disable register or unregister that
 * tree with its events, and Delete tears everything down. Leaf requirements call back into the
 * abstract progression methods, which subclasses implement to store and report progress per
 * requirement id. Initialize must run before Enable or RetriveStartingValues, because both skip
 * the tree while the root is null.
 */
using Drasario.Common;

namespace Drasario.Game.Objectives.Runtime
{
    public abstract class IObjective<T_Description> : IObjective, IDeletable where T_Description : IObjectiveDescription
    {
        #region Members
        private T_Description _description;
        private IRuntimeObjectiveRequirement _rootRequirement;

        #endregion

        #region Properties
        public IObjectiveDescription Description => _description;
        public IRuntimeObjectiveRequirement RootRequirement => _rootRequirement;
        #endregion

        #region Constructor
        public IObjective(T_Description description)
        {
            _description = description;
        }

        #endregion

        #region Runtime Methods
        /// <summary>
        /// OnDelete runs first, while the description and root are still set, so subclasses can use
        /// them during cleanup; deleting the root also deletes the children of composite nodes.
        /// </summary>
        public void Delete()
        {
            OnDelete();

            _description = null;

            if (_rootRequirement != null)
            {
                _rootRequirement.Delete();
                _rootRequirement = null;
            }
        }

        protected abstract void OnDelete();

        public void Initialize()
        {
            // Passing this objective lets each leaf query progression and targets from it.
            _rootRequirement = _description.RequirementValidator.CreateRuntimeRequirementForObjective(this);

            OnInitialize();
        }

        protected abstract void OnInitialize();

        /// <summary>
        /// The tree registers before OnEnable runs; Disable likewise unregisters the tree before
        /// OnDisable.
        /// </summary>
        public void Enable()
        {
            if (_rootRequirement != null)
            {
                _rootRequirement.RegisterToEvents();
            }

            OnEnable();
        }
        protected abstract void OnEnable();

        public void Disable()
        {
            if (_rootRequirement != null)
            {
                _rootRequirement.UnregisterFromEvents();
            }

            OnDisable();
        }
        protected abstract void OnDisable();

        #endregion
        /// <summary>
        /// Used by leaf Evaluate: a false return here makes that leaf evaluate to false.
        /// </summary>
        public abstract bool TryRetrieveProgression(Core.UniqueId requirementId, out double currentProgression);

        public abstract bool TryRetrieveRequirementTarget(Core.UniqueId requirementId, out long target);

        /// <summary>
        /// Leaf requirements report progress through one of these three overloads, by int, UniqueId
        /// or float value.
        /// </summary>
        public abstract void AddProgressionInt(IBaseRuntimeObjectiveRequirement requirement, int progression);

        public abstract void AddProgressionUniqueId(IBaseRuntimeObjectiveRequirement requirement, Core.UniqueId progression);

        public abstract void AddProgressionFloat(IBaseRuntimeObjectiveRequirement requirement, float progression);

        public void RetriveStartingValues()
        {
            // Does nothing before Initialize has built the root.
            if(_rootRequirement != null)
            {
                _rootRequirement.RetrieveStartingValues();
            }
        }
    }
}
