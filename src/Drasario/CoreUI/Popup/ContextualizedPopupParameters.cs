/*
 * Asset holding the shared settings for contextualized popups: the base canvas sorting order and
 * whether their menu context is created as game-driven.
 */
using UnityEngine;

namespace Drasario.CoreUI.Popup
{
    public class ContextualizedPopupParameters : ScriptableObject
    {
        /// <summary>
        /// With no popups running, ContextualizedPopup.OnEnable uses this value as the canvas
        /// sorting order as is.
        /// </summary>
        [SerializeField]
        [Tooltip("The starting layer order for popup canvases. Choose appropriately.")]
        private int _popupStartingLayer = 19;
        [SerializeField]
        [Tooltip("Make the menu Modal and GameDriven, it keeps focus if an other non GameDriven MenuContext is pushed. Usefull for system and TCR Popups")]
        private bool _isGameDriven = false;
        public int PopupStartingLayer => _popupStartingLayer;
        public bool isGameDriven => _isGameDriven;
    }
}
