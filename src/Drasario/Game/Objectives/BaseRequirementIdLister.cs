/*
 * Collects the UniqueID of each base requirement it visits, as when
 * IObjectiveDescription.GenerateBaseRequirementIdsList passes it to the description's
 * RequirementValidator. Ids add up across traversals, so call Reset between runs to avoid stale or
 * duplicated ids. After Delete the list is null.
 */
using System.Collections.Generic;

namespace Drasario.Game.Objectives
{
    public class BaseRequirementIdLister : IRequirementVisitor, Common.IDeletable
    {
        #region Properties
        private List<Core.UniqueId> _requirementIds;
        public List<Core.UniqueId> RequirementIds => _requirementIds;
        #endregion

        #region Constructor
        public BaseRequirementIdLister() : base()
        {
            _requirementIds = new List<Core.UniqueId>();
        }

        #endregion

        #region Methods
        public void Visit(Requirements.IObjectiveRequirement requirement)
        {
            // Requirements that are not base requirements, such as composite ones, are skipped
            // without error.
            Requirements.IBaseRequirement baseRequirement = requirement as Requirements.IBaseRequirement;
            if (baseRequirement != null)
            {
                _requirementIds.Add(baseRequirement.UniqueID);
            }
        }

        public void Reset()
        {
            _requirementIds.Clear();
        }

        #endregion

        #region Common.IDeletable
        public void Delete()
        {
            if(_requirementIds != null)
            {
                _requirementIds.Clear();
                _requirementIds = null;
            }
        }

        #endregion
    }
}
