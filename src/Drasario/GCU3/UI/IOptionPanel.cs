/*
 * Base for option panels: enabling a panel runs the subclass's Initialize, and for the first
 * AUTO_SCROLL_UPDATE_COUNT updates afterwards the scroll view is forced to its top. Subclasses set
 * _optionsSaveModule inside Initialize.
 */
using Drasario.Core;
using UnityEngine;

using Drasario.CoreUI;
using Drasario.GCU3.Game.Save;
using System.Collections.Generic;

namespace Drasario.GCU3.UI
{
    public abstract class IOptionPanel : MonoBehaviour
    {
        #region Constants

        private const int AUTO_SCROLL_UPDATE_COUNT = 3;

        #endregion

        [SerializeField, UniqueIdLinkerAttribute(typeof(HelpBarElement))]
        private List<UniqueId> _panelHelpBarElements = new List<UniqueId>();
        [Header("Option UI")]
        [SerializeField]
        private ScrollRectTranslator _scrollRectTranslator = default;

        /// <summary>
        /// Options save module the panel reads in Initialize and saves when it is disabled.
        /// </summary>
        protected GCU3OptionsSaveModule _optionsSaveModule;

        private bool _initialized = false;
        private int _autoScrollNextUpdateCounter = AUTO_SCROLL_UPDATE_COUNT;

        public IReadOnlyList<UniqueId> PanelHelpBarElements => _panelHelpBarElements;

        #region Unity

        private void OnEnable()
        {
            Initialize();
            // Set after Initialize so Update never scrolls a panel whose content has not been
            // built yet.
            _initialized = true;
        }

        private void Update()
        {
            if (!_initialized)
                return;

            // The counter drops by one per Update, from 3 to 0; after that Update leaves the
            // scroll position to the player.
            if (_autoScrollNextUpdateCounter > 0)
            {
                _autoScrollNextUpdateCounter--;
                SetIdealScrollPosition();
            }

        }
        
        #endregion

        private void SetIdealScrollPosition()
        {
           // For a vertical ScrollRect, 1 is the top of the content.
           _scrollRectTranslator.ScrollRect.verticalNormalizedPosition = 1.0f;
        }

        protected abstract void Initialize();
    }
}
