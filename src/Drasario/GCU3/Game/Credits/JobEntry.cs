/*
 * Fourth level of the credits tree: a named job holding the employee entries listed under it,
 * which are the tree's leaves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public class JobEntry : CreditsEntry
    {
        public override CreditsHierarchyLevel HierarchyLevel => CreditsHierarchyLevel.Job;

        [SerializeField] private List<EmployeeEntry> _innerEntries;
        public override IEnumerable<ICreditsEntry> InnerEntries => _innerEntries;
        public override bool HasInnerEntries => _innerEntries != null && _innerEntries.Count > 0;
    }
}
