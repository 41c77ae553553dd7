using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Contexte de l'option menu comportant les paramètres, reset, quitter...
    /// </summary>
    public sealed class OptionsPauseMenuContext : MultiplayerMenuContext
    {
        public OptionsPauseMenuContext(OptionsPauseMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            // Both the menu and back inputs close this menu.
            IsUsingMenu = true;
            IsUsingBack = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            TryHideMenu(eventData);
        }

        /// <summary>
        /// Without a handler, the base behaviour runs so the player is excluded from the menu.
        /// </summary>
        protected override void _OnMenu(BaseEventData eventData)
        {
            // Handler non initialisé on appelle la méthode parente pour une exclusion du joueur
            if (Handler == null) {
                base._OnMenu(eventData);
                return;
            }

            TryHideMenu(eventData);
        }

        /// <summary>
        /// Returns true only when the menu was enabled and the event was not already consumed by
        /// another handler.
        /// </summary>
        private bool TryHideMenu(BaseEventData eventData)
        {
            if (Handler != null)
            {
                // Dans l'éditeur cast peu retourné si le MenuHandled est "unmanaged" (donc currentInputHandled = null)
                var menu = Handler as IMenu;
                if (menu != null && menu.Enabled)
                {
                    // A null event counts as unconsumed, so code can close the menu without an
                    // input event.
                    if (eventData == null || !eventData.used)
                    {
                        menu.Hide();
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
