using UnityEngine.EventSystems;
using Drasario.Core.Inputs;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Drasario.Core.UI;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Race.UI
{
    public sealed class GCU3RaceHudMenuContext : MenuContext, ICursorDisableContext
    {
        /// <summary>
        /// Takes navigation and validation actions only.
        /// </summary>
        public GCU3RaceHudMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.Navigation | ActionFlags.Validation, OptionFlags.None)
        {
            // We want to be able to press an action but the stack state make it so we're not blocking on race huds menus
            IsUsingBack = true;
            IsUsingMenu = true;
            EnableUIOnlyWhenFocused = true;
        }

        protected override void _OnMenu(BaseEventData eventData)
        {
            // Passing true shows the options menu as a pause menu.
            var pauseMenuStatus = true;
            OptionsMenuHelper.TryDisplayOptionsMenu(pauseMenuStatus);
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            //The right click on the mouse is used to reset the vehicle rotation. We do not want to open the menu
            // if it happens.
            // But after a few tests, when pressing testing the mouse in Unity using some keyboard test is wrong.
            // This issue is due to use the button from another device
            ButtonControl rightButton = Mouse.current?.rightButton;
            // A right mouse press or release in this frame is taken as a rotation reset, not a
            // cancel.
            if (rightButton is
                {
                    wasPressedThisFrame: true
                } or {
                    wasReleasedThisFrame: true
                })
            {
                return;
            }
            // Only keyboard cancel opens the pause menu; cancel from other devices is ignored
            // here.
            if (InputManager.Instance.MainDevice is Keyboard)
            {
                var pauseMenuStatus = true;
                OptionsMenuHelper.TryDisplayOptionsMenu(pauseMenuStatus);
            }
        }
    }
}
