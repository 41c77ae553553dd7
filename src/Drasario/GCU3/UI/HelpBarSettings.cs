/*
 * Holds the serialized list of help bar elements and provides lookups by unique id and by index.
 * HelpBarPanel loads this asset through DatabaseManager and resolves each id a menu supplies with
 * TryGetHelpBarElement.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class HelpBarSettings : ScriptableObject
    {
        // =============================== Properties ================================

        public int ElementsCount => _helpBarElementsList.Count;

        // =============================== Methods ===================================

        public bool TryGetHelpBarElement(in UniqueId helpBarElementUniqueId, out HelpBarElement helpBarElement)
        {
            // Returns false, with a null out value, whenever FindNoAlloc yields null for the id.
            helpBarElement = _helpBarElementsList.FindNoAlloc(helpBarElementUniqueId);
            return helpBarElement != null;
        }

        public bool TryGetHelpBarElementAtIndex(in int index, out HelpBarElement helpBarElement)
        {
            // With 3 elements, index -1 or 3 gives false and a null out value. A null slot inside
            // the range also gives false.
            if (index < 0 || index >= _helpBarElementsList.Count)
            {
                helpBarElement = null;
                return false;
            }

            helpBarElement = _helpBarElementsList[index];
            return helpBarElement != null;
        }

        // =============================== Fields ====================================

        [SerializeField]
        private List<HelpBarElement> _helpBarElementsList = new List<HelpBarElement>();
    }
}
