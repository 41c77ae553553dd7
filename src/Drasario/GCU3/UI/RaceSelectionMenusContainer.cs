/*
 * Groups the race mode selection, race selection and race settings menus under one GameObject,
 * exposing each and showing or hiding them together by activating that object. IsShown uses
 * activeInHierarchy, so it is false while any parent is inactive.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RaceSelectionMenusContainer : MonoBehaviour, IToggleableUI
    {
        [SerializeField]
        private RaceModeSelectionMenu _raceModeSelectionMenu;
        [SerializeField]
        private RaceSelectionMenu _raceSelectionMenu;
        [SerializeField]
        private RaceSettingsMenu _raceSettingsMenu;
        
        public bool IsShown => gameObject.activeInHierarchy;
        public RaceModeSelectionMenu RaceModeSelectionMenu => _raceModeSelectionMenu;
        public RaceSelectionMenu RaceSelectionMenu => _raceSelectionMenu;
        public RaceSettingsMenu RaceSettingsMenu => _raceSettingsMenu;

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
