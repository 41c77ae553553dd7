/*
 * A ScriptableObject asset that lists the part opener settings of one car and finds an entry by
 * the name of the part transform it drives.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    [UseVisualElements]
    public class CarPartOpenerParameters : ScriptableObject
    {
        [SerializeField] private List<PartOpenerSettings> _partOpeners = new ();

        public List<PartOpenerSettings> PartOpeners => _partOpeners;

        /// <summary>
        /// Searches the list linearly with an exact string comparison, so the first of any
        /// duplicate names wins. On no match it sets settings to null and returns false.
        /// </summary>
        public bool TryGetSettingsForTransformName(string transformName, out PartOpenerSettings settings)
        {
            for (int i = 0, count = _partOpeners.Count; i < count; i++)
            {
                if (_partOpeners[i].PartTransformName == transformName)
                {
                    settings = _partOpeners[i];
                    return true;
                }
            }
            
            settings = null;
            return false;
        }
    }
}
