/*
 * Top level of the credits tree: a named company holding department entries. CreditsSettings walks
 * these first and recurses into them only when the list is non-empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public class CompanyEntry : CreditsEntry
    {
        public override CreditsHierarchyLevel HierarchyLevel => CreditsHierarchyLevel.Company;

        [SerializeField] private List<DepartmentEntry> _innerEntries;
        public override IEnumerable<ICreditsEntry> InnerEntries => _innerEntries;
        public override bool HasInnerEntries => _innerEntries != null && _innerEntries.Count > 0;
    }
}
