/*
 * Menu context for ModalConfirmMenu that accepts back and submit actions, keeps the previous menu
 * visible and always asks for the mouse to be shown. A cancel counts as pressing No.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class ModalConfirmMenuContext : MenuContext, IKeepPreviousMenuVisible, IOutlinePreventerMenuContext,
        IVirtualMouseDisplayerMenuContext
    {
        #region Constructor & Destructor

        public ModalConfirmMenuContext(ModalConfirmMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext,
            ActionFlags.UseBack | ActionFlags.UseSubmit)
        {
            IsUsingBack = true;
        }

        #endregion

        #region Methods

        public bool IsMouseDisplayed => true;

        #endregion

        #region MenuContext Methods

        protected override void _OnCancel(BaseEventData eventData)
        {
            ModalConfirmMenu modalConfirmMenu = Handler as ModalConfirmMenu;

            if (modalConfirmMenu.Enabled)
            {
                // Null event data, as when cancel is raised from code, also answers No; an already
                // used event is ignored.
                if (eventData == null || !eventData.used)
                {
                    modalConfirmMenu.OnNoButtonPressed();
                }
            }
        }

        #endregion
    }
}
