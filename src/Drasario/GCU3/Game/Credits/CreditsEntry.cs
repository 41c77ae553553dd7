/*
 * Shared base for every credits tree node: it stores the serialized display name, and each
 * subclass supplies its level and children.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
    [System.Serializable]
    public abstract class CreditsEntry : ICreditsEntry
    {
        [SerializeField] private string _name;
        public string Name => _name;

        /// <summary>
        /// Its int value is used as the index into the per-level tags list in CreditsSettings.
        /// </summary>
        public abstract CreditsHierarchyLevel HierarchyLevel { get; }

        public abstract IEnumerable<ICreditsEntry> InnerEntries { get; }
        public abstract bool HasInnerEntries { get; }
    }
}
