/*
 * Shows the options button's sub-panel only while the hero race HUD's options-menu preventer is
 * empty. It reacts to the preventer's change event, which Start subscribes to and OnDestroy
 * unsubscribes from.
 */
using Drasario.CoreUI;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.Race.UI
{
    /// <summary>
    /// Sets the object which displays the button's action to be hidden when called
    /// </summary>
    public sealed class RaceOptionsButton : OptionsButton
    {
        [SerializeField]
        private GameObject _optionsButtonSubPanel= null;
        
        private GCU3RaceHudMenu _hudMenu = null;
        
        private void OnPreventerChanged()
        {
            // If any reference is missing, the change is ignored.
            if (_optionsButtonSubPanel == null || _hudMenu == null || _hudMenu.OptionsMenuPreventer == null) return;
            _optionsButtonSubPanel.SetActive(_hudMenu.OptionsMenuPreventer.IsEmpty());
        }

        private void Start()
        {
            _hudMenu = GCU3RaceHudMenu.TryRetrieveHeroHud();
            _hudMenu.OptionsMenuPreventer.ChangedEvent += OnPreventerChanged;
        }
        
        private void OnDestroy()
        {
            if (_hudMenu != null)
            {
                if (_hudMenu.OptionsMenuPreventer != null)
                {
                    _hudMenu.OptionsMenuPreventer.ChangedEvent -= OnPreventerChanged;
                }
                
                _hudMenu = null;
            }
        }
    }
}
