/*
 * Abstract description of an objective holding a serialized display name, an unlock condition
 * validator and a requirement validator. The two Generate methods pass a lister owned by the
 * caller to the requirement validator's AcceptVisitor, which collects base requirements or their
 * ids. The lister is not reset here, so new results are appended to anything it already holds.
 */
namespace Drasario.Game.Objectives
{
    public abstract class IObjectiveDescription : Core.FileSystem.IDescription
    {
        #region Members
        [Serialization.DtdSerializeField]
        private string _objectiveName = "New objective description";

        [Serialization.DtdSerializeField]
        private Core.Tools.ConditionValidator _unlockValidator = new Core.Tools.ConditionValidator();

        [Serialization.DtdSerializeField]
        private Requirements.RequirementValidator _requirementValidator = new Requirements.RequirementValidator();

        #endregion

        #region Properties
        public Requirements.RequirementValidator RequirementValidator => _requirementValidator;
        #endregion

        #region Methods
        /// <summary>
        /// Virtual, so subclasses may add unlock rules on top of the serialized condition.
        /// </summary>
        public virtual bool EvaluateUnlock()
        {
            return _unlockValidator.Evaluate();
        }

        public void GenerateBaseRequirementsList(ref BaseRequirementLister lister)
        {
            this.RequirementValidator.AcceptVisitor(lister);
        }

        public void GenerateBaseRequirementIdsList(ref BaseRequirementIdLister lister)
        {
            this.RequirementValidator.AcceptVisitor(lister);
        }

        #endregion

        public override string ToString()
        {
            // Gives the id's string form, a space, then the name, which is "New objective
            // description" until a name is set.
            return UniqueId.ToString() + " " + _objectiveName;
        }
    }
}
