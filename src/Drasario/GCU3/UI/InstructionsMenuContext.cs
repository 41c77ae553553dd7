/*
 * Routes player input for an instruction page to InstructionsMenu: submit and left click call
 * RequestNext, cancel and right click call RequestPrevious, and the menu button is disabled.
 */
#nullable enable

using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class InstructionsMenuContext : MenuContext, ICursorDisableContext
    {
        /// <summary>
        /// Back maps to previous page, submit to next.
        /// </summary>
        public InstructionsMenuContext(InstructionsMenu handler, MenuContext? ownerContext = null) : base(handler, ownerContext, actionFlags: ActionFlags.UseSubmit | ActionFlags.UseBack)
        {
            IsUsingMenu = false;
            IsUsingBack = true;
            IsUsingSubmit = true;
            IsUsingPointerClick = true;
        }

        protected override void _OnSubmit(BaseEventData? eventData)
        {
            // Base submit handling runs before the page request, so it happens even when the
            // page's input lock or skip mode makes RequestNext do nothing.
            base._OnSubmit(eventData);
            (Handler as InstructionsMenu)!.RequestNext();
        }

        /// <summary>
        /// Base cancel handling is not called here; cancel only asks the page to go back, which the
        /// first page ignores.
        /// </summary>
        protected override void _OnCancel(BaseEventData? eventData)
        {
            (Handler as InstructionsMenu)!.RequestPrevious();
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            base._OnPointerClick(eventData);
            InstructionsMenu instructionsMenu = (Handler as InstructionsMenu)!;
            // Left click goes forward, right click back; other buttons do nothing beyond the base
            // handling.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                instructionsMenu.RequestNext();
            }
            else if (eventData.button == PointerEventData.InputButton.Right)
            {
                instructionsMenu.RequestPrevious();
            }
        }
    }
}
