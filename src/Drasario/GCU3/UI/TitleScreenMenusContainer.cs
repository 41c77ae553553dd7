/*
 * Holds the title screen's menus as serialized references and exposes them to other code; the
 * animated background is not serialized but injected through SetBackground. Show and Hide toggle
 * the container as a whole.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class TitleScreenMenusContainer : MonoBehaviour, IToggleableUI
    {
        [SerializeField] private PressStartMenu _pressStartMenu;
        [SerializeField] private TitleScreenMenu _titleScreenMenu;
        [SerializeField] private PlayModeSelectionMenu _playModeSelectionMenu;
        [SerializeField] private DeviceAttributionMenu _deviceAttributionMenu;

        private TitleScreenAnimatedBackground _animatedBackground;

        public bool IsShown => gameObject.activeInHierarchy;
        public PressStartMenu PressStartMenu => _pressStartMenu;
        public TitleScreenMenu TitleScreenMenu => _titleScreenMenu;
        public PlayModeSelectionMenu PlayModeSelectionMenu => _playModeSelectionMenu;
        public DeviceAttributionMenu DeviceAttributionMenu => _deviceAttributionMenu;
        public TitleScreenAnimatedBackground AnimatedBackground => _animatedBackground;

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Passing null only clears the reference. A background is reparented under this container
        /// with its local layout kept (worldPositionStays false) and moved to the first sibling
        /// index, so the UI draws it before, and therefore behind, the menus.
        /// </summary>
        public void SetBackground(TitleScreenAnimatedBackground animatedBackground)
        {
            _animatedBackground = animatedBackground;

            if (_animatedBackground != null)
            {
                _animatedBackground.transform.SetParent(transform, false);
                _animatedBackground.transform.SetSiblingIndex(0);
            }
        }
    }
}
