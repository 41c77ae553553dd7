/*
 * Third level of the credits tree: a named category holding job entries. A null or empty list
 * reports no inner entries, so the text generator does not recurse past it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public class CategoryEntry : CreditsEntry
    {
        public override CreditsHierarchyLevel HierarchyLevel => CreditsHierarchyLevel.Category;

        [SerializeField] private List<JobEntry> _innerEntries;
        public override IEnumerable<ICreditsEntry> InnerEntries => _innerEntries;
        public override bool HasInnerEntries => _innerEntries != null && _innerEntries.Count > 0;
    }
}
