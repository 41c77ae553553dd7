/*
 * Collects references to each base requirement it visits, as when
 * IObjectiveDescription.GenerateBaseRequirementsList passes it to the RequirementValidator.
 * Results add up across traversals until Reset runs. Delete clears and nulls the list, so the
 * lister cannot be used afterwards.
 */
using System.Collections.Generic;

namespace Drasario.Game.Objectives
{
    public class BaseRequirementLister : IRequirementVisitor, Common.IDeletable
    {
        #region Properties
        private List<Requirements.IBaseRequirement> _requirements;
        public List<Requirements.IBaseRequirement> Requirements => _requirements;
        #endregion

        #region Constructor
        public BaseRequirementLister() : base()
        {
            _requirements = new List<Requirements.IBaseRequirement>();
        }

        #endregion

        #region Methods
        public void Visit(Requirements.IObjectiveRequirement requirement)
        {
            // A requirement that is not a base requirement adds nothing; the same requirement
            // visited twice is added twice.
            Requirements.IBaseRequirement baseRequirement = requirement as Requirements.IBaseRequirement;
            if (baseRequirement != null)
            {
                _requirements.Add(baseRequirement);
            }
        }

        public void Reset()
        {
            _requirements.Clear();
        }

        #endregion

        #region Common.IDeletable
        public void Delete()
        {
            if(_requirements != null)
            {
                _requirements.Clear();
                _requirements = null;
            }
        }
        #endregion
    }
}
