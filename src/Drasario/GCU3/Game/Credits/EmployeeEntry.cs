/*
 * Leaf of the credits tree: an employee name with no children, so InnerEntries is null and
 * HasInnerEntries is always false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public class EmployeeEntry : CreditsEntry
    {
        public override CreditsHierarchyLevel HierarchyLevel => CreditsHierarchyLevel.Employee;
        public override IEnumerable<ICreditsEntry> InnerEntries => null;
        public override bool HasInnerEntries => false;
    }
}
