/*
 * Second level of the credits tree: a named department holding category entries. A null or empty
 * list makes HasInnerEntries false, so the generator skips recursion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public class DepartmentEntry : CreditsEntry
    {
        public override CreditsHierarchyLevel HierarchyLevel => CreditsHierarchyLevel.Department;

        [SerializeField] private List<CategoryEntry> _innerEntries;
        public override IEnumerable<ICreditsEntry> InnerEntries => _innerEntries;
        public override bool HasInnerEntries => _innerEntries != null && _innerEntries.Count > 0;
    }
}
