/*
 * Shows the race filter tag strip only when something applies: the car restriction tag's
 * Initialize returns a flag, and the ORed flags decide whether this GameObject is active.
 */
using Drasario.GCU3.GameModes.Modules;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RaceFilterTags : MonoBehaviour
    {
        [SerializeField]
        private CarRestrictionTag _carRestrictionTag;

        public void Initialize(in GameModes.Modules.RaceSelectionData.RaceSelectionDataElement raceSelectionDataElement)
        {
            bool isActive = false;

            isActive |= _carRestrictionTag.Initialize(in raceSelectionDataElement);

            gameObject.SetActive(isActive);
        }
    }
}
